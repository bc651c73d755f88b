/*
 * Keeps the home page up to date by subscribing to change events from the store, points, presence,
 * frames and check-in services, and by running a one-second background loop until the page is
 * disposed. The loop asks the channel store for a new audience whenever the number of lives to
 * play changes. Every three minutes it rotates the live list. With designated channels, it moves
 * an unchanged hero after the last designated one; otherwise it moves the hero after the last
 * member of the rotation pool and reshuffles once a full lap has passed. Dispose cancels the
 * loop's token source and detaches every handler added at initialization.
 */
using ZenneLor.Components;
using ZenneLor.Models;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZenneLor.Pages;

[Route("/")]
public partial class Home : IDisposable
{
    [Inject] private ChatEventService Events { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    [Inject] private CheckinService Checkin { get; set; } = default!;
    [Inject] private FramesService Frames { get; set; } = default!;
    // Quantas pessoas estão usando agora — a "contagem ao vivo" do topo.
    [Inject] private PresenceService Presence { get; set; } = default!;
    // Pra ler o progresso dos 60 min a caminho de ganhar créditos.
    [Inject] private PointsService Points { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private ITwitchConta Twitch { get; set; } = default!;
    [Inject] private ChannelStore Store { get; set; } = default!;

    private const bool EhDesenvolvimento = false;

    // Limite da rotação: até 20 impulsionados em rodízio; acima disso ficam os de
    // plano mais alto.
    private const int MaxRotation = 20;
    /// <summary>
    /// Counts moves since the last reshuffle. With a pool of 4, rotations one to three move the
    /// hero, and the fourth reshuffles instead and resets this count to zero.
    /// </summary>
    private int _rotationsSinceShuffle;
    /// <summary>
    /// Shared with Dispose: cancelling it ends the Task.Delay inside the loop with a
    /// TaskCanceledException, which stops the tick.
    /// </summary>
    private readonly CancellationTokenSource _tickCts = new();
    /// <summary>
    /// Starts at -1, which never equals a real minute (0 to 59), so the first tick outside the
    /// background always redraws.
    /// </summary>
    private int _ultimoMinuto = -1;

    // Intervalo fixo entre trocas do rodízio.
    private static readonly TimeSpan RotationInterval = TimeSpan.FromMinutes(3);
    /// <summary>
    /// The first rotation falls due three minutes after the component is created.
    /// </summary>
    private DateTimeOffset _nextRotationAt = DateTimeOffset.UtcNow + RotationInterval;

    // Quantidade de lives em destaque.
    private const int HeroCount = 1;

    // Último total de lives pedido ao servidor; o tick só pede de novo quando o
    // total muda.
    private int? _livesPedidas;

    // ── "App aberto há" ────────────────────────────────────────────────────────
    // Tempo desde que o processo do app abriu, mostrado no painel inicial.
    private static readonly DateTime AbertoEm = Process.GetCurrentProcess().StartTime;
    private static string AppAbertoHa
    {
        get
        {
            // Process.StartTime is in local time, so it is compared with DateTime.Now. For
            // example, 1h05m open gives "1h05", while 40 seconds gives "1 min" because of
            // Math.Max.
            var tempo = DateTime.Now - AbertoEm;
            return tempo.TotalHours >= 1
                ? $"{(int)tempo.TotalHours}h{tempo.Minutes:00}"
                : $"{Math.Max(tempo.Minutes, 1)} min";
        }
    }

    /// <summary>
    /// N0 in pt-BR uses dots as thousands separators, so 12345 is shown as "12.345".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Disables the check-in button and switches its label while a request runs, so a second click
    /// cannot start another one.
    /// </summary>
    private bool _checkinBusy;

    // Com designados, as lives em espera ficam limitadas aos designados além do destaque.
    private int PlayingWaitingCount => Store.Designados.Count > 0
        ? Math.Min(EsperaPeloDesempenho, Math.Max(Store.Designados.Count - 1, 0))
        : EsperaPeloDesempenho;

    // Quantas vão tocar agora: o destaque mais as "em espera".
    private int TocandoAgora => 1 + PlayingWaitingCount;

    /// <summary>
    /// Every handler added here is removed in Dispose. The tick task is not awaited, so
    /// initialization returns at once.
    /// </summary>
    protected override void OnInitialized()
    {
        Store.OnChange += RedesenharCanais;
        Points.OnChange += StateHasChanged;
        Presence.OnChange += StateHasChanged;
        Frames.OnChange += StateHasChanged;
        Checkin.OnChange += StateHasChanged;
        _ = RunCountdownTickAsync(_tickCts.Token);
    }

    // Roda de 1s em 1s:
    //   • Quando o total de lives tocando muda, pede a plateia de novo e zera o timer
    //     de rodízio.
    //   • Senão, quando o timer vence, avança o rodízio.
    // Fora do segundo plano, redesenha quando o minuto do relógio vira.
    private async Task RunCountdownTickAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), token);
                try
                {
                    // The first qualifying tick always asks, because _livesPedidas starts as null.
                    // Resetting the timer afterwards keeps a rotation from firing right after a
                    // fresh audience request.
                    if (Store.HasCheckedLiveStatus &&
                        Store.LiveChannels.Count > 0 &&
                        _livesPedidas != LivesTocando)
                    {
                        _livesPedidas = LivesTocando;
                        await Store.PedirPlateiaAsync(Auth, LivesTocando);
                        ResetRotationTimer();
                    }

                    if (DateTimeOffset.UtcNow >= _nextRotationAt)
                        await RotateAsync();

                    var minutoAtual = DateTime.Now.Minute;
                    // Redraws once per clock minute so the "app open for" text stays current. This
                    // is skipped while the store reports that it is in the background.
                    if (!Store.EmSegundoPlano && minutoAtual != _ultimoMinuto)
                    {
                        _ultimoMinuto = minutoAtual;
                        StateHasChanged();
                    }
                }
                catch (Exception ex) when (ex is not TaskCanceledException)
                {
                    // Any failure in a tick pushes the next rotation three minutes out, instead of
                    // retrying it on every second.
                    ResetRotationTimer();
                }
            }
        }
        catch (TaskCanceledException) { /* componente descartado — para o tick */ }
    }

    private static List<Channel> BoostedPool(IReadOnlyList<Channel> liveChannels) =>
        liveChannels.Where(c => c.IsBoosted).ToList();

    // Acima de 20 impulsionados, só os de plano mais alto entram na rotação,
    // mantendo a ordem original.
    private static List<Channel> RotationPool(IReadOnlyList<Channel> liveChannels)
    {
        var pool = BoostedPool(liveChannels);
        if (pool.Count <= MaxRotation) return pool;
        // With 25 boosted channels, the 20 with the highest PlanRank are kept. OrderByDescending
        // is stable, so among equal ranks the earlier channels win; the filter below then restores
        // the pool's original order.
        var vips = pool.OrderByDescending(c => ChannelStore.PlanRank(c.Plan)).Take(MaxRotation)
            .Select(c => c.Id).ToHashSet();
        return pool.Where(c => vips.Contains(c.Id)).ToList();
    }

    // Pede a plateia de novo e avança o rodízio: o destaque atual vai pro fim da
    // rotação; ao completar uma volta, reembaralha.
    private async Task RotateAsync()
    {
        // Captura o destaque antes de pedir a plateia.
        var heroAntes = Store.LiveChannels.FirstOrDefault()?.Id;
        // Records the requested total so that the tick does not ask again for the same value.
        _livesPedidas = LivesTocando;
        await Store.PedirPlateiaAsync(Auth, LivesTocando);

        // Com designados a ordem é fixa: só move o destaque pro fim dos designados
        // se ele não mudou.
        if (Store.Designados.Count > 0)
        {
            // A single designated channel leaves nothing to rotate. With more, the hero moves only
            // if it is still first after the audience request.
            if (Store.Designados.Count > 1)
            {
                var novoHero = Store.LiveChannels.FirstOrDefault()?.Id;
                if (novoHero == heroAntes && heroAntes is not null)
                    await Store.MoveAfterAsync(heroAntes, Store.Designados[^1]);
            }
            ResetRotationTimer();
            return;
        }

        var rotacao = RotationPool(Store.LiveChannels);
        // With fewer than two channels in the pool there is nothing to swap, so only the timer is
        // reset.
        if (rotacao.Count < 2)
        {
            ResetRotationTimer();
            return;
        }

        // Pre-increment: with 3 channels, the third call reshuffles rather than moving the hero.
        if (++_rotationsSinceShuffle >= rotacao.Count)
        {
            _rotationsSinceShuffle = 0;
            await Store.ReshuffleAsync();
            ResetRotationTimer();
            return;
        }

        // Placing the current hero after the pool's last member brings the next channel to the
        // front as the new hero.
        var heroAtual = Store.LiveChannels.FirstOrDefault();
        if (heroAtual is not null)
            await Store.MoveAfterAsync(heroAtual.Id, rotacao[^1].Id);
        ResetRotationTimer();
    }

    private string NomePlataforma => Store.EhTwitch ? "Twitch" : "Kick";

    private void ResetRotationTimer() =>
        _nextRotationAt = DateTimeOffset.UtcNow + RotationInterval;

    /// <summary>
    /// Store.Lives minus the hero, so LivesTocando equals Store.Lives. For example, 4 lives gives 3
    /// waiting and 4 playing.
    /// </summary>
    private int EsperaPeloDesempenho => Store.Lives - 1;
    private int LivesTocando => 1 + EsperaPeloDesempenho;

    // ── Interações dos cards ───────────────────────────────────────────────────
    private Task HandleToggleMute(string id) => Store.ToggleMuteAsync(id);

    // Clique num card de "Mais ao vivo": põe a live em destaque e zera o timer
    // do rodízio.
    private async Task HandlePromoteToHero(string id)
    {
        await Store.PromoteToHeroAsync(id);
        // Gives the promoted channel a full three minutes as hero before the next rotation.
        ResetRotationTimer();
    }

    // ── Check-in diário ────────────────────────────────────────────────────────

    // Abre o painel.
    private void GoToPainel()
    {
        Site.Abrir("/painel");
    }

    private async Task HandleCheckin()
    {
        // Rendering before the await shows the disabled button for the whole call. Blazor redraws
        // again once the handler finishes, with the flag cleared.
        _checkinBusy = true;
        StateHasChanged();
        await Checkin.CheckInAsync(Auth, Points);
        _checkinBusy = false;
    }

    // ── Promoção ───────────────────────────────────────────────────────────────
    // Texto da barra de 60 min: minutos já assistidos na hora atual.
    private string CreditProgressLabel
    {
        get
        {
            // 5430 watched seconds gives 5430 % 3600 = 1830, then 1830 / 60 = 30, so the label
            // reads "30/60 min".
            var minutosNaHora = (int)(Points.WatchedSeconds % 3600 / 60);
            return $"{minutosNaHora}/60 min";
        }
    }

    private static string FormatTimeLeft(DateTimeOffset expiresAt)
    {
        // Examples: 1 day 5 hours gives "1d 5h", 2.5 hours gives "2h 30m", and a zero or past time
        // gives "expirado".
        var tempo = expiresAt - DateTimeOffset.UtcNow;
        if (tempo <= TimeSpan.Zero) return "expirado";
        return tempo.TotalDays >= 1
            ? $"{(int)tempo.TotalDays}d {tempo.Hours}h"
            : $"{(int)tempo.TotalHours}h {tempo.Minutes}m";
    }

    public void Dispose()
    {
        // Cancels before disposing so the loop sees cancellation. The handlers are then removed so
        // the services stop calling into this page.
        _tickCts.Cancel();
        _tickCts.Dispose();
        Store.OnChange -= RedesenharCanais;
        Points.OnChange -= StateHasChanged;
        Presence.OnChange -= StateHasChanged;
        Frames.OnChange -= StateHasChanged;
        Checkin.OnChange -= StateHasChanged;
    }

    /// <summary>
    /// Routes the redraw through InvokeAsync so that it runs on the component's dispatcher,
    /// whichever thread raises Store.OnChange.
    /// </summary>
    private void RedesenharCanais() => InvokeAsync(StateHasChanged);
}
