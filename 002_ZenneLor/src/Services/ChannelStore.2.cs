using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenneLor.Models;
using Microsoft.JSInterop;

namespace ZenneLor.Services;

/// <summary>
/// Backend da vitrine do Multistream: a lista dos canais (com seus planos e avatares),
/// o estado ao vivo de cada um e a rotação randômica ponderada pelo plano. Persiste o
/// número de lives; o mudo fica só em memória.
/// </summary>
public class ChannelStore
{
    private const string LivesKey = "multistream:lives";
    private const string PerformanceKeyAntiga = "multistream:performance";
    private const int VoltasEscondido = 3;
    private const int VoltasListaCompleta = 10;
    private readonly HttpClient _http;
    private readonly IJSRuntime _js;
    private bool _pollingLigado;
    private Dictionary<string, bool>? _somAntesDeEsconder;
    private int _voltasEscondido;
    private int _voltasCanais;

    public const int MaxLives = 20;

    public List<Channel> Channels { get; private set; } = new();

    // um canal entra no feed quando está ao vivo e com boost ativo
    public IReadOnlyList<Channel> LiveChannels => Channels.Where(NoFeed).ToList();

    public int LiveCount => Channels.Count(NoFeed);

    private static bool NoFeed(Channel c) => c.IsLive && c.IsBoosted;

    public string? LoadError { get; private set; }
    public bool HasLoaded { get; private set; }
    public bool HasCheckedLiveStatus { get; private set; }

    // Quantas tiles o iframe renderiza de uma vez (default 4, máx 20). Persiste no
    // appStorage — é o que o utilizador escolheu no slider do Multistream.
    public int Lives { get; private set; } = 4;
    public IReadOnlyList<string> Designados { get; private set; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, int> Plateia { get; private set; } = new Dictionary<string, int>();

    // planos lidos da RPC pública e a hora da última leitura — o poll de status usa
    // este cache e só bate na rede quando ele envelhece.
    private DateTimeOffset _planosEm = DateTimeOffset.MinValue;
    private Dictionary<string, string> _planos = new();

    // quanto tempo espera entre atualizações de status
    private static readonly TimeSpan LivePollInterval = TimeSpan.FromSeconds(60);

    // validade do cache de planos
    private static readonly TimeSpan PlanosInterval = TimeSpan.FromMinutes(30);

    public event Action? OnChange;

    public ChannelStore(HttpClient http, IJSRuntime js)
    {
        _http = http;
        _js = js;
    }

    public async Task InitializeAsync()
    {
        var canaisFixos = await FetchFixedChannelsAsync();
        // Plans must be applied before BuildQueue, because the order depends on Plan.
        ApplyPlans(canaisFixos, await FetchPlansAsync());
        // "lives" guarda o número de tiles no iframe (1..MaxLives). Valores antigos/incorretos
        // caem no default.
        if (int.TryParse(await _js.InvokeAsync<string>("appStorage.get", LivesKey), out var storedLives))
            Lives = Math.Clamp(storedLives, 1, MaxLives);
        else if (int.TryParse(await _js.InvokeAsync<string>("appStorage.get", PerformanceKeyAntiga), out var stored) && stored >= 25 && stored <= 100)
            Lives = 1 + (stored - 25) / 25;   // migração de spec antiga
        await AplicarModoLeveAsync();

        Channels = BuildQueue(canaisFixos);
        // Every channel starts muted after loading.
        foreach (var channel in Channels) channel.IsMuted = true;
        HasLoaded = true;
        await PersistAsync();
        // The flag ensures that calling InitializeAsync again does not start a second polling
        // loop.
        if (!_pollingLigado) { _pollingLigado = true; _ = RunLiveStatusPollingAsync(); }
    }

    // Em segundo plano todos os canais ficam mudos; ao reabrir, cada canal volta ao
    // som que tinha antes de esconder.
    public bool EmSegundoPlano => _somAntesDeEsconder != null;

    public void SilenciarParaSegundoPlano()
    {
        // A second call while already hidden must not overwrite the saved state with the all-muted
        // one.
        if (_somAntesDeEsconder != null) return;
        _somAntesDeEsconder = Channels.ToDictionary(c => c.Id, c => c.IsMuted);
        foreach (var channel in Channels) channel.IsMuted = true;
        OnChange?.Invoke();
    }

    public void RestaurarSomAoReabrir()
    {
        if (_somAntesDeEsconder == null) return;
        foreach (var channel in Channels)
            channel.IsMuted = _somAntesDeEsconder.GetValueOrDefault(channel.Id, true);
        _somAntesDeEsconder = null;
        OnChange?.Invoke();
        // Started without being awaited, so the visible state returns right away and the refresh
        // calls OnChange when it finishes.
        _ = RefreshLiveStatusAsync();   // volta com os planos e o ao-vivo frescos
    }

    public async Task ToggleMuteAsync(string id)
    {
        var channel = Channels.FirstOrDefault(c => c.Id == id);
        if (channel == null) return;
        channel.IsMuted = !channel.IsMuted;
        await PersistAsync();
    }

    // Reordenação manual dentro das lives ao vivo — direction: -1 sobe, 1 desce. A troca
    // é feita com o próximo canal do feed na direção pedida.
    public async Task ReorderLiveAsync(string id, int direction)
    {
        int index = Channels.FindIndex(c => c.Id == id);
        if (index < 0) return;

        int target = -1;
        // The scan walks past channels that are not in the feed, so the swap is always between two
        // feed channels. Any non-feed channels between them keep their positions.
        for (int k = index + direction; k >= 0 && k < Channels.Count; k += direction)
            if (NoFeed(Channels[k])) { target = k; break; }
        if (target < 0) return;   // não há ao vivo nessa direção — fica onde está

        (Channels[index], Channels[target]) = (Channels[target], Channels[index]);
        await PersistAsync();
    }

    //   • PromoteToHeroAsync — leva o canal para a primeira posição da fila.
    //   • AddToRotationAsync — leva o canal para a segunda posição da fila.
    public async Task PromoteToHeroAsync(string id) => await MoveToFrontAsync(id, 0);
    public async Task AddToRotationAsync(string id) => await MoveToFrontAsync(id, 1);
    public async Task MoveAfterAsync(string id, string afterId)
    {
        if (id == afterId) return;
        int from = Channels.FindIndex(c => c.Id == id);
        if (from < 0) return;
        var moving = Channels[from];
        Channels.RemoveAt(from);
        int to = Channels.FindIndex(c => c.Id == afterId);
        // If afterId is not found, the channel goes to the end. The lookup runs after the removal,
        // so its index already reflects the shorter list.
        Channels.Insert(to < 0 ? Channels.Count : to + 1, moving);
        await PersistAsync();
    }

    public async Task SetLivesAsync(int lives)
    {
        lives = Math.Clamp(lives, 1, MaxLives);
        // Writes only when the clamped value actually changes.
        if (lives == Lives) return;
        Lives = lives;
        await _js.InvokeVoidAsync("appStorage.set", LivesKey, lives.ToString());
        await AplicarModoLeveAsync();
        OnChange?.Invoke();
    }

    // ≤2 tiles: modo leve.
    private async Task AplicarModoLeveAsync()
    {
        // A JSException is ignored, so a missing page function does not block loading or the
        // slider.
        try { await _js.InvokeVoidAsync("appModoLeve", Lives <= 2); }
        catch (JSException) { }
    }

    private async Task MoveToFrontAsync(string id, int targetIndex)
    {
        int from = Channels.FindIndex(c => c.Id == id);
        // A channel already at or before the target position is left alone. This way PromoteToHero
        // never moves the first channel, and AddToRotation never demotes the current first
        // channel.
        if (from < 0 || from <= targetIndex) return;
        var moving = Channels[from];
        Channels.RemoveAt(from);
        // The Math.Min guards a list that has only one element left after the removal.
        Channels.Insert(Math.Min(targetIndex, Channels.Count), moving);
        await PersistAsync();
    }

    // Revalida os canais a cada minuto enquanto a vitrine está aberta.
    private async Task RunLiveStatusPollingAsync()
    {
        while (true)
        {
            try
            {
                // em segundo plano, só a cada três voltas
                if (!EmSegundoPlano || ++_voltasEscondido % VoltasEscondido == 0)
                    await RefreshLiveStatusAsync();
            }
            catch (Exception e) { ErrosService.SeForDefeito("ChannelStore", e); }   // network errors — keep the last known state
            // The delay comes after the refresh, so the first refresh runs immediately when
            // polling starts.
            await Task.Delay(LivePollInterval);
        }
    }

    private async Task RefreshLiveStatusAsync()
    {
        await RefreshChannelRowsAsync();
        HasCheckedLiveStatus = true;
        OnChange?.Invoke();
    }

    // A cada VoltasListaCompleta voltas lê a lista inteira (e remove os canais que sumiram);
    // nas demais, só os canais ao vivo ou com boost ainda válido.
    private async Task RefreshChannelRowsAsync()
    {
        try
        {
            // The counter starts at zero, so the first refresh after startup always reads the full
            // list. After that, every tenth refresh is full and the other nine use the filtered
            // query.
            bool completa = _voltasCanais++ % VoltasListaCompleta == 0;
            var url = "/rest/v1/channels?select=slug,boosted_until,ao_vivo,espectadores,ao_vivo_desde";
            if (!completa)
            {
                var agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                url += "&or=(ao_vivo.is.true,boosted_until.gt." + agora + ")";
            }

            var rows = await _http.GetFromJsonAsync<List<ChannelRow>>(url);
            if (rows == null) return;

            // Slugs are trimmed and lower-cased before matching. If the backend returns
            // duplicates, the first row wins.
            var rowsById = rows
                .Where(r => !string.IsNullOrWhiteSpace(r.Slug))
                .GroupBy(r => r.Slug!.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First());

            var conhecidos = Channels.Select(c => c.Id).ToHashSet();
            var novos = new List<Channel>();
            // Any row whose slug is not already in Channels becomes a new muted channel at the end
            // of the queue.
            foreach (var (slug, linha) in rowsById)
            {
                if (conhecidos.Contains(slug)) continue;
                var novo = new Channel { Slug = linha.Slug!.Trim(), IsMuted = true };
                Channels.Add(novo);
                novos.Add(novo);
            }

            if (completa)
                Channels.RemoveAll(c => !rowsById.ContainsKey(c.Id));

            // Avatars are not part of the status query, so only the new channels need this extra
            // request.
            if (novos.Count > 0)
                await BuscarFotosAsync(novos);

            // Plans are fetched at most once per PlanosInterval. _planosEm starts at MinValue, so
            // the first refresh always fetches. On every other pass the cached plans are
            // reapplied, which also gives newly added channels a plan.
            if (DateTimeOffset.UtcNow - _planosEm >= PlanosInterval)
            {
                _planos = await FetchPlansAsync();
                _planosEm = DateTimeOffset.UtcNow;
            }
            ApplyPlans(Channels, _planos);

            foreach (var channel in Channels)
            {
                if (rowsById.TryGetValue(channel.Id, out var row))
                {
                    channel.BoostedUntil = row.BoostedUntil;
                    channel.IsLive = row.AoVivo;
                    channel.ViewerCount = row.Espectadores;
                    channel.StartedAt = row.AoVivo ? row.AoVivoDesde : null;
                }
                else if (!completa)
                {
                    channel.IsLive = false;
                    channel.ViewerCount = 0;
                    channel.StartedAt = null;
                    if (channel.BoostedUntil > DateTimeOffset.UtcNow)
                        channel.BoostedUntil = null;
                }
            }
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException) { }
    }

    private async Task BuscarFotosAsync(List<Channel> canais)
    {
        var slugs = string.Join(",", canais.Select(c => Uri.EscapeDataString(c.Slug)));
        var rows = await _http.GetFromJsonAsync<List<ChannelRow>>("/rest/v1/channels?select=slug,avatar_url&slug=in.(" + slugs + ")")
                   ?? new List<ChannelRow>();
        foreach (var row in rows)
        {
            var channel = canais.FirstOrDefault(c => c.Id == row.Slug!.Trim().ToLowerInvariant());
            if (channel != null) channel.AvatarUrl = row.AvatarUrl;
        }
    }

    private async Task<List<Channel>> FetchFixedChannelsAsync()
    {
        try
        {
            var rows = await _http.GetFromJsonAsync<List<ChannelRow>>("/rest/v1/channels?select=slug,boosted_until,avatar_url&order=created_at.asc");
            LoadError = null;
            return rows?
                .Where(r => !string.IsNullOrWhiteSpace(r.Slug))
                .Select(r => new Channel { Slug = r.Slug!.Trim(), BoostedUntil = r.BoostedUntil, AvatarUrl = r.AvatarUrl })
                .ToList() ?? new List<Channel>();
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            // On failure an empty list is returned. HasLoaded is still set afterwards, so the UI
            // can show this message.
            LoadError = "Não consegui carregar a lista de canais. Verifique sua internet e tente de novo.";
            return new List<Channel>();
        }
    }

    /// <summary>
    /// Nothing is written to storage here; it only notifies listeners. That is why mute and order
    /// last only in memory.
    /// </summary>
    private Task PersistAsync()
    {
        OnChange?.Invoke();
        return Task.CompletedTask;
    }

    public static int PlanRank(string plan) => plan switch
    {
        "diamante" => 3,
        "ouro" => 2,
        "prata" => 1,
        _ => 0
    };

    private static double PlanWeight(string plan) => plan switch
    {
        "diamante" => 3.0,
        "ouro" => 2.0,
        "prata" => 1.5,
        _ => 1.0
    };

    // Sorteio ponderado pelo plano: diamante sempre na frente, os demais pela chave
    // aleatória u^(1/peso).
    private static List<Channel> BuildQueue(IEnumerable<Channel> channels) =>
        channels
            .Select(c => (Channel: c, Key: Math.Pow(Random.Shared.NextDouble(), 1.0 / PlanWeight(c.Plan))))
            .ToList()
            .OrderByDescending(d => d.Channel.Plan == "diamante")
            .ThenByDescending(d => d.Key)
            .Select(d => d.Channel)
            .ToList();

    public async Task ReshuffleAsync()
    {
        Channels = BuildQueue(Channels);
        await PersistAsync();
    }

    private async Task<Dictionary<string, string>> FetchPlansAsync()
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("/rest/v1/rpc/channel_plans", new { });
            // On failure an empty map is returned, and ApplyPlans then sets every channel to
            // "ferro".
            if (!response.IsSuccessStatusCode) return new Dictionary<string, string>();
            var rows = await response.Content.ReadFromJsonAsync<List<ChannelPlanRow>>();
            return rows?
                .Where(r => !string.IsNullOrWhiteSpace(r.Slug))
                .GroupBy(r => r.Slug!.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First().Plan ?? "ferro") ?? new Dictionary<string, string>();
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            return new Dictionary<string, string>();
        }
    }

    private static void ApplyPlans(IEnumerable<Channel> channels, Dictionary<string, string> plans)
    {
        foreach (var channel in channels)
            channel.Plan = plans.TryGetValue(channel.Id, out var plan) ? plan : "ferro";
    }

    public async Task PedirPlateiaAsync(SupabaseAuthService auth, int quantos)
    {
        // Without an access token no request is made, and Plateia and Designados keep their
        // previous values.
        if (auth.AccessToken == null) return;
        // Only the first "quantos" live feed channels, in the current queue order, are sent to the
        // server.
        var aoVivo = LiveChannels.Take(quantos).Select(c => c.Id).ToArray();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/pedir_plateia")
            {
                Content = JsonContent.Create(new { quantos, ao_vivo = aoVivo })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return;
            var resposta = await response.Content.ReadFromJsonAsync<PlateiaResposta>();
            if (resposta == null) return;

            Plateia = resposta.Plateia ?? new Dictionary<string, int>();
            Designados = (resposta.Tocar ?? new List<string>())
                .Select(s => s.Trim().ToLowerInvariant())
                .Where(id => Channels.Any(c => c.Id == id))
                .ToList();
            // The designated channels come first, in the order the server returned them. The rest
            // keep their relative order. Ids not present in Channels were already filtered out, so
            // First cannot throw.
            var designados = Designados.Select(id => Channels.First(c => c.Id == id)).ToList();
            Channels = designados.Concat(Channels.Where(c => !Designados.Contains(c.Id))).ToList();
            OnChange?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException) { }
    }

    private record PlateiaResposta(
        [property: JsonPropertyName("tocar")] List<string>? Tocar,
        [property: JsonPropertyName("plateia")] Dictionary<string, int>? Plateia);

    private record ChannelPlanRow(
        [property: JsonPropertyName("slug")] string? Slug,
        [property: JsonPropertyName("plan")] string? Plan);

    private record ChannelRow(
        [property: JsonPropertyName("slug")] string? Slug,
        [property: JsonPropertyName("boosted_until")] DateTimeOffset? BoostedUntil,
        [property: JsonPropertyName("avatar_url")] string? AvatarUrl,
        [property: JsonPropertyName("ao_vivo")] bool AoVivo = false,
        [property: JsonPropertyName("espectadores")] int Espectadores = 0,
        [property: JsonPropertyName("ao_vivo_desde")] DateTimeOffset? AoVivoDesde = null);
}
