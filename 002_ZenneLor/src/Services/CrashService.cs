/*
 * Wraps the crash game's three Supabase RPC calls: read the current round, place a bet and cash
 * out. Each public method goes through CallAsync, which posts a JSON body with the user's bearer
 * token, deserializes the reply into a CrashState and turns any failure into a Portuguese message.
 * On success the shared State is replaced and OnChange fires. On failure State keeps its previous
 * value and the message is returned, so callers read a null return as success.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZenneLor.Services;

/// Fala com as funções de RPC do crash. Todas exigem login.
public class CrashService
{
    private readonly HttpClient _http;

    /// <summary>
    /// Stays null until the first successful call, and is only replaced by a full server snapshot,
    /// never edited locally.
    /// </summary>
    public CrashState? State { get; private set; }

    public event Action? OnChange;

    public CrashService(HttpClient http)
    {
        _http = http;
    }

    public async Task<string?> RefreshAsync(SupabaseAuthService auth)
    {
        // The empty anonymous object posts "{}", so the RPC receives no parameters.
        var (estado, erro) = await CallAsync(auth, "crash_state", new { });
        if (erro is not null) return erro;
        State = estado;
        OnChange?.Invoke();
        return null;
    }

    public async Task<string?> BetAsync(SupabaseAuthService auth, int bet, decimal? autoCashout)
    {
        // The anonymous property names are the RPC parameter names; a null autoCashout goes out as
        // JSON null.
        var (estado, erro) = await CallAsync(auth, "crash_bet", new { p_bet = bet, p_auto_cashout = autoCashout });
        if (erro is not null) return erro;
        State = estado;
        OnChange?.Invoke();
        return null;
    }

    public async Task<string?> CashoutAsync(SupabaseAuthService auth)
    {
        var (estado, erro) = await CallAsync(auth, "crash_cashout", new { });
        if (erro is not null) return erro;
        State = estado;
        OnChange?.Invoke();
        return null;
    }

    private async Task<(CrashState? estado, string? erro)> CallAsync(SupabaseAuthService auth, string function, object body)
    {
        // Without a token no request is sent, and the caller gets the same message as the server's
        // not_authenticated code.
        if (auth.AccessToken is null) return (null, "Sessão expirada. Entre de novo.");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"/rest/v1/rpc/{function}") { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        var response = await _http.EnviarAsync(request);
        // A null response means no HTTP answer came back, so the user only gets a generic retry
        // message.
        if (response is null) return (null, "Não deu pra jogar agora. Tenta de novo em instantes.");

        using (response)
        {
            // A 404 is checked before the body is read because it means the RPC function does not
            // exist in the database, which is a setup problem rather than a game error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (null, "O banco ainda não tem o Crash. Rode docs/crash-24h.sql no SQL Editor do Supabase.");

            var json = await response.Content.ReadAsStringAsync();
            // Error bodies are parsed for a known code; only 2xx bodies are treated as a state.
            if (!response.IsSuccessStatusCode) return (null, TraduzErro(json));

            try
            {
                var estado = JsonSerializer.Deserialize<CrashState>(json);
                // A literal JSON null body deserializes to null and gets the same message as
                // malformed JSON.
                return estado is null ? (null, "Resposta inesperada do servidor.") : (estado, null);
            }
            catch (JsonException) { return (null, "Resposta inesperada do servidor."); }
        }
    }

    // message vem em inglês da função; traduz pra ficar em português.
    private static readonly Dictionary<string, string> Erros = new()
    {
        ["invalid_bet"] = "Aposta fora do limite (mínimo 10, máximo 1.000 créditos).",
        ["insufficient_credits"] = "Você não tem créditos suficientes pra essa aposta.",
        ["daily_loss_limit"] = "Você bateu o limite de perda de hoje. O cassino volta a liberar amanhã.",
        ["not_authenticated"] = "Sessão expirada. Entre de novo.",
        ["invalid_auto"] = "A retirada automática precisa ser entre 1,01x e 99x.",
        ["bets_closed"] = "As apostas dessa rodada já fecharam. Entra na próxima.",
        ["already_bet"] = "Você já está nessa rodada.",
        ["no_bet"] = "Você não tem aposta aberta.",
        ["not_flying"] = "A rodada ainda não decolou.",
    };

    /// <summary>
    /// Reads the string "message" property of the error body and maps it through Erros, so
    /// "already_bet" becomes "Você já está nessa rodada.".
    /// </summary>
    private static string TraduzErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.TryGetProperty("message", out var msg) &&
                msg.GetString() is { } codigo &&
                Erros.TryGetValue(codigo, out var pt))
                return pt;
        }
        catch (JsonException) { }
        // Reached for unknown codes, a missing message, or a body that is not valid JSON.
        return "Não deu pra jogar agora. Tenta de novo em instantes.";
    }
}
