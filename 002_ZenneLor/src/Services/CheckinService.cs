using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Services;

/// <summary>Check-in diário com sequência: a cada dia seguido, a recompensa sobe mais uma
/// unidade de créditos. Passou 30 dias, para no patamar máximo.</summary>
public class CheckinService
{
    /// <summary>Unidade de subida da recompensa, e o patamar máximo. Tem que bater com as
    /// constantes na function SQL daily_checkin.</summary>
    public const int CreditsPerDay = 5;

    /// <summary>
    /// Streak days beyond this still pay the same amount, so the reward caps at 150 credits.
    /// </summary>
    public const int MaxRewardDay = 30;

    private readonly HttpClient _http;

    /// <summary>Quanto vale o check-in no dia corrido número de <paramref name="day"/> de
    /// sequência. A mesma conta da function SQL daily_checkin — só serve pra mostrar na tela,
    /// o crédito nosso mesmo é o do servidor.</summary>
    public static int CreditsForDay(int day) => Math.Min(day, MaxRewardDay) * CreditsPerDay;

    public CheckinService(HttpClient http) => _http = http;

    public bool CheckedInToday { get; private set; }

    /// <summary>Dias seguidos de check-in.</summary>
    public int Streak { get; private set; }

    /// <summary>Quanto o último check-in creditou, pra mensagem da tela.</summary>
    public int LastCredits { get; private set; }

    /// <summary>Quanto o próximo check-in rende — o mesmo cálculo do servidor.</summary>
    public int TodayValue => CreditsForDay(Streak + 1);

    /// <summary>Já chegou no patamar máximo da recompensa.</summary>
    public bool AtMaxReward => Streak >= MaxRewardDay;

    public bool HasLoaded { get; private set; }

    public event Action? OnChange;

    /// <summary>Com a sessão já carregada, pergunta o status do dia. O saldo atualizado vem
    /// na resposta do check-in.</summary>
    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        // Without a session nothing is requested, and HasLoaded stays false.
        if (auth.CurrentUser is null || auth.AccessToken is null) return;
        await LoadStatusAsync(auth);
        HasLoaded = true;
        // HasLoaded is set even if the status call failed, so the screen is not left waiting for
        // data.
        OnChange?.Invoke();
    }

    public async Task<string?> CheckInAsync(SupabaseAuthService auth, PointsService points)
    {
        if (auth.AccessToken is null) return "Sessão expirada. Entre de novo.";

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/daily_checkin");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
        using var response = await _http.EnviarAsync(request);
        if (response is null) return "Não deu pra confirmar agora. Tenta de novo em instantes.";

        // A 404 here means the daily_checkin function does not exist in the database, not that the
        // user is missing.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return "O banco ainda está na regra antiga do check-in. Rode docs/checkin-sequencia.sql no Supabase.";

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            // The server's error code is matched as text in the body, so a renamed code falls
            // through to the generic message.
            if (body.Contains("already_checked_in")) return "Você já fez o check-in de hoje.";
            return "Não deu pra confirmar agora. Tenta de novo em instantes.";
        }

        var result = await response.Content.ReadFromJsonAsync<CheckinResult>();
        // A success with an empty or null body still marks today as done, and the streak and
        // credits keep their old values.
        if (result is not null)
        {
            Streak = result.Streak;
            LastCredits = result.Credits;
            // The balance comes from the server, so the local balance is replaced rather than
            // incremented.
            points.ApplyExternalCredit(result.Balance);
        }
        CheckedInToday = true;
        OnChange?.Invoke();
        return null;
    }

    private async Task LoadStatusAsync(SupabaseAuthService auth)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_checkin_status");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
        try
        {
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return;
            // The RPC returns a table, so only the first row is read. An empty list leaves the
            // current state unchanged.
            var status = (await response.Content.ReadFromJsonAsync<List<CheckinStatus>>())?.FirstOrDefault();
            if (status is not null)
            {
                CheckedInToday = status.CheckedInToday;
                Streak = status.Streak;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException) { }
    }

    private record CheckinStatus(
        [property: JsonPropertyName("checked_in_today")] bool CheckedInToday,
        [property: JsonPropertyName("streak")] int Streak);

    private record CheckinResult(
        [property: JsonPropertyName("streak")] int Streak,
        [property: JsonPropertyName("credits")] int Credits,
        [property: JsonPropertyName("balance")] int Balance);
}
