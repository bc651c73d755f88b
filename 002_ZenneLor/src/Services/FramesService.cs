/*
 * Keeps the signed-in user's profile frames in sync with the backend's RPC endpoints.
 * InitializeAsync first asks the server to grant the frames the user currently qualifies for
 * (leaderboard top spots, check-in streaks, supporter frames). It then loads the unlocked set and
 * the equipped key, and raises OnChange. The claims run before the loads so that frames granted in
 * the same pass already appear in UnlockedFrames. RefreshAsync repeats only the two loads. Static
 * tables map frame keys to labels and to CSS gradient colors.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZenneLor.Models;

namespace ZenneLor.Services;

public class FramesService
{
    /// <summary>
    /// Every request uses a relative URI, so this client needs a BaseAddress.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Mutated in place by LoadMyFramesAsync. A failed load leaves the previous contents untouched.
    /// </summary>
    public HashSet<string> UnlockedFrames { get; } = [];
    /// <summary>
    /// Null means no frame is equipped. It is set from the server on load, or locally after a
    /// successful EquipAsync.
    /// </summary>
    public string? EquippedFrame { get; private set; }

    /// Carregado de fato: ainda que o usuário não tenha moldura nenhuma, sabemos o estado real.
    public bool HasLoaded { get; private set; }

    /// <summary>
    /// Raised at the end of InitializeAsync and RefreshAsync, and after a successful equip; never
    /// per individual request.
    /// </summary>
    public event Action? OnChange;

    public FramesService(HttpClient http) => _http = http;

    /// Streaks desbloqueáveis, do 1º dia em diante.
    public static readonly int[] StreakThresholds = [1, 7, 14, 21, 30, 60, 90, 120, 150, 180, 210, 240, 270, 300];

    /// Molduras de quem apoia a plataforma: assinantes e compradores.
    public static readonly (string Key, string Label)[] ApoioCategories =
    [
        ("assinante_prata",   "Assinante Prata"),
        ("assinante_ouro",    "Assinante Ouro"),
        ("assinante_diamante","Assinante Diamante"),
        ("comprador",         "Apoiador"),
    ];

    /// Passe de Batalha.
    public static readonly (string Key, string Label)[] PasseCategories =
    [
        ("passe_bronze", "Passe Bronze"),
        ("passe_ouro",   "Passe Ouro"),
        ("passe_lenda",  "Passe Lenda"),
        ("coroa",        "Coroa Suprema"),
    ];

    /// Colunas devem ser mantidas em sincronia com public.frames_catalog.category_key.
    public static readonly (string Key, string Label)[] Categories =
    [
        ("horas",      "Rei das Horas"),
        ("passe",      "Campeão do Passe"),
        ("diario",     "Presença Lendária"),
        ("comunidade", "Pilar da Comunidade"),
        .. ApoioCategories,
        .. PasseCategories,
        .. StreakThresholds.Select(t => (Key: $"streak_{t}", Label: t == 1 ? "1 dia seguido" : $"{t} dias seguidos")),
    ];

    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        // Without a user and a token nothing is requested, and HasLoaded stays false.
        if (auth.CurrentUser == null || auth.AccessToken == null) return;

        await TryClaimTopSpotsAsync(auth);
        await TryClaimStreakFramesAsync(auth);
        await TryClaimApoioFramesAsync(auth);
        await LoadMyFramesAsync(auth);
        await LoadEquippedFrameAsync(auth);
        // Set even when some calls returned a non-success status, because each helper returns
        // quietly on failure or on HttpRequestException.
        HasLoaded = true;
        OnChange?.Invoke();
    }

    /// Só recarrega o que muda — não tenta dar moldura de novo.
    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        if (auth.CurrentUser == null || auth.AccessToken == null) return;
        // Claims are skipped here, so frames newly earned since InitializeAsync are only granted
        // on the next initialization.
        await LoadMyFramesAsync(auth);
        await LoadEquippedFrameAsync(auth);
        OnChange?.Invoke();
    }

    /// Equipa uma moldura. "" remove. Devolve o erro pro caller
    /// mostrar, ou null em caso de sucesso.
    public async Task<string?> EquipAsync(SupabaseAuthService auth, string frameKey)
    {
        // Only the token is checked here, not CurrentUser.
        if (auth.AccessToken == null) return "Sessão expirada. Entre de novo.";

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/equip_frame");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        request.Content = JsonContent.Create(new Dictionary<string, object?> { ["p_frame_key"] = frameKey });

        using var response = await _http.EnviarAsync(request);
        // A null response and a non-success status both give the same user-facing message.
        if (response is null) return "Não deu pra equipar agora. Tenta de novo em instantes.";

        if (!response.IsSuccessStatusCode)
        {
            return "Não deu pra equipar agora. Tenta de novo em instantes.";
        }

        // Only updated after the server accepts the change; UnlockedFrames is not touched or
        // reloaded.
        EquippedFrame = frameKey;
        OnChange?.Invoke();
        return null;
    }

    /// <summary>
    /// Reads the whole leaderboard and claims a category frame for each metric where the user holds
    /// the top value. Ties at the top mean every tied user attempts the claim.
    /// </summary>
    private async Task TryClaimTopSpotsAsync(SupabaseAuthService auth)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_leaderboard");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            using var response = await _http.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            var entries = await response.Content.ReadFromJsonAsync<List<LeaderboardEntry>>();
            if (entries == null || entries.Count == 0)
            {
                return;
            }

            // The null-forgiving operator relies on InitializeAsync having checked CurrentUser
            // before calling this.
            var me = entries.FirstOrDefault(e => e.UserId == auth.CurrentUser!.Id);
            if (me == null)
            {
                return;
            }

            // Each tuple pairs a frame key with the user's value and the board maximum. Integer
            // counts are cast to decimal so that all four share one comparison.
            var categories = new (string Key, decimal Mine, decimal Max)[]
            {
                ("horas", me.RankingHours, entries.Max(e => e.RankingHours)),
                ("passe", me.TotalHours, entries.Max(e => e.TotalHours)),
                ("diario", me.CheckinCount, entries.Max(e => (decimal)e.CheckinCount)),
                ("comunidade", me.ReferralCount, entries.Max(e => (decimal)e.ReferralCount)),
            };

            foreach (var (key, mine, max) in categories)
            {
                // A maximum of zero grants nothing, so an all-zero metric has no winner. For
                // example, with a maximum RankingHours of 40, a user with 40 claims "horas" and a
                // user with 39 is skipped.
                if (max <= 0 || mine < max)
                {
                    continue;
                }

                using var claimRequest = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_frame");
                claimRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
                claimRequest.Content = JsonContent.Create(new Dictionary<string, object?> { ["p_frame_key"] = key });
                // The claim response is disposed without its status being checked.
                using var _ = await _http.SendAsync(claimRequest);
            }
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>
    /// A single RPC with no body. Its outcome is ignored, and network errors are swallowed.
    /// </summary>
    private async Task TryClaimApoioFramesAsync(SupabaseAuthService auth)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_apoio_frames");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var _ = await _http.SendAsync(request);
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>
    /// Fetches the current check-in streak and claims every streak frame whose threshold it has
    /// reached.
    /// </summary>
    private async Task TryClaimStreakFramesAsync(SupabaseAuthService auth)
    {
        try
        {
            using var streakRequest = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_checkin_streak");
            streakRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            using var streakResponse = await _http.SendAsync(streakRequest);

            if (!streakResponse.IsSuccessStatusCode)
            {
                return;
            }

            // A JSON null body counts as a streak of 0, which claims nothing.
            var streak = await streakResponse.Content.ReadFromJsonAsync<int?>() ?? 0;
            if (streak <= 0)
            {
                return;
            }

            foreach (var threshold in StreakThresholds)
            {
                // Breaking here depends on StreakThresholds being sorted in ascending order. For
                // example, a streak of 15 claims streak_1, streak_7 and streak_14, then stops at
                // 21.
                if (threshold > streak)
                {
                    break;
                }

                using var claimRequest = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_frame");
                claimRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
                claimRequest.Content = JsonContent.Create(new Dictionary<string, object?> { ["p_frame_key"] = $"streak_{threshold}" });
                using var _ = await _http.SendAsync(claimRequest);
            }
        }
        catch (HttpRequestException)
        {
        }
    }

    /// Estado real da moldura equipada — nunca palpite.
    /// Se a RPC voltar sem nada, fica null.
    private async Task LoadEquippedFrameAsync(SupabaseAuthService auth)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_equipped_frame");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            using var response = await _http.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                // On failure the previous EquippedFrame is kept rather than cleared.
                return;
            }

            // The body is a JSON string or null. Both null and "" map to no frame, matching the ""
            // that EquipAsync uses to remove a frame.
            var key = JsonSerializer.Deserialize<string?>(await response.Content.ReadAsStringAsync());
            EquippedFrame = string.IsNullOrEmpty(key) ? null : key;
        }
        catch (HttpRequestException)
        {
        }
    }

    private async Task LoadMyFramesAsync(SupabaseAuthService auth)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_my_frames");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            using var response = await _http.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            var items = await response.Content.ReadFromJsonAsync<List<UnlockedFrame>>();
            // Cleared only after a successful response, so the set is rebuilt from the server
            // list. Duplicate keys collapse in the set.
            UnlockedFrames.Clear();
            if (items != null)
            {
                foreach (var item in items)
                {
                    UnlockedFrames.Add(item.FrameKey);
                }
            }
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>
    /// Start and end gradient colors for every key listed in Categories.
    /// </summary>
    private static readonly Dictionary<string, (string A, string B)> FrameColors = new()
    {
        ["horas"] = ("#f5a623", "#ff6a00"),
        ["passe"] = ("#a970ff", "#ff5edb"),
        ["diario"] = ("#53fc18", "#17d9c4"),
        ["comunidade"] = ("#3ba7ff", "#6c5cff"),
        ["assinante_prata"] = ("#c0c8d4", "#8b95a5"),
        ["assinante_ouro"] = ("#f5a623", "#ffd24a"),
        ["assinante_diamante"] = ("#6cf0ff", "#b0f7ff"),
        ["comprador"] = ("#ff2be5", "#a970ff"),
        ["passe_bronze"] = ("#cd7f32", "#f0a868"),
        ["passe_ouro"] = ("#f5a623", "#ffe27a"),
        ["passe_lenda"] = ("#a970ff", "#ff4d6d"),
        ["coroa"] = ("#ffd24a", "#ff2be5"),
        ["streak_1"] = ("#8b95a5", "#c3ccd9"),
        ["streak_7"] = ("#53fc18", "#17d9c4"),
        ["streak_14"] = ("#17d9c4", "#3ba7ff"),
        ["streak_21"] = ("#3ba7ff", "#6c5cff"),
        ["streak_30"] = ("#6c5cff", "#a970ff"),
        ["streak_60"] = ("#a970ff", "#ff5edb"),
        ["streak_90"] = ("#ff5edb", "#ff4d6d"),
        ["streak_120"] = ("#ff4d6d", "#ff8a3d"),
        ["streak_150"] = ("#ff8a3d", "#f5a623"),
        ["streak_180"] = ("#f5a623", "#ffd24a"),
        ["streak_210"] = ("#ffd24a", "#fff3b0"),
        ["streak_240"] = ("#6cf0ff", "#b0f7ff"),
        ["streak_270"] = ("#a970ff", "#d9b6ff"),
        ["streak_300"] = ("#ffd24a", "#a970ff"),
    };

    /// <summary>
    /// Null, "", or any key missing from FrameColors falls back to the default orange pair.
    /// </summary>
    public static (string A, string B) RingColors(string? frameKey) =>
        frameKey is not null && FrameColors.TryGetValue(frameKey, out var colors)
            ? colors
            : ("#ffa726", "#ffe27a");

    /// <summary>
    /// Builds inline CSS custom properties. For example, "horas" gives "--frame-a: #f5a623;
    /// --frame-b: #ff6a00;".
    /// </summary>
    public static string RingStyle(string? frameKey)
    {
        var (a, b) = RingColors(frameKey);
        return $"--frame-a: {a}; --frame-b: {b};";
    }
}
