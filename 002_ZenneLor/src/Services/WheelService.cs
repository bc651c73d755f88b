/*
 * Handles the prize wheel by calling server RPCs over HTTP with the session's bearer token. All
 * three public calls go through CallAsync, which returns either the parsed JSON or a Portuguese
 * message for the user, never both. RefreshAsync reads the status, keeps the previous Status when
 * the call fails, and raises OnChange. SpinAsync sends the paid flag. ApplyResultAsync takes the
 * balance returned by a spin, copies it into PointsService, and then reloads the wheel status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZenneLor.Services;

/// <summary>
/// Fala com a roleta (migration 013). Tudo passa por RPCs no servidor — aqui
/// a gente só chama e mostra o resultado. Nunca sorteia, nunca mexe em saldo.
/// </summary>
public class WheelService
{
    private readonly HttpClient _http;

    public WheelStatus? Status { get; private set; }
    public event Action? OnChange;

    public WheelService(HttpClient http)
    {
        _http = http;
    }

    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        var (json, _) = await CallAsync(auth, "get_wheel_status", new { });
        if (json is null) return; // mantém o último estado — dado de exibição, nunca derruba a tela

        // A literal JSON null body deserializes to null and clears Status. OnChange is still
        // raised.
        Status = JsonSerializer.Deserialize<WheelStatus>(json.Value);
        OnChange?.Invoke();
    }

    public async Task<(WheelResult? Result, string? Error)> SpinAsync(
        SupabaseAuthService auth, bool paid)
    {
        var (json, error) = await CallAsync(auth, "spin_wheel", new { p_paid = paid });
        if (error is not null) return (null, error);

        // The null-forgiving operator holds because every path in CallAsync that returns no data
        // also returns an error, so error being null here means json has a value.
        var result = JsonSerializer.Deserialize<WheelResult>(json!.Value);
        return result is null
            ? (null, "Resposta inesperada do servidor.")
            : (result, null);
    }

    /// <summary>
    /// Atualiza o saldo local com o que o servidor disse — sem fazer outra ida ao
    /// banco. O credit_transactions é a fonte; isso só mantém a tela coerente.
    /// </summary>
    public async Task ApplyResultAsync(SupabaseAuthService auth, PointsService points, int balance)
    {
        // The local balance must be updated before the refresh, so the OnChange raised by
        // RefreshAsync repaints with both the new balance and the new status.
        points.ApplyExternalCredit(balance);
        await RefreshAsync(auth);
    }

    private async Task<(JsonElement? Data, string? Error)> CallAsync(
        SupabaseAuthService auth, string function, object body)
    {
        if (auth.AccessToken is null)
            return (null, "Sessão expirada. Entre de novo.");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"/rest/v1/rpc/{function}")
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

        // A null response is treated as a failed send and gets the generic retry message. Disposal
        // starts only after this check.
        var response = await _http.EnviarAsync(request);
        if (response is null) return (null, "Não deu pra girar agora. Tenta de novo em instantes.");

        using (response)
        {
            // A 404 means the RPC does not exist on the server, so it gets its own message instead
            // of going through TraduzErro.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (null, "O banco ainda não tem a roleta. Rode docs/roleta-premios.sql no SQL Editor do Supabase.");

            var body_ = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (null, TraduzErro(body_));

            try
            {
                using var doc = JsonDocument.Parse(body_);
                // Clone is needed because the JsonDocument is disposed when this block ends. The
                // original RootElement would become unusable after that.
                return (doc.RootElement.Clone(), null);
            }
            catch (JsonException)
            {
                return (null, "Resposta inesperada do servidor.");
            }
        }
    }

    /// <summary>
    /// Reads the "message" field of an error body and maps it through Erros. Bodies that don't
    /// parse and codes that aren't listed get the generic retry text.
    /// </summary>
    private static string TraduzErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.TryGetProperty("message", out var msg))
            {
                var m = msg.GetString();
                if (m != null && Erros.TryGetValue(m, out var texto))
                    return texto;
            }
        }
        catch (JsonException) { }

        return "Não deu pra girar agora. Tenta de novo em instantes.";
    }

    private static readonly Dictionary<string, string> Erros = new()
    {
        ["no_spins"]             = "Você não tem giros guardados. Assista mais um pouco ou compre um giro.",
        ["ja_girou_hoje"]        = "Você já usou o giro grátis de hoje. Volte amanhã ou compre um giro.",
        ["insufficient_credits"] = "Você não tem 50 créditos pra comprar um giro.",
        ["not_authenticated"]    = "Sessão expirada. Entre de novo.",
        ["no_account"]           = "Sua conta de créditos ainda não foi criada. Reabra o app.",
    };
}
