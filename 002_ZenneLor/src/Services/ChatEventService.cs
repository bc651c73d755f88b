/*
 * Keeps a list of active chat events fetched from a Supabase RPC and lets the user claim credits
 * for one. InitializeAsync does a first refresh, marks the service as loaded, raises OnChange and
 * starts a background loop, once per instance, that refreshes every two minutes. ClaimAsync calls
 * the claim RPC, applies the returned balance to PointsService, then refreshes the list before
 * notifying subscribers. Claim error codes are translated through ClaimErrors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ZenneLor.Models;

namespace ZenneLor.Services;

/// <summary>
/// Invasões de chat em andamento. Independe da live: o visitante pode ganhar créditos de
/// canais que ele nem segue, desde que envie a palavra no chat correspondente.
/// </summary>
public class ChatEventService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Maps the message field of a failed claim reply to user-facing text; any code not listed
    /// falls back to the generic text at the end of ExtractErrorAsync.
    /// </summary>
    private static readonly Dictionary<string, string> ClaimErrors = new()
    {
        ["event_not_found"] = "Esse evento não existe mais.",
        ["own_channel"] = "Não vale participar da invasão no próprio canal.",
        ["event_not_running"] = "Esse evento já acabou.",
        ["already_claimed"] = "Você já recebeu os créditos desse evento.",
        ["sem_mensagem"] = "Envie a palavra pelo botão da invasão. Mensagem escrita direto na Twitch não conta.",
        ["no_invite"] = "A sua conta ainda não tem convite.",
    };

    private readonly HttpClient _http;

    /// <summary>Eventos ativos devolvidos pelo backend.</summary>
    public List<ChatEvent> Active { get; private set; } = new();

    /// <summary>
    /// Set after the first refresh even if that refresh returned early for a missing token or
    /// failed, so it only means an attempt was made.
    /// </summary>
    public bool HasLoaded { get; private set; }

    public IEnumerable<ChatEvent> Running => Active.Where(e => e.IsRunning);

    public bool HasRunning => Active.Any(e => e.IsRunning);

    public event Action? OnChange;

    public ChatEventService(HttpClient http)
    {
        _http = http;
    }

    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        await RefreshAsync(auth);
        HasLoaded = true;
        OnChange?.Invoke();

        // The flag stops repeated InitializeAsync calls from starting a second loop; later calls
        // only refresh again, and the loop keeps the auth from the first call.
        if (!_laçoLigado)
        {
            _laçoLigado = true;
            // Not awaited, so InitializeAsync returns after the first refresh while the loop runs
            // on its own.
            _ = RunPollingAsync(auth);
        }
    }

    private bool _laçoLigado;

    /// <summary>Quando ligado, o laço de atualização pula as consultas.</summary>
    public bool Escondido { get; set; }

    private async Task RunPollingAsync(SupabaseAuthService auth)
    {
        while (true)
        {
            await Task.Delay(PollInterval);

            // The loop still wakes every interval but skips both the refresh and OnChange.
            if (Escondido)
                continue;

            try
            {
                await RefreshAsync(auth);
                OnChange?.Invoke();
            }
            catch (Exception e)
            {
                // Exceptions that RefreshAsync does not catch itself end up here, so one failure
                // does not stop the loop.
                ErrosService.SeForDefeito(nameof(ChatEventService), e);
            }
        }
    }

    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        if (auth.AccessToken is null)
            return;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_active_chat_events");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            using var response = await _http.SendAsync(request);

            // A non-success status empties the list, while network, JSON or timeout errors below
            // keep the previous one.
            if (!response.IsSuccessStatusCode)
            {
                Active = new List<ChatEvent>();
                return;
            }

            var list = await response.Content.ReadFromJsonAsync<List<ChatEvent>>();
            // A JSON null body also becomes an empty list, so Active is never null.
            Active = list ?? new List<ChatEvent>();
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            // Mantém a lista anterior.
        }
    }

    public async Task<string?> ClaimAsync(SupabaseAuthService auth, ChatEvent chatEvent, PointsService points)
    {
        if (auth.AccessToken is null)
            return "Sessão expirada. Entre de novo.";

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_chat_event")
        {
            Content = JsonContent.Create(new { p_event_id = chatEvent.Id }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

        using var response = await _http.EnviarAsync(request);
        if (response is null) return "Não deu pra receber os créditos agora. Tenta de novo em instantes.";

        if (!response.IsSuccessStatusCode)
            return await ExtractErrorAsync(response);

        // O backend devolve o saldo atualizado; aplica-se o saldo em vez de somar o crédito localmente.
        var balance = await response.Content.ReadFromJsonAsync<int?>();
        // If the body is JSON null, the balance is left as it was.
        if (balance is { } b)
            points.ApplyExternalCredit(b);

        await RefreshAsync(auth);
        OnChange?.Invoke();

        return null;
    }

    private static async Task<string> ExtractErrorAsync(HttpResponseMessage response)
    {
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await System.Text.Json.JsonDocument.ParseAsync(stream);

            // For example, a body whose message is already_claimed yields the already-claimed
            // text. A missing message, an unknown code or a non-JSON body yields the generic text
            // below.
            if (document.RootElement.TryGetProperty("message", out var message))
            {
                var code = message.GetString();

                if (code is not null && ClaimErrors.TryGetValue(code, out var friendly))
                    return friendly;
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        return "Não deu pra receber os créditos agora. Tenta de novo em instantes.";
    }
}
