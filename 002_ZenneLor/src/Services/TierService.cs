using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

/// <summary>
/// O tier do streamer + a estimativa do "impulso", lidos das RPCs do banco
/// (meu_tier / estimativa_impulso). A lógica aqui é só apresentação: uma tabela
/// MÍNIMA dos nomes dos tiers — na UI nunca aparece número de tier, só o nome.
/// Falha de rede = mantém o último valor conhecido.
/// </summary>
public class TierService
{
    private readonly HttpClient _http;

    /// <summary>Nomes dos tiers (1/2/3). O índice é o número REAL do tier no banco
    /// (1/2/3), não posição na lista.</summary>
    public static readonly (int Tier, string Nome, int MinInscritos, int Bonus)[] Tiers =
    {
        (1, "Iniciante", 0, 0),
        (2, "Verificado", 10, 5),
        (3, "Lenda", 50, 15),
    };

    /// <summary>
    /// An unknown tier number (0 or 4, say) matches no entry, so FirstOrDefault returns the default
    /// tuple with a null Nome. The ?? then falls back to "Iniciante", so a number never reaches the
    /// UI.
    /// </summary>
    public static string NomeDoTier(int tier)
        => Tiers.FirstOrDefault(t => t.Tier == tier).Nome ?? "Iniciante";

    /// <summary>Créditos que o streamer ganha por hora assistindo, por plano.</summary>
    public static int CreditosPorHora(string plano) => plano switch
    {
        "diamante" => 45,
        "ouro" => 30,
        "prata" => 20,
        _ => 10 // base
    };

    /// <summary>Último resultado conhecido (null até o primeiro Refresh).</summary>
    public MeuTier? Meu { get; private set; }
    /// <summary>Última estimativa do impulso conhecida (null até o primeiro Refresh).</summary>
    public Estimativa? Impulso { get; private set; }

    /// <summary>Dispara ao fim de cada leitura (a UI se repinta sozinha).</summary>
    public event Action? OnChange;

    public TierService(HttpClient http) => _http = http;

    /// <summary>Puxa tier + estimativa. Chame depois do login.</summary>
    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        // A null read means failure or no session. It leaves the previous value in place, so a
        // network error never blanks what the UI shows.
        var meu = await LerAsync<MeuTier>(auth, "meu_tier");
        if (meu != null) Meu = meu;
        // The two reads run one after the other and are independent, so one can update while the
        // other keeps its old value.
        var est = await LerAsync<Estimativa>(auth, "estimativa_impulso");
        if (est != null) Impulso = est;
        // This fires even when both reads failed, so listeners repaint with the last known values.
        OnChange?.Invoke();
    }

    /// <summary>Recalcula AGORA (atualizar_meu_tier), sem esperar o cron.
    /// O retorno já é o tier novo.</summary>
    public async Task AtualizarAgoraAsync(SupabaseAuthService auth)
    {
        // On failure Meu keeps its previous value, but OnChange still fires.
        var meu = await LerAsync<MeuTier>(auth, "atualizar_meu_tier");
        if (meu != null) Meu = meu;
        OnChange?.Invoke();
    }

    private async Task<T?> LerAsync<T>(SupabaseAuthService auth, string funcao) where T : class
    {
        // With no token there is no request at all, and the caller keeps the last known value.
        if (auth.AccessToken == null) return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/" + funcao);
            // The RPC takes no arguments, so the body is the empty JSON object "{}".
            request.Content = JsonContent.Create(new { });
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
            // A non-success status yields null, the same as a network error, rather than throwing.
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<T>()
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            // Only network, JSON and cancellation or timeout errors are absorbed here. Any other
            // exception reaches the caller.
            return null;
        }
    }

    /// <summary>Resultado de meu_tier() (snake_case, como as RPCs do Supabase devolvem).</summary>
    public record MeuTier(
        [property: JsonPropertyName("tier")] int Tier,
        [property: JsonPropertyName("inscritos")] int Inscritos,
        [property: JsonPropertyName("bonus")] int Bonus,
        [property: JsonPropertyName("atualizado_em")] DateTimeOffset? AtualizadoEm,
        [property: JsonPropertyName("tem_kick")] bool TemKick);

    /// <summary>Resultado de estimativa_impulso().</summary>
    public record Estimativa(
        [property: JsonPropertyName("online")] int Online,
        [property: JsonPropertyName("ao_vivo")] int AoVivo,
        [property: JsonPropertyName("estimativa")] int Valor);
}
