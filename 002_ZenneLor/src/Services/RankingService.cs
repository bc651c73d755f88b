using System.Net.Http.Json;
using ZenneLor.Models;

namespace ZenneLor.Services;

/// <summary>
/// Busca o ranking no servidor, pra página /ranking. Cache de 5 minutos com
/// recarga só ao abrir a página.
/// </summary>
public class RankingService
{
    private readonly HttpClient _http;

    /// <summary>Colocações do ranking, na ordem devolvida pelo servidor.</summary>
    public List<LeaderboardEntry> Entries { get; private set; } = new();

    /// <summary>Indica que o ranking já foi carregado ao menos uma vez.</summary>
    public bool HasLoaded { get; private set; }

    /// <summary>Quando foi o último fetch, pro cache.</summary>
    private DateTimeOffset? _carregadoEm;

    /// <summary>Disparado quando os dados mudam.</summary>
    public event Action? OnChange;

    public RankingService(HttpClient http) => _http = http;

    /// <summary>Carrega o ranking no login.</summary>
    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        // Without a user or token nothing is loaded and HasLoaded stays false.
        if (auth.CurrentUser is null || auth.AccessToken is null) return;
        await LoadAsync(auth);
        HasLoaded = true;
        OnChange?.Invoke();
    }

    /// <summary>Recarrega quando a página do ranking abre, com cache de 5 min pra não bater no servidor toda hora.</summary>
    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        // TemporadasService.PrecisaRecarregar decides from the last successful load time. While
        // _carregadoEm is still null, that means no load has succeeded yet.
        if (!TemporadasService.PrecisaRecarregar(_carregadoEm)) return;
        await LoadAsync(auth);
        // OnChange fires after every load attempt, even one that failed and left Entries
        // unchanged.
        OnChange?.Invoke();
    }

    private async Task LoadAsync(SupabaseAuthService auth)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_leaderboard");
        try
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
            // On a non-success status the previous entries and their load time are kept.
            if (!response.IsSuccessStatusCode) return;
            var data = await response.Content.ReadFromJsonAsync<List<LeaderboardEntry>>();
            if (data is not null)
            {
                Entries = data;
                // The timestamp is set only on a successful load. A failed attempt therefore does
                // not start a new cache window, and the next page open tries again.
                _carregadoEm = DateTimeOffset.UtcNow;
            }
        }
        catch (HttpRequestException) { /* mantém os dados anteriores */ }
    }
}
