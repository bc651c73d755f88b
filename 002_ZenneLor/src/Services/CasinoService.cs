using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZenneLor.Services;

/// <summary>
/// Camada do cassino: chama as RPCs do servidor e mantém o estado do dia
/// (créditos, mesas, missões). Aqui a gente só encaminha a requisição
/// com o token do usuário e mostra o resultado.
/// </summary>
public class CasinoService
{
    private readonly HttpClient _http;

    /// <summary>Estado atual de hoje, ou null até o primeiro carregamento.</summary>
    public CasinoToday? Today { get; private set; }

    public event Action? OnChange;

    public CasinoService(HttpClient http) => _http = http;

    /// <summary>Gira uma vez e devolve o resultado ou a mensagem de erro.</summary>
    public async Task<(SlotsResult? Result, string? Error)> PlaySlotsAsync(
        SupabaseAuthService auth, int bet)
    {
        var (element, error) = await CallAsync(auth, "play_slots", new { p_bet = bet });
        if (error != null) return (null, error);
        // CallAsync returns a value whenever error is null, so the null-forgiving access holds; a
        // JSON null body deserializes to null and is reported as unexpected.
        var result = element!.Value.Deserialize<SlotsResult>();
        return result == null
            ? (null, "Resposta inesperada do servidor.")
            : (result, null);
    }

    /// <summary>Aplica um novo saldo em todas as telas que mostram créditos.</summary>
    public async Task ApplyResultAsync(SupabaseAuthService auth, PointsService points, int balance)
    {
        // The new balance is applied locally first, so the credit display updates even if the
        // refresh that follows fails.
        points.ApplyExternalCredit(balance);
        await RefreshTodayAsync(auth);
    }

    /// <summary>Busca créditos, limite, mesas e missões de hoje.</summary>
    public async Task RefreshTodayAsync(SupabaseAuthService auth)
    {
        var (element, error) = await CallAsync(auth, "casino_today", new { });
        // On any failure the previous Today is kept and OnChange is not raised, so listeners only
        // hear about successful loads.
        if (error != null || element == null) return;
        Today = element.Value.Deserialize<CasinoToday>();
        OnChange?.Invoke();
    }

    // ---- comum ----

    private async Task<(JsonElement? Value, string? Error)> CallAsync(
        SupabaseAuthService auth, string function, object body)
    {
        if (auth.AccessToken == null)
            return (null, "Sessão expirada. Entre de novo.");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"/rest/v1/rpc/{function}")
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        using var response = await _http.EnviarAsync(request);
        if (response is null) return (null, "Não deu pra jogar agora. Tenta de novo em instantes.");
        // A 404 means the RPC function does not exist in the database, so it gets its own setup
        // message before the body is read.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (null, "O banco ainda não tem os jogos. Rode docs/cassino.sql no SQL Editor do Supabase.");

        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            return (null, TraduzErro(raw));
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Clone is needed because the root element belongs to the JsonDocument disposed at the
            // end of this block; without it the returned value would point at freed memory.
            return (doc.RootElement.Clone(), null);
        }
        catch (JsonException)
        {
            return (null, "Resposta inesperada do servidor.");
        }
    }

    /// <summary>Converte o erro do banco (P0001 com mensagem fixa) em texto amigável.</summary>
    private static string TraduzErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            // Only a string "message" that matches a known key in Erros is translated; anything
            // else, including a non-object body or a null message, falls through to the generic
            // text.
            if (doc.RootElement.TryGetProperty("message", out var msg) &&
                msg.GetString() is { } code && Erros.TryGetValue(code, out var amigavel))
                return amigavel;
        }
        catch (JsonException) { }
        return "Não deu pra jogar agora. Tenta de novo em instantes.";
    }

    private static readonly Dictionary<string, string> Erros = new()
    {
        ["invalid_bet"] = "Aposta fora do limite (mínimo 10, máximo 1.000 créditos).",
        ["insufficient_credits"] = "Você não tem créditos suficientes pra essa aposta.",
        ["daily_loss_limit"] = "Você bateu o limite de perda de hoje. O cassino volta a liberar amanhã.",
    };
}
