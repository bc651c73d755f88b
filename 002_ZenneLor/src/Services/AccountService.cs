/*
 * Fetches the signed-in user's account summary from Supabase RPC endpoints and changes the display
 * name, using the session's bearer token on each request. InitializeAsync loads the summary once
 * there is a user and token, then sets HasLoaded and raises OnChange. UpdateDisplayNameAsync posts
 * the new name and, on success, reloads the summary and raises OnChange. Both paths share
 * LoadAsync, which keeps the previous Summary whenever the call fails.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ZenneLor.Models;

namespace ZenneLor.Services;

/// Resumo da conta no Supabase e troca do nome de exibição.
public class AccountService(HttpClient http)
{
    private readonly HttpClient _http = http;

    public AccountSummary? Summary { get; private set; }
    public bool HasLoaded { get; private set; }
    public event Action? OnChange;

    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        // Without a session it returns before HasLoaded is set, and OnChange is not raised.
        if (auth.CurrentUser == null || auth.AccessToken == null) return;
        await LoadAsync(auth);
        HasLoaded = true;
        OnChange?.Invoke();
    }

    public async Task<string?> UpdateDisplayNameAsync(SupabaseAuthService auth, string name)
    {
        if (auth.AccessToken == null) return "Sessão expirada. Entre de novo.";

        using var request = new HttpRequestMessage(
            HttpMethod.Post, "/rest/v1/rpc/update_display_name")
        {
            Content = JsonContent.Create(new { p_name = name })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", auth.AccessToken);

        using var response = await _http.EnviarAsync(request);
        // A null response is treated as a lost connection.
        if (response is null) return "Sem conexão. Tente de novo em instantes.";
        // Every non-success status gets the same name-length message.
        if (!response.IsSuccessStatusCode) return "Nome inválido • use até 40 caracteres.";

        await LoadAsync(auth);
        OnChange?.Invoke();
        // Null means success, and callers show any non-null string as the error.
        return null;
    }

    private async Task LoadAsync(SupabaseAuthService auth)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post, "/rest/v1/rpc/get_account_summary");
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", auth.AccessToken);

        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode) return;
        var summary = await response.Content.ReadFromJsonAsync<AccountSummary>();
        // A failed request or a null body leaves the old Summary in place.
        if (summary != null) Summary = summary;
    }
}
