using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Services;

/// <summary>
/// Passe de Batalha. Dois tiers de recompensa (Grátis e Premium), liberados por nível.
///
/// O cálculo do progresso e dos resgates vive SÓ no backend (public.get_battle_pass_status /
/// public.claim_battle_pass_tier). O cliente exibe o que vier de lá e nunca consegue forjar.
/// </summary>
public class BattlePassService
{
    private readonly HttpClient _http;
    private readonly PointsService _points;

    public HashSet<int> ClaimedTiers { get; } = new();
    public HashSet<int> PremiumClaimedTiers { get; } = new();
    public bool HasPremium { get; private set; }
    public bool HasLoaded { get; private set; }

    public event Action? OnChange;

    public BattlePassService(HttpClient http, PointsService points)
    {
        _http = http;
        _points = points;
    }

    /// <summary>Busca um único snapshot: quais tiers já foram resgatados (free e premium) + se a
    /// conta tem Premium. O banco é a fonte de verdade — nunca assumimos nada daqui, só somos
    /// notificados do que o servidor responder.</summary>
    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        // Without a signed-in user and token nothing is requested, and HasLoaded stays false, so
        // callers can tell that no snapshot has arrived yet.
        if (auth.CurrentUser == null || auth.AccessToken == null) return;
        await LoadStatusAsync(auth);
        // This is set even when LoadStatusAsync returned early on an error status or a null body.
        // It means an attempt finished, not that the sets hold server data.
        HasLoaded = true;
        OnChange?.Invoke();
    }

    /// <summary>Resgata um tier do Grátis. Só credita a recompensa depois que o servidor
    /// confirmar; as regras do resgate são decididas lá, nunca aqui.</summary>
    public async Task<string?> ClaimAsync(SupabaseAuthService auth, int tier)
    {
        if (auth.AccessToken == null) return "Sessão expirada. Entre de novo.";

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_battle_pass_tier");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
        request.Content = JsonContent.Create(new { p_tier = tier });

        using var response = await _http.EnviarAsync(request);
        if (response is null) return "Não deu pra resgatar agora. Tenta de novo em instantes.";

        if (!response.IsSuccessStatusCode)
            return "Não deu pra resgatar agora. Tenta de novo em instantes.";

        // A JSON null body gives a null here, and then nothing is credited, although the tier is
        // still recorded as claimed below.
        int? credited = await response.Content.ReadFromJsonAsync<int?>();
        if (credited is int amount) _points.ApplyExternalCredit(amount);

        // This runs only after a success status, so a failed request leaves ClaimedTiers untouched
        // and the tier still shows as claimable.
        ClaimedTiers.Add(tier);
        OnChange?.Invoke();
        return null;
    }

    /// <summary>Resgata de uma vez só TODOS os tiers do Grátis que já estão liberados pelo nível
    /// da pessoa e ainda não foram resgatados. A RPC faz tudo em um único lote no banco — uma
    /// rodada de rede em vez de uma por tier. Retorna quanto pontos somados entraram na conta, ou
    /// o erro se falhou inteiro. Nunca credita nada que o servidor não tenha confirmado.</summary>
    public async Task<(int TotalCredited, string? Error)> ClaimAllAsync(
        SupabaseAuthService auth, IReadOnlyCollection<int> claimableTiers)
    {
        // The batch RPC takes no tier list. The server picks which tiers are claimable, and
        // claimableTiers only updates the local set.
        if (auth.AccessToken == null) return (0, "Sessão expirada. Entre de novo.");

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_all_battle_pass_tiers");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);

        using var response = await _http.EnviarAsync(request);
        if (response is null) return (0, "Não deu pra resgatar agora. Tenta de novo em instantes.");
        if (!response.IsSuccessStatusCode)
            return (0, "Não deu pra resgatar agora. Tenta de novo em instantes.");

        // A null body counts as zero. The tiers are still marked claimed below, but the balance is
        // not re-read.
        int? totalCredited = await response.Content.ReadFromJsonAsync<int?>();
        int total = totalCredited ?? 0;

        // Every tier the caller passed in is marked claimed, whatever the server actually included
        // in the batch.
        foreach (int tier in claimableTiers) ClaimedTiers.Add(tier);

        // When the total is zero or missing, the extra balance request is skipped.
        if (total > 0)
        {
            // Relê o saldo real do servidor em vez de aplicar só o delta retornado.
            using var pointsRequest = new HttpRequestMessage(HttpMethod.Get, $"/rest/v1/user_points?select=points&user_id=eq.{auth.CurrentUser!.Id}");
            pointsRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var pointsResponse = await _http.SendAsync(pointsRequest);
            if (pointsResponse.IsSuccessStatusCode)
            {
                // PostgREST returns a JSON array of rows. An empty array or a failed request
                // leaves the points service as it was, while the claim itself still reports
                // success.
                var balance = await pointsResponse.Content.ReadFromJsonAsync<List<PointsBalanceRow>>();
                if (balance?.FirstOrDefault() is { } row) _points.ApplyExternalCredit(row.Points);
            }
        }

        OnChange?.Invoke();
        return (total, null);
    }

    /// <summary>
    /// Maps the single "points" column of user_points by case-insensitive name.
    /// </summary>
    private record PointsBalanceRow(int Points);

    /// <summary>Resgata o tier PREMIUM. Mesmo desenho do Grátis: o servidor decide tudo de
    /// verdade.</summary>
    public async Task<string?> ClaimPremiumAsync(SupabaseAuthService auth, int tier)
    {
        if (auth.AccessToken == null) return "Sessão expirada. Entre de novo.";

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_premium_battle_pass_tier");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
        request.Content = JsonContent.Create(new { p_tier = tier });

        using var response = await _http.EnviarAsync(request);
        if (response is null) return "Não deu pra resgatar agora. Tenta de novo em instantes.";
        if (!response.IsSuccessStatusCode)
            return "Não deu pra resgatar agora. Tenta de novo em instantes.";

        int? credited = await response.Content.ReadFromJsonAsync<int?>();
        if (credited is int amount) _points.ApplyExternalCredit(amount);

        PremiumClaimedTiers.Add(tier);
        OnChange?.Invoke();
        return null;
    }

    /// <summary>Versão em lote do ClaimPremiumAsync — mesmo desenho do ClaimAllAsync.</summary>
    public async Task<(int TotalCredited, string? Error)> ClaimAllPremiumAsync(
        SupabaseAuthService auth, IReadOnlyCollection<int> claimableTiers)
    {
        // The premium version of the batch claim, with the same flow. It must stay in step with
        // ClaimAllAsync when either one changes.
        if (auth.AccessToken == null) return (0, "Sessão expirada. Entre de novo.");

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_all_premium_battle_pass_tiers");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);

        using var response = await _http.EnviarAsync(request);
        if (response is null) return (0, "Não deu pra resgatar agora. Tenta de novo em instantes.");
        if (!response.IsSuccessStatusCode)
            return (0, "Não deu pra resgatar agora. Tenta de novo em instantes.");

        int? totalCredited = await response.Content.ReadFromJsonAsync<int?>();
        int total = totalCredited ?? 0;

        foreach (int tier in claimableTiers) PremiumClaimedTiers.Add(tier);

        if (total > 0)
        {
            using var pointsRequest = new HttpRequestMessage(HttpMethod.Get, $"/rest/v1/user_points?select=points&user_id=eq.{auth.CurrentUser!.Id}");
            pointsRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var pointsResponse = await _http.SendAsync(pointsRequest);
            if (pointsResponse.IsSuccessStatusCode)
            {
                var balance = await pointsResponse.Content.ReadFromJsonAsync<List<PointsBalanceRow>>();
                if (balance?.FirstOrDefault() is { } row) _points.ApplyExternalCredit(row.Points);
            }
        }

        OnChange?.Invoke();
        return (total, null);
    }

    private async Task LoadStatusAsync(SupabaseAuthService auth)
    {
        // The status RPC takes no body. The user comes from the bearer token.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_battle_pass_status");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);

        try
        {
            using var response = await _http.SendAsync(request);
            // An error status or a null body keeps the sets and HasPremium as they were, rather
            // than clearing them.
            if (!response.IsSuccessStatusCode) return;

            var result = await response.Content.ReadFromJsonAsync<StatusResponse>();
            if (result == null) return;

            HasPremium = result.HasPremium;
            // The sets are replaced, not merged, so tiers marked locally but missing from the
            // server snapshot are dropped. A null list leaves the set empty.
            ClaimedTiers.Clear();
            foreach (int tier in result.ClaimedFree ?? new List<int>()) ClaimedTiers.Add(tier);
            PremiumClaimedTiers.Clear();
            foreach (int tier in result.ClaimedPremium ?? new List<int>()) PremiumClaimedTiers.Add(tier);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Sem status do servidor, o estado local fica como estava.
        }
    }

    /// <summary>
    /// Both lists are nullable because the RPC may send null instead of an empty array.
    /// </summary>
    private record StatusResponse(
        [property: JsonPropertyName("has_premium")] bool HasPremium,
        [property: JsonPropertyName("claimed_free")] List<int>? ClaimedFree,
        [property: JsonPropertyName("claimed_premium")] List<int>? ClaimedPremium);
}
