using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZenneLor.Models;

namespace ZenneLor.Services;

/// <summary>
/// Keeps the list of active chat events and refreshes it every two minutes. OnChange fires after
/// each refresh so the screen can redraw.
/// </summary>
public class ChatEventService
{
    // Cai a evento novo enquanto o site fica aberto.
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(2);

    private readonly HttpClient _http;
    private bool _laçoLigado;

    // Fica true assim que o primeiro get_active_chat_events respondeu -- mesmo que a lista
    // esteja vazia.
    public bool HasLoaded { get; private set; }

    public ChatEventService(HttpClient http)
    {
        _http = http;
    }

    // Eventos ativos com status.
    public List<ChatEvent> Active { get; private set; } = new();
    public IEnumerable<ChatEvent> Running => Active.Where(e => e.IsRunning);
    public bool HasRunning => Active.Any(e => e.IsRunning);

    // Escondido: o laco segue acordado, mas nao bate no banco nem avisa.
    public bool Escondido { get; set; }

    public event Action? OnChange;

    // Pergunta pro banco a cada 2 minutos e reage a evento novo sem recarregar a pagina.
    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        await RefreshAsync(auth);
        HasLoaded = true;
        OnChange?.Invoke();

        // InitializeAsync can be called more than once. Each call refreshes once, and this flag
        // makes sure only one polling loop ever starts.
        if (_laçoLigado)
            return;
        _laçoLigado = true;
        // Not awaited on purpose. The loop runs for the life of the service, and the caller
        // returns right after the first load.
        _ = RunPollingAsync(auth);
    }

    // Qualquer erro que subisse cortaria o laço pra sempre, entao ele e so registrado.
    private async Task RunPollingAsync(SupabaseAuthService auth)
    {
        while (true)
        {
            // The loop waits first because InitializeAsync has just refreshed. Escondido is
            // checked after every wait, so unhiding takes effect within two minutes at most.
            await Task.Delay(PollInterval);
            if (Escondido)
                continue;
            try
            {
                await RefreshAsync(auth);
                OnChange?.Invoke();
            }
            catch (Exception ex)
            {
                ErrosService.SeForDefeito(nameof(ChatEventService), ex);
            }
        }
    }

    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        // With no token nothing is fetched and Active keeps its previous list.
        if (auth.AccessToken is null)
            return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_active_chat_events");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // A failed status clears the list. Network, timeout and JSON errors, caught below,
                // leave the last list in place instead.
                Active = [];
                return;
            }
            var payload = await response.Content.ReadFromJsonAsync<List<ChatEvent>>();
            Active = payload ?? [];
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException) { }
    }

    // claim_chat_event: credita a participacao no evento. Devolve null se deu certo,
    // ou o erro pra mostrar ao aluno.
    public async Task<string?> ClaimAsync(SupabaseAuthService auth, ChatEvent chatEvent, PointsService points)
    {
        if (auth.AccessToken is null)
            return "Sessão expirada. Entre de novo.";

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_chat_event")
        {
            Content = JsonContent.Create(new { p_event_id = chatEvent.Id }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return await ExtractErrorAsync(response);

        // O banco devolve o numero de pontos.
        var created = await response.Content.ReadFromJsonAsync<int?>();
        if (created.HasValue)
            points.ApplyExternalCredit(created.Value);

        // Fetches again so the claimed event shows its new status. Errors in this refresh are not
        // reported to the caller.
        await RefreshAsync(auth);
        OnChange?.Invoke();
        return null;
    }

    // Mensagens do banco conhecidas viram texto curto pro chat; o resto vira texto generico.
    private static readonly Dictionary<string, string> ClaimErrors = new()
    {
        ["event_not_found"]   = "Esse evento não existe mais.",
        ["own_channel"]       = "Não vale participar da invasão no próprio canal.",
        ["event_not_running"] = "Esse evento já acabou.",
        ["already_claimed"]   = "Você já recebeu os créditos desse evento.",
        ["sem_mensagem"]      = "Envie a palavra pelo botão Participar. Mensagem escrita direto na Kick não conta.",
    };

    private static async Task<string> ExtractErrorAsync(HttpResponseMessage response)
    {
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            // Only a "message" code found in ClaimErrors gets its own text. A missing or unknown
            // code, or a body that is not JSON, falls through to the generic text.
            if (doc.RootElement.TryGetProperty("message", out var message)
                && message.GetString() is { } code
                && ClaimErrors.TryGetValue(code, out var humano))
                return humano;
        }
        catch (JsonException) { }
        return "Não deu pra receber os créditos agora. Tenta de novo em instantes.";
    }
}
