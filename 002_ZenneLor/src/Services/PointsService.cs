/*
 * Keeps a client-side copy of the signed-in member's credit balance, auto-boost flag, watched
 * seconds and recent credit history, fetched from REST endpoints with the member's bearer token.
 * It also has calls that spend credits on a boost, redeem a code or switch auto-boost.
 * InitializeAsync must run first: it loads the balance, then the history, sets HasLoaded and
 * starts one background loop that calls AtualizarAgoraAsync every two minutes unless Escondido is
 * set. Every state change ends by raising OnChange so subscribers can re-render. Failures come
 * back as Portuguese messages or null instead of exceptions, mapped from server codes through the
 * two static dictionaries.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenneLor.Models;

namespace ZenneLor.Services;

public class PointsService
{
    public const int BoostCostPerHour = 60;
    public const int HourlyCreditAmount = 10;

    private readonly HttpClient _http;

    public int Points { get; private set; }

    public bool HasLoaded { get; private set; }

    public bool AutoBoostEnabled { get; private set; }

    public decimal WatchedSeconds { get; private set; }

    /// <summary>
    /// Set once the refresh loop has started, so repeated InitializeAsync calls never start a
    /// second loop.
    /// </summary>
    private bool _laçoLigado;
    /// <summary>
    /// Id of the user whose rows Transactions holds; LoadTransactionsAsync fetches incrementally
    /// only while this matches the current user.
    /// </summary>
    private string? _extratoDe;
    /// <summary>
    /// Cap on rows requested per history fetch and on rows kept after merging.
    /// </summary>
    private const int LinhasDoExtrato = 50;
    /// <summary>
    /// Balance seen at the last history load; AtualizarAgoraAsync reloads history only when Points
    /// differs from it.
    /// </summary>
    private int _saldoAnterior;

    public List<CreditTransaction> Transactions { get; private set; } = [];

    public event Action? OnChange;

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(2);

    public PointsService(HttpClient http)
    {
        _http = http;
    }

    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        if (auth.CurrentUser is null || auth.AccessToken is null)
        {
            return;
        }

        // Clears another user's history so it is not shown while the new user's data loads.
        if (_extratoDe != auth.CurrentUser.Id)
        {
            Transactions = [];
        }

        await LoadPointsAsync(auth);
        // Snapshot taken after both loads, so a later refresh refetches history only if the
        // balance has moved since, or if this history read failed.
        if (await LoadTransactionsAsync(auth)) _saldoAnterior = Points;
        HasLoaded = true;
        OnChange?.Invoke();
        if (!_laçoLigado)
        {
            _laçoLigado = true;
            // The task is discarded, and the loop keeps using the auth instance passed on this
            // first call.
            _ = RunRefreshLoopAsync(auth);
        }
    }

    public async Task<int?> CountActiveBoostsAsync()
    {
        try
        {
            // The round-trip "o" format gives an ISO 8601 timestamp with a "+00:00" offset;
            // escaping stops the '+' from being read as a space in the query.
            var agora = Uri.EscapeDataString(DateTimeOffset.UtcNow.ToString("o"));
            // Sent without an Authorization header; only the number of rows is used, and each row
            // selects just login.
            var linhas = await _http.GetFromJsonAsync<List<JsonElement>>(
                $"/rest/v1/canais_twitch?select=login&boosted_until=gt.{agora}");
            return linhas?.Count;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            // Null marks a failed call, so callers can tell it apart from a count of zero.
            return null;
        }
    }

    public record MeuImpulso(
        [property: JsonPropertyName("ao_vivo")] bool AoVivo,
        [property: JsonPropertyName("ate")] DateTimeOffset? Ate,
        [property: JsonPropertyName("guardado_minutos")] int GuardadoMinutos);

    public async Task<MeuImpulso?> MeuImpulsoAsync(SupabaseAuthService auth)
    {
        if (auth.AccessToken is null)
        {
            return null;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/meu_impulso")
            {
                Content = JsonContent.Create(new { }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            using var response = await _http.SendAsync(request);
            // Any non-success status yields null, the same result as a network or parse failure.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync<MeuImpulso>();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            return null;
        }
    }

    public async Task<string?> BoostAsync(SupabaseAuthService auth, int hours)
    {
        if (auth.AccessToken is null)
        {
            return "Sessão expirada. Entre de novo.";
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/boost_channel")
        {
            Content = JsonContent.Create(new { p_hours = hours }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

        using var response = await _http.EnviarAsync(request);
        if (response is null) return "Não deu pra completar agora. Tenta de novo em instantes.";
        if (!response.IsSuccessStatusCode)
        {
            // The server's error code is turned into a friendly message, or the generic one if the
            // code is not in BoostErrorMessages.
            return await ExtractErrorAsync(response, BoostErrorMessages);
        }

        // The RPC body is read as the new balance; a null body leaves Points unchanged, but
        // history is still reloaded.
        var newBalance = await response.Content.ReadFromJsonAsync<int?>();
        if (newBalance is { } balance)
        {
            Points = balance;
        }

        await LoadTransactionsAsync(auth);
        OnChange?.Invoke();
        return null;
    }


    public async Task<(string? Message, int Creditos)> ResgatarCodigoAsync(
        SupabaseAuthService auth,
        string code)
    {
        if (auth.AccessToken is null)
        {
            return ("Sessão expirada. Entre de novo.", 0);
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post, "/rest/v1/rpc/resgatar_codigo")
        {
            Content = JsonContent.Create(new { p_code = code }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", auth.AccessToken);

        using var response = await _http.EnviarAsync(request);
        if (response is null) return ("Não deu pra resgatar agora.", 0);
        if (!response.IsSuccessStatusCode)
        {
            // Credits are reported as 0 whenever a message is returned.
            return (await ExtractErrorAsync(response, ResgateErrorMessages), 0);
        }

        try
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);

            var root = document.RootElement;
            // A success status can still carry an erro field; codes not in ResgateErrorMessages
            // fall back to the generic message.
            if (root.TryGetProperty("erro", out var erroElement))
            {
                var erroCode = erroElement.GetString() ?? string.Empty;
                return (
                    ResgateErrorMessages.GetValueOrDefault(erroCode, "Não deu pra resgatar agora."),
                    0);
            }

            // A missing creditos or saldo throws KeyNotFoundException, and a non-number throws
            // InvalidOperationException; both are caught below.
            var creditos = root.GetProperty("creditos").GetInt32();
            Points = root.GetProperty("saldo").GetInt32();
            await LoadTransactionsAsync(auth);
            OnChange?.Invoke();

            return (null, creditos);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return ("Não deu pra resgatar agora.", 0);
        }
    }

    /// <summary>
    /// Sets the balance from a total supplied by the caller, without contacting the server or
    /// reloading history.
    /// </summary>
    public void ApplyExternalCredit(int newTotal)
    {
        Points = newTotal;
        OnChange?.Invoke();
    }


    public async Task<string?> SetAutoBoostAsync(SupabaseAuthService auth, bool enabled)
    {
        if (auth.AccessToken is null)
        {
            return "Sessão expirada. Entre de novo.";
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/set_auto_boost")
        {
            Content = JsonContent.Create(new { p_enabled = enabled }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

        using var response = await _http.EnviarAsync(request);
        if (response is null) return "Não deu pra salvar agora. Tenta de novo em instantes.";
        if (!response.IsSuccessStatusCode)
        {
            // The error body is not read here; on failure AutoBoostEnabled keeps its old value.
            return "Não deu pra salvar agora. Tenta de novo em instantes.";
        }

        AutoBoostEnabled = enabled;
        OnChange?.Invoke();
        return null;
    }

    private async Task LoadPointsAsync(SupabaseAuthService auth)
    {
        // Callers check CurrentUser and AccessToken first, and the null-forgiving operators depend
        // on that.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"/rest/v1/user_points?select=points,auto_boost,watched_seconds&user_id=eq.{auth.CurrentUser!.Id}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken!);

        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return;
        }

        // Only the first row is used; an empty list or a failed request keeps the previous values.
        var row = (await response.Content.ReadFromJsonAsync<List<PointsRow>>())?.FirstOrDefault();
        if (row is not null)
        {
            Points = row.Points;
            AutoBoostEnabled = row.AutoBoost;
            WatchedSeconds = row.WatchedSeconds;
        }
    }

    private async Task<bool> LoadTransactionsAsync(SupabaseAuthService auth)
    {
        var url = "/rest/v1/credit_transactions"
            + "?select=type,amount,description,balance_after,created_at"
            + $"&order=created_at.desc&limit={LinhasDoExtrato}";

        // Incremental mode needs existing rows that belong to the same user; otherwise the newest
        // LinhasDoExtrato rows are fetched from scratch.
        var temExtrato = _extratoDe == auth.CurrentUser?.Id && Transactions.Count > 0;
        if (temExtrato)
        {
            // Ten minutes of overlap: if the newest known row is at 14:05 UTC, rows from 13:55
            // onward are requested, so some already-known rows come back again.
            var maisNova = Transactions.Max(t => t.CreatedAt).AddMinutes(-10);
            // Invariant culture and a fixed pattern with microseconds and a Z suffix keep the
            // filter value independent of the local culture.
            var desde = maisNova.UtcDateTime
                .ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'",
                    System.Globalization.CultureInfo.InvariantCulture);
            url += $"&created_at=gte.{Uri.EscapeDataString(desde)}";
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken!);

        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        var recentes = await response.Content.ReadFromJsonAsync<List<CreditTransaction>>();
        if (recentes is null)
        {
            return false;
        }

        // New rows go first, Distinct uses CreditTransaction's equality to drop rows found in both
        // lists, and the result is sorted newest first and cut to LinhasDoExtrato.
        Transactions = temExtrato
            ? recentes.Concat(Transactions).Distinct()
                .OrderByDescending(t => t.CreatedAt).Take(LinhasDoExtrato).ToList()
            : recentes;
        _extratoDe = auth.CurrentUser?.Id;
        return true;
    }

    /// <summary>
    /// While true, the refresh loop skips each tick but keeps running.
    /// </summary>
    public bool Escondido { get; set; }

    public async Task AtualizarAgoraAsync(SupabaseAuthService auth)
    {
        if (auth.CurrentUser is null || auth.AccessToken is null)
        {
            return;
        }
        await LoadPointsAsync(auth);
        // Balance changes from BoostAsync, ResgatarCodigoAsync or ApplyExternalCredit do not
        // update _saldoAnterior, so the next refresh also reloads history.
        if (Points != _saldoAnterior)
        {
            if (await LoadTransactionsAsync(auth)) _saldoAnterior = Points;
        }
        // Raised even when nothing changed.
        OnChange?.Invoke();
    }

    private async Task RunRefreshLoopAsync(SupabaseAuthService auth)
    {
        while (true)
        {
            await Task.Delay(RefreshInterval);
            // The delay comes first, so the first background refresh happens two minutes after
            // InitializeAsync.
            if (Escondido)
            {
                continue;
            }

            try
            {
                await AtualizarAgoraAsync(auth);
            }
            catch (Exception ex)
            {
                ErrosService.SeForDefeito("PointsService", ex);
            }
        }
    }

    /// <summary>
    /// Reads the error body's message field as a code and looks it up in the given dictionary; an
    /// unknown code, a missing field or an unparsable body gives the generic message.
    /// </summary>
    private static async Task<string> ExtractErrorAsync(
        HttpResponseMessage response,
        Dictionary<string, string> messages)
    {
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);
            if (document.RootElement.TryGetProperty("message", out var messageElement))
            {
                var code = messageElement.GetString();
                if (code is not null && messages.TryGetValue(code, out var friendly))
                {
                    return friendly;
                }
            }
        }
        catch (JsonException)
        {
        }

        return "Não deu pra completar agora. Tenta de novo em instantes.";
    }

    /// <summary>
    /// Keyed by the code found in the error body's message field.
    /// </summary>
    private static readonly Dictionary<string, string> BoostErrorMessages = new()
    {
        ["invalid_hours"] = "Escolha entre 1 e 24 horas.",
        ["no_linked_channel"] = "Conecte sua Twitch antes de impulsionar.",
        ["insufficient_balance"] = "Você não tem créditos suficientes.",
    };

    /// <summary>
    /// Used both for error statuses and for an erro field inside a success response.
    /// </summary>
    private static readonly Dictionary<string, string> ResgateErrorMessages = new()
    {
        ["invalid_code"] = "Código não encontrado. Confira se digitou certo.",
        ["code_used_up"] = "Esse código já foi usado por todo mundo que podia.",
        ["already_redeemed"] = "Você já resgatou esse código.",
        ["too_many_attempts"] = "Muitas tentativas erradas. Espere 1 hora e tente de novo.",
        ["no_invite"] = "Só membros convidados podem resgatar códigos.",
        ["account_banned"] = "Sua conta está bloqueada.",
    };

    /// <summary>
    /// Snake_case JSON names are mapped onto these properties, while points matches Points only if
    /// the serializer ignores case.
    /// </summary>
    private record PointsRow(int Points, [property: JsonPropertyName("auto_boost")] bool AutoBoost, [property: JsonPropertyName("watched_seconds")] decimal WatchedSeconds);
}
