/*
 * Client for a Mines game played through server RPC functions: start a round, reveal a cell, or
 * cash out. Each call posts JSON to /rest/v1/rpc/{name} with the user's bearer token. It returns
 * null on success, or a Portuguese message for the user on failure. On success, the round the
 * server sends back replaces Round, and OnChange fires so listeners can redraw. Reveal and cashout
 * read the round id from Round, so a start must have succeeded first.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

public record MinesRound(
    [property: JsonPropertyName("round_id")] long RoundId,
    [property: JsonPropertyName("bet")] int Bet,
    [property: JsonPropertyName("mines")] int Mines,
    [property: JsonPropertyName("revealed")] List<int> Revealed,
    [property: JsonPropertyName("multiplier")] decimal Multiplier,
    [property: JsonPropertyName("next_multiplier")] decimal NextMultiplier,
    [property: JsonPropertyName("settled")] bool Settled,
    [property: JsonPropertyName("hit")] bool Hit,
    [property: JsonPropertyName("payout")] int Payout,
    [property: JsonPropertyName("balance")] int Balance,
    [property: JsonPropertyName("layout")] List<int> Layout)
{
    /// <summary>
    /// A round counts as in play until the server marks it settled.
    /// </summary>
    public bool EmJogo => !Settled;
    /// <summary>
    /// A settled round with zero payout is not a win, even though it is over.
    /// </summary>
    public bool Ganhou => Settled && Payout > 0;
}

public class MinesService
{
    private readonly HttpClient _http;

    public MinesRound? Round { get; private set; }
    public event Action? OnChange;

    /// <summary>
    /// Keys are the error codes the server puts in the "message" field of a failed response. Any
    /// code not listed here falls back to the generic text in TraduzErro.
    /// </summary>
    private static readonly Dictionary<string, string> Erros = new()
    {
        ["invalid_bet"] = "Aposta fora do limite (mínimo 10, máximo 1.000 créditos).",
        ["insufficient_credits"] = "Você não tem créditos suficientes pra essa aposta.",
        ["daily_loss_limit"] = "Você bateu o limite de perda de hoje. O cassino volta a liberar amanhã.",
        ["not_authenticated"] = "Sessão expirada. Entre de novo.",
        ["invalid_mines"] = "Número de bombas inválido.",
        ["invalid_cell"] = "Essa casa não existe.",
        ["already_revealed"] = "Você já abriu essa casa.",
        ["round_over"] = "Essa rodada já acabou.",
        ["round_not_found"] = "Essa rodada não existe mais.",
        ["nothing_revealed"] = "Abra pelo menos uma casa antes de sair.",
    };

    public MinesService(HttpClient http) => _http = http;

    public Task<string?> StartAsync(SupabaseAuthService auth, int bet, int mines) =>
        CallAsync(auth, "mines_start", new { p_bet = bet, p_mines = mines });

    /// <summary>
    /// With no current round this sends 0 as the round id, and the server's reply decides what
    /// message the user sees.
    /// </summary>
    public Task<string?> RevealAsync(SupabaseAuthService auth, int cell) =>
        CallAsync(auth, "mines_reveal", new { p_round = Round?.RoundId ?? 0, p_cell = cell });

    public Task<string?> CashoutAsync(SupabaseAuthService auth) =>
        CallAsync(auth, "mines_cashout", new { p_round = Round?.RoundId ?? 0 });

    public void Limpar()
    {
        Round = null;
        OnChange?.Invoke();
    }

    private async Task<string?> CallAsync(SupabaseAuthService auth, string function, object body)
    {
        // Checked before any request is built, so nothing is sent without a token.
        if (auth.AccessToken is null)
        {
            return "Sessão expirada. Entre de novo.";
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, $"/rest/v1/rpc/{function}")
        {
            Content = JsonContent.Create(body),
        };

        request.Headers.Authorization = new("Bearer", auth.AccessToken);
        using var response = await _http.EnviarAsync(request);
        if (response is null) return "Não deu pra jogar agora. Tenta de novo em instantes.";

        // A 404 is handled before the body is read, because it means the RPC function itself was
        // not found.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return "O banco ainda não tem o Mines. Rode docs/mines.sql no SQL Editor do Supabase.";
        }

        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            return TraduzErro(content);
        }

        try
        {
            // Deserialize yields null when the body is the JSON literal null, which is handled
            // below.
            var round = JsonSerializer.Deserialize<MinesRound>(content);
            if (round is null)
            {
                return "Resposta inesperada do servidor.";
            }

            // Round changes only here, so a failed call leaves the previous round on screen.
            Round = round;
            OnChange?.Invoke();
            return null;
        }
        catch (JsonException)
        {
            return "Resposta inesperada do servidor.";
        }
    }

    private static string TraduzErro(string corpo)
    {
        try
        {
            // For example, the body {"message":"round_over"} returns "Essa rodada já acabou." A
            // body that is not JSON, or has no message, gets the generic text.
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.TryGetProperty("message", out var msg))
            {
                var codigo = msg.GetString();
                if (codigo is not null && Erros.TryGetValue(codigo, out var traducao))
                {
                    return traducao;
                }
            }
        }
        catch (JsonException)
        {
            // cai no fallback genérico
        }

        return "Não deu pra jogar agora. Tenta de novo em instantes.";
    }
}
