using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

// Mural de avisos do usuário (gerados do lado do servidor; ler e marcar como
// lidos com o token do próprio user). Quem exibe os avisos assina OnChange.
public class AvisosService
{
    private readonly HttpClient _http;

    public List<Aviso> Avisos { get; private set; } = new();
    public int NaoLidos { get; private set; }
    public bool HasLoaded { get; private set; }
    public event Action? OnChange;

    public AvisosService(HttpClient http) => _http = http;

    // Recarrega do servidor (no-op se não há sessão). Falha de rede = silêncio.
    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        if (auth.AccessToken == null) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_meus_avisos")
            {
                Content = JsonContent.Create(new { }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
            // On a non-success status or an empty body, the current notices, count and HasLoaded
            // stay as they were and OnChange is not raised.
            if (!response.IsSuccessStatusCode) return;
            var body = await response.Content.ReadFromJsonAsync<Resposta>();
            if (body is null) return;
            // A null notice list in the response becomes an empty list, so Avisos is never null.
            Avisos = body.Avisos ?? new();
            NaoLidos = body.NaoLidos;
            HasLoaded = true;
            OnChange?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            // offline / backend fora – mural só não atualiza
        }
    }

    // Marca todos os não-lidos como lidos (server + estado local, sem refresh).
    public async Task MarcarLidosAsync(SupabaseAuthService auth)
    {
        // Returns early when nothing is unread, so opening the board again sends no request.
        if (auth.AccessToken == null || NaoLidos == 0) return;
        // The count and the read flags are zeroed before the request is sent, so the badge clears
        // at once; if the server call fails, they stay zeroed until the next RefreshAsync.
        NaoLidos = 0;
        // Aviso is a record, so each notice is copied with Lido set rather than changed in place;
        // the list is swapped as a whole.
        Avisos = Avisos.Select(a => a with { Lido = true }).ToList();
        OnChange?.Invoke();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/marcar_avisos_lidos")
            {
                Content = JsonContent.Create(new { }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            // The response is disposed without its status being checked, so a rejected call still
            // leaves the local state marked as read.
            using var _ = await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // próximo RefreshAsync corrige o contador
        }
    }

    // Logout: zera o mural (próximo user vê o seu).
    public void Limpar()
    {
        Avisos = new();
        NaoLidos = 0;
        // HasLoaded goes back to false so that listeners can tell the board has not been loaded
        // yet, as opposed to having no notices.
        HasLoaded = false;
        OnChange?.Invoke();
    }

    public record Aviso(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("tipo")] string Tipo,
        [property: JsonPropertyName("titulo")] string Titulo,
        [property: JsonPropertyName("texto")] string Texto,
        [property: JsonPropertyName("lido")] bool Lido,
        [property: JsonPropertyName("quando")] DateTimeOffset Quando);

    private record Resposta(
        [property: JsonPropertyName("nao_lidos")] int NaoLidos,
        [property: JsonPropertyName("avisos")] List<Aviso>? Avisos);
}
