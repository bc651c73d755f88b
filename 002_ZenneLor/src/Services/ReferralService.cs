using System.Net.Http.Json;
using ZenneLor.Models;

namespace ZenneLor.Services;

/// <summary>
/// Guarda o painel de indicações (código, indicados e progresso) do usuário atual.
/// </summary>
public class ReferralService
{
    private readonly HttpClient _http;

    /// <summary>Código de indicação do próprio usuário.</summary>
    public string? MyCode { get; private set; }

    /// <summary>Código que o usuário aceitou de outra pessoa, null se ainda não aceitou nenhum.</summary>
    public string? EnteredCode { get; private set; }

    /// <summary>Quem foi cadastrado com o código do usuário e qual o progresso de cada um.</summary>
    public List<ReferredUser> Referred { get; private set; } = new();

    /// <summary>Indica se o painel já foi carregado pelo menos uma vez nessa sessão.</summary>
    public bool HasLoaded { get; private set; }

    /// <summary>Disparado quando os dados mudam.</summary>
    public event Action? OnChange;

    public ReferralService(HttpClient http) => _http = http;

    /// <summary>Carrega o painel no login, junto com os outros serviços por usuário.</summary>
    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        // Without a user or token nothing is loaded and HasLoaded stays false.
        if (auth.CurrentUser is null || auth.AccessToken is null) return;
        await LoadAsync(auth);
        HasLoaded = true;
        OnChange?.Invoke();
    }

    /// <summary>
    /// This method has no catch, so an HttpRequestException reaches the caller of InitializeAsync.
    /// In that case HasLoaded is not set and OnChange does not fire.
    /// </summary>
    private async Task LoadAsync(SupabaseAuthService auth)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_referral_dashboard");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
        using var response = await _http.SendAsync(request);
        // On a non-success status the earlier values stay, but InitializeAsync still marks the
        // panel as loaded.
        if (!response.IsSuccessStatusCode) return;

        var dash = await response.Content.ReadFromJsonAsync<ReferralDashboard>();
        if (dash is null) return;
        MyCode = dash.MyCode;
        EnteredCode = dash.EnteredCode;
        // The list is taken as given by the deserializer. Whether it can be null depends on the
        // ReferralDashboard model.
        Referred = dash.Referred;
    }
}
