/*
 * Builds and maintains the ordered channel list for one platform, either Twitch or Kick.
 * InitializeAsync fetches channel rows and plan names from the backend, tags each channel with its
 * plan and draws a plan-weighted random order. It starts, at most once, a background loop that
 * re-reads live status. The public methods then reorder the shared Channels list, flip per-channel
 * mute, or replace the front of the list with the server's audience pick. Every change ends by
 * raising OnChange, and a captured _geracao value lets a late async result be dropped instead of
 * overwriting newer state.
 */
using System.Net.Http.Json;
using ZenneLor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZenneLor.Services;

// Source of the rotation queue. Channels and plans come from the backend; the number
// of live windows is a browser preference persisted in localStorage.
public partial class ChannelStore(HttpClient http, IJSRuntime js)
{
    // Browser behavior, not business data.
    private const string LivesKey = "multistream:lives";
    /// <summary>
    /// Read only when LivesKey holds no parseable number; its value is converted once into Lives.
    /// </summary>
    private const string PerformanceKeyAntiga = "multistream:performance";

    // The cap only protects the browser.
    public const int MaxLives = 20;

    /// <summary>
    /// Plataforma is compared against these values, and EhTwitch is true only for the exact string
    /// "twitch".
    /// </summary>
    public const string Twitch = "twitch";
    public const string Kick = "kick";

    /// <summary>
    /// Builds a new list on each read, so callers get a snapshot that later reorders of Channels do
    /// not affect.
    /// </summary>
    public IReadOnlyList<Channel> LiveChannels => [.. Channels.Where(NoFeed)];
    public int LiveCount => Channels.Count(NoFeed);

    /// <summary>
    /// A channel counts as live only when both flags are true; a live channel that is not boosted
    /// is left out of LiveChannels, LiveCount and ReorderLiveAsync.
    /// </summary>
    private static bool NoFeed(Channel c) => c.IsLive && c.IsBoosted;

    /// <summary>
    /// This is the queue itself; position 0 is the main window, and every reorder method mutates
    /// this list in place or swaps it for a new one.
    /// </summary>
    public List<Channel> Channels { get; private set; } = [];
    /// <summary>
    /// Defaults to 4 until InitializeAsync reads a stored value or SetLivesAsync changes it.
    /// </summary>
    public int Lives { get; private set; } = 4;

    /// The platform this store reads: "twitch" or "kick". Table and RPC names depend on it.
    public string Plataforma { get; private set; } = "twitch";
    public bool EhTwitch => Plataforma == Twitch;

    // Both set by the audience request (PedirPlateiaAsync), resolved by the server.
    public IReadOnlyList<string> Designados { get; private set; } = [];
    public IReadOnlyDictionary<string, int> Plateia { get; private set; } = new Dictionary<string, int>();

    public event Action? OnChange;
    public bool HasLoaded { get; private set; }
    public string? LoadError { get; private set; }
    public bool HasCheckedLiveStatus { get; private set; }

    // The Twitch table and RPCs differ from the Kick ones only by name.
    private string Tabela => EhTwitch ? "canais_twitch" : "channels";
    /// <summary>
    /// PostgREST alias syntax: the Twitch table's login column is returned under the name slug, so
    /// both platforms deserialize into ChannelRow.Slug.
    /// </summary>
    private string ColunaSlug => EhTwitch ? "slug:login" : "slug";
    private string FiltroSlug => EhTwitch ? "login" : "slug";
    private string FuncaoPlanos => EhTwitch ? "planos_twitch" : "channel_plans";
    private string FuncaoPlateia => EhTwitch ? "pedir_plateia_twitch" : "pedir_plateia";

    /// <summary>
    /// Captured before awaits and compared after them; a mismatch means the awaited result is
    /// discarded instead of applied.
    /// </summary>
    private int _geracao;
    /// <summary>
    /// Guards against starting a second polling loop when InitializeAsync runs again.
    /// </summary>
    private bool _pollingLigado;
    // Antes do site sair para outra aba, guarda o som de cada canal para voltar
    // exatamente como a pessoa tinha deixado. null = o site está à vista.
    private Dictionary<string, bool>? _somAntesDeEsconder;
    /// <summary>
    /// Counts loop turns taken while hidden and is not reset when the tab returns, so the first
    /// hidden read can come after one, two or three turns.
    /// </summary>
    private int _voltasEscondido;

    public async Task InitializeAsync()
    {
        var geracao = _geracao;
        var fixedChannels = await FetchFixedChannelsAsync();
        ApplyPlans(fixedChannels, await FetchPlansAsync());
        // If the generation moved during the two fetches, nothing is applied: Channels, Lives and
        // HasLoaded keep their previous values.
        if (geracao != _geracao) return;

        // A missing key gives a null or non-numeric string, TryParse fails, and the older key is
        // tried instead; a stored 0 becomes 1 and a stored 50 becomes 20.
        if (int.TryParse(await js.InvokeAsync<string>("appStorage.get", LivesKey), out var salvas))
        {
            Lives = Math.Clamp(salvas, 1, MaxLives);
        }
        // Chave antiga: desempenho em porcentagem, em passos de 25.
        else if (int.TryParse(await js.InvokeAsync<string>("appStorage.get", PerformanceKeyAntiga), out var performance)
                 && performance >= 25 && performance <= 100)
        {
            // Integer division maps 25→1, 50→2, 75→3 and 100→4 windows; an off-step value such as
            // 60 gives 1 + 35/25 = 2.
            Lives = 1 + (performance - 25) / 25;
        }
        await AplicarModoLeveAsync();

        // Plans must already be applied, because the draw weights by Plan; for example, a draw of
        // 0.25 on an ouro channel (weight 2) gives key 0.25^(1/2) = 0.5, but a ferro channel with
        // a draw of 0.95 keeps 0.95 and still ranks ahead.
        var queue = BuildQueue(fixedChannels);
        foreach (var canal in queue)
        {
            // Todo canal começa sem som.
            canal.IsMuted = true;
        }
        // The list is replaced in one assignment, so listeners never see the unshuffled order.
        Channels = queue;

        HasLoaded = true;
        // Only raises OnChange; no storage write happens here.
        await PersistAsync();

        if (!_pollingLigado)
        {
            _pollingLigado = true;
            // Fire-and-forget: the loop never returns, so it is not awaited.
            _ = RunLiveStatusPollingAsync();
        }
    }

    // Mute is per channel and independent of what's live: you can watch one
    // line and keep another muted in the background.
    public async Task ToggleMuteAsync(string id)
    {
        var channel = Channels.FirstOrDefault(c => c.Id == id);
        if (channel is null) return;

        channel.IsMuted = !channel.IsMuted;
        await PersistAsync();
    }

    // Escondido, o som sai de tudo: quem volta para a aba não quer o material
    // rodando em segundo plano. É o próprio site que faz, não a pessoa.
    public bool EmSegundoPlano => _somAntesDeEsconder is not null;

    public void SilenciarParaSegundoPlano()
    {
        // A second call while already hidden returns early; overwriting the snapshot would save
        // the all-muted state and lose the user's sound settings.
        if (_somAntesDeEsconder is not null) return;
        // Keyed by Id; if two channels share an Id, ToDictionary throws.
        _somAntesDeEsconder = Channels.ToDictionary(c => c.Id, c => c.IsMuted);
        foreach (var canal in Channels) canal.IsMuted = true;
        OnChange?.Invoke();
    }

    // Ao voltar para a aba, devolve o som de cada canal e atualiza quem está no ar.
    public void RestaurarSomAoReabrir()
    {
        if (_somAntesDeEsconder is null) return;
        foreach (var canal in Channels)
            canal.IsMuted = _somAntesDeEsconder.GetValueOrDefault(canal.Id, true);
        _somAntesDeEsconder = null;
        OnChange?.Invoke();
        // Reads live status right away instead of waiting up to a full poll interval; the result
        // is not awaited.
        _ = RefreshLiveStatusAsync();
    }

    // Troca o canal com o próximo canal ao vivo na direção dada.
    public async Task ReorderLiveAsync(string id, int direction)
    {
        var index = Channels.FindIndex(c => c.Id == id);
        if (index < 0) return;

        var target = -1;
        // Walks from the channel in steps of direction and stops at the first live channel, so
        // non-live channels in between stay put. Example: with [A live, B off, C live], moving A
        // by +1 swaps it with C, giving [C, B, A].
        var probe = index + direction;
        while (probe >= 0 && probe < Channels.Count)
        {
            if (NoFeed(Channels[probe])) { target = probe; break; }
            probe += direction;
        }
        // No live channel in that direction, such as the first live channel moving up, leaves the
        // order unchanged.
        if (target < 0) return;

        (Channels[index], Channels[target]) = (Channels[target], Channels[index]);
        await PersistAsync();
    }

    public async Task PromoteToHeroAsync(string id) => await MoveToFrontAsync(id, targetIndex: 0);

    // The channel goes right after the main one.
    public async Task AddToRotationAsync(string id) => await MoveToFrontAsync(id, targetIndex: 1);

    // Puts the channel right after another one, or at the end when that one is gone.
    public async Task MoveAfterAsync(string id, string afterId)
    {
        if (id == afterId) return;
        var index = Channels.FindIndex(c => c.Id == id);
        if (index < 0) return;

        var channel = Channels[index];
        Channels.RemoveAt(index);
        // Looked up after the removal because removing the moved channel shifts later indices.
        // Example: moving A after C in [A,B,C,D] leaves [B,C,D], C is at 1, and A goes in at 2,
        // giving [B,C,A,D].
        var afterIndex = Channels.FindIndex(c => c.Id == afterId);
        Channels.Insert(afterIndex < 0 ? Channels.Count : afterIndex + 1, channel);

        await PersistAsync();
    }

    // Only moves a channel forward, never back.
    private async Task MoveToFrontAsync(string id, int targetIndex)
    {
        var index = Channels.FindIndex(c => c.Id == id);
        // A channel already at or before the target stays where it is; AddToRotationAsync on the
        // main channel therefore does nothing.
        if (index < 0 || index <= targetIndex) return;

        var channel = Channels[index];
        Channels.RemoveAt(index);
        Channels.Insert(Math.Min(targetIndex, Channels.Count), channel);
        await PersistAsync();
    }

    // How many windows go at once. Clamped, and persisted like every other browser preference.
    public async Task SetLivesAsync(int lives)
    {
        // Example: 25 becomes 20 and 0 becomes 1.
        lives = Math.Clamp(lives, 1, MaxLives);
        // An unchanged value skips the storage write, the light-mode call and the event.
        if (lives == Lives) return;

        Lives = lives;
        await js.InvokeVoidAsync("appStorage.set", LivesKey, lives.ToString());
        await AplicarModoLeveAsync();
        OnChange?.Invoke();
    }

    // Modo leve com até duas janelas. Melhor esforço: a função pode não existir.
    private async Task AplicarModoLeveAsync()
    {
        // Passes true for one or two windows; a missing or throwing JS function is ignored, and
        // other exception types still propagate.
        try { await js.InvokeVoidAsync("appModoLeve", Lives <= 2); }
        catch (JSException) { /* melhor esforço */ }
    }

    private async Task PersistAsync()
    {
        OnChange?.Invoke();
        await Task.CompletedTask;
    }

    // Higher plan, higher rank; unknown plans count as ferro.
    public static int PlanRank(string plan) => plan switch
    {
        "diamante" => 3,
        "ouro" => 2,
        "prata" => 1,
        _ => 0
    };

    // Weight of each plan in the queue draw.
    private static double PlanWeight(string plan) => plan switch
    {
        "diamante" => 3.0,
        "ouro" => 2.0,
        "prata" => 1.5,
        _ => 1.0
    };

    // Weighted shuffle without replacement (Efraimidis–Spirakis): each channel draws
    // `u^(1/w)` and the queue is sorted by that key, descending — the largest keys win.
    // Diamante entries go to the front, in random order among themselves.
    private static List<Channel> BuildQueue(IEnumerable<Channel> channels) =>
        [.. channels
            .Select(c => (Canal: c, Chave: Math.Pow(Random.Shared.NextDouble(), 1.0 / PlanWeight(c.Plan))))
            .OrderByDescending(d => d.Canal.Plan == "diamante")
            .ThenByDescending(d => d.Chave)
            .Select(d => d.Canal)];


    // Draws a new order from the same channels.
    public async Task ReshuffleAsync()
    {
        // Reuses the same Channel objects, so plans and mute flags carry over and only the order
        // is redrawn.
        Channels = BuildQueue(Channels);
        await PersistAsync();
    }

    // À vista, lê quem está no ar a cada 60 s; escondido, só uma volta a cada
    // VoltasEscondido; depois de uma falha, tenta de novo mais cedo.
    private static readonly TimeSpan LivePollInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(10);
    private async Task RunLiveStatusPollingAsync()
    {
        while (true)
        {
            // Read once per turn, so a tab change during the await only affects the next turn.
            var escondido = EmSegundoPlano;
            if (escondido) _voltasEscondido++;
            var falhou = false;
            // With VoltasEscondido at 3, a hidden tab reads on counter values 3, 6, 9 and so on,
            // which is about once every 180 s at the 60 s interval.
            if (escondido && _voltasEscondido % VoltasEscondido != 0)
            {
                // Escondido, 1 volta em 3: espera a aba voltar.
            }
            else
            {
                // Any exception is passed to ErrosService and counted as a failure, so the loop
                // keeps running.
                try { falhou = !await RefreshLiveStatusAsync(); }
                    catch (Exception ex) { ErrosService.SeForDefeito("ChannelStore", ex); falhou = true; }
            }
            // A skipped hidden turn leaves falhou false and waits the full 60 s; only a failed
            // read retries after 10 s.
            await Task.Delay(falhou ? RetryInterval : LivePollInterval);
        }
    }

    private async Task<bool> RefreshLiveStatusAsync()
    {
        var ok = await RefreshChannelRowsAsync();
        // The flag is set only after a successful read; OnChange fires either way.
        if (ok) HasCheckedLiveStatus = true;
        OnChange?.Invoke();
        return ok;
    }

    // Fora de primeiro plano, lê uma volta a cada três.
    private const int VoltasEscondido = 3;

    private bool _semCategoria;

    private const int VoltasListaCompleta = 10;
    private int _voltasCanais;

    private DateTimeOffset _planosEm = DateTimeOffset.MinValue;

    private Dictionary<string, string> _planos = new();

    /// <summary>
    /// Missing JSON properties take the parameter defaults. The initial select asks only for slug,
    /// boosted_until and avatar_url, so those rows get AoVivo false and 0 viewers.
    /// </summary>
    private record ChannelRow(
        [property: System.Text.Json.Serialization.JsonPropertyName("slug")] string Slug,
        [property: System.Text.Json.Serialization.JsonPropertyName("boosted_until")] DateTimeOffset? BoostedUntil,
        [property: System.Text.Json.Serialization.JsonPropertyName("avatar_url")] string? AvatarUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("ao_vivo")] bool AoVivo = false,
        [property: System.Text.Json.Serialization.JsonPropertyName("espectadores")] int Espectadores = 0,
        [property: System.Text.Json.Serialization.JsonPropertyName("ao_vivo_desde")] DateTimeOffset? AoVivoDesde = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("categoria")] string? Categoria = null);

    private async Task<List<Channel>> FetchFixedChannelsAsync()
    {
        try
        {
            // GetFromJsonAsync throws HttpRequestException on a non-success status, so that case
            // reaches the catch below.
            var rows = await http.GetFromJsonAsync<List<ChannelRow>>(
                $"/rest/v1/{Tabela}?select={ColunaSlug},boosted_until,avatar_url&order=created_at.asc");
            LoadError = null;
            // Rows with blank slugs are dropped and the rest are trimmed; a null body gives an
            // empty list without setting LoadError.
            return rows?
                .Where(r => !string.IsNullOrWhiteSpace(r.Slug))
                .Select(r => new Channel { Slug = r.Slug.Trim(), Plataforma = Plataforma, BoostedUntil = r.BoostedUntil, AvatarUrl = r.AvatarUrl })
                .ToList() ?? [];
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            // Only network, parse and cancellation or timeout errors are turned into this message;
            // any other exception reaches InitializeAsync.
            LoadError = "Não consegui carregar a lista de canais. Verifique sua internet e tente de novo.";
            return [];
        }
    }

    private async Task BuscarFotosAsync(List<Channel> canais)
    {
        // Each slug is escaped and the list is joined into a PostgREST in.(…) filter, so a single
        // request covers all channels.
        var slugs = string.Join(",", canais.Select(c => Uri.EscapeDataString(c.Slug)));
        foreach (var row in await http.GetFromJsonAsync<List<ChannelRow>>(
            $"/rest/v1/{Tabela}?select={ColunaSlug},avatar_url&{FiltroSlug}=in.({slugs})") ?? [])
        {
            // Rows are matched by trimmed, lower-cased slug; channels with no returned row keep
            // their current avatar. This method has no catch, so failures reach the caller.
            var canal = canais.FirstOrDefault(c => c.Id == row.Slug.Trim().ToLowerInvariant());
            if (canal is not null) canal.AvatarUrl = row.AvatarUrl;
        }
    }

    // Os planos vêm de uma função RPC, não da tabela. Falha em silêncio: sem planos,
    // tudo é ferro, a mesma fila aleatória de todo mundo.
    private async Task<Dictionary<string, string>> FetchPlansAsync()
    {
        try
        {
            // The RPC takes no arguments, so the body is an empty JSON object.
            using var response = await http.PostAsJsonAsync($"/rest/v1/rpc/{FuncaoPlanos}", new { });
            if (!response.IsSuccessStatusCode) return new Dictionary<string, string>();
            var rows = await response.Content.ReadFromJsonAsync<List<ChannelPlanRow>>();
            // Duplicate slugs keep the first row's plan and a null plan becomes "ferro". Example:
            // ("Foo","ouro") and ("foo ","prata") give {"foo":"ouro"}.
            return rows?
                .Where(r => !string.IsNullOrWhiteSpace(r.Slug))
                .GroupBy(r => r.Slug.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First().Plan ?? "ferro") ?? new Dictionary<string, string>();
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            // Tudo cai para ferro e a fila vira aleatória para todo mundo.
            return new Dictionary<string, string>();
        }
    }

    private record ChannelPlanRow(
        [property: System.Text.Json.Serialization.JsonPropertyName("slug")] string Slug,
        [property: System.Text.Json.Serialization.JsonPropertyName("plan")] string? Plan);

    /// <summary>
    /// Plans are keyed by trimmed, lower-cased slug and looked up by Id, so a channel gets its plan
    /// only when its Id has that form.
    /// </summary>
    private static void ApplyPlans(IEnumerable<Channel> channels, Dictionary<string, string> plans)
    {
        // Canal sem plano no banco fica em ferro.
        foreach (var c in channels)
            c.Plan = plans.TryGetValue(c.Id, out var p) ? p : "ferro";
    }

    private static readonly TimeSpan PlanosInterval = TimeSpan.FromMinutes(30);

    /// Pede ao servidor quais canais esta plateia deve ver e os põe na frente da fila.
    /// Watch room: servidor decide a ordem a partir dos planos do banco.
    public async Task PedirPlateiaAsync(SupabaseAuthService auth, int quantos)
    {
        // Without a signed-in token the request is skipped, and Plateia and Designados keep their
        // previous values.
        if (auth.AccessToken is null) return;
        var geracao = _geracao;
        // Sends the first quantos live channels in the current queue order as candidates; a zero
        // or negative quantos sends none.
        var canais = LiveChannels.Take(quantos).Select(c => c.Id).ToArray();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"/rest/v1/rpc/{FuncaoPlateia}")
            {
                Content = JsonContent.Create(new { quantos, canais })
            };
            // The token is set on this request only, not on the shared HttpClient.
            request.Headers.Authorization = new("Bearer", auth.AccessToken);
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return;
            var lido = await response.Content.ReadFromJsonAsync<PlateiaResposta>();
            // A late answer is dropped if the generation changed while waiting, so it cannot undo
            // a newer load.
            if (lido is null || geracao != _geracao) return;
            Plateia = lido.Plateia ?? new();
            // Names are normalized the way plan keys are, and names unknown to this queue are
            // dropped before reordering.
            Designados = (lido.Tocar ?? [])
                .Select(s => s.Trim().ToLowerInvariant())
                .Where(id => Channels.Any(c => c.Id == id)).ToList();
            var tocados = Designados.Select(id => Channels.First(c => c.Id == id)).ToList();
            // Designated channels go first in server order and the rest keep their relative order.
            // Example: [A,B,C,D] with tocar ["c","a"] becomes [C,A,B,D].
            Channels = [.. tocados, .. Channels.Where(c => !Designados.Contains(c.Id))];
            OnChange?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException) { }
    }

    /// <summary>
    /// Absent fields deserialize as null even though the types are non-nullable, which is why the
    /// reader falls back with ?? above.
    /// </summary>
    private record PlateiaResposta(
        [property: System.Text.Json.Serialization.JsonPropertyName("tocar")] List<string> Tocar,
        [property: System.Text.Json.Serialization.JsonPropertyName("plateia")] Dictionary<string, int> Plateia
    );
}
