/*
 * Plays the home screen's live-stream rotation and redraws it whenever a shared service changes.
 * On init the component subscribes to each service's change event and starts a loop that ticks
 * once per second. The loop first asks the channel store for as many playing streams as the chosen
 * performance allows. Once that request matches, it moves the featured stream to the end of the
 * boosted queue every three minutes. The loop, the buttons and the countdown bar share the
 * rotation state in private fields: the next deadline, the pause flag and the count of rotations
 * since the last shuffle. Dispose cancels the loop and removes every subscription.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using System.Globalization;

namespace ZenneLor.Pages
{
    [Route("/")]
    public partial class Home : ComponentBase, IDisposable
    {
        [Inject] private ZenneLor.Services.ChatEventService Events { get; set; } = null!;
        [Inject] private NavigationManager Nav { get; set; } = null!;
        [Inject] private CheckinService Checkin { get; set; } = null!;
        [Inject] private FramesService Frames { get; set; } = null!;
        [Inject] private PresenceService Presence { get; set; } = null!;
        [Inject] private TasksService Tasks { get; set; } = null!;
        [Inject] private PointsService Points { get; set; } = null!;
        [Inject] private SupabaseAuthService Auth { get; set; } = null!;
        [Inject] private IKickLogin KickLogin { get; set; } = null!;
        [Inject] private KickAuthService KickAuth { get; set; } = null!;
        [Inject] private ChannelStore Store { get; set; } = null!;

        /// <summary>
        /// MaxRotation caps how many boosted lives take part in the rotation. HeroCount is how many
        /// featured tiles come off the front of LiveChannels.
        /// </summary>
        private const int MaxRotation = 20;
        private const int HeroCount = 1;
        /// <summary>
        /// The deadline, the countdown text and the progress bar all come from this one interval.
        /// </summary>
        private static readonly TimeSpan RotationInterval = TimeSpan.FromMinutes(3);
        /// <summary>
        /// PtBr formats counts with pt-BR group separators, so "N0" turns 12345 into "12.345". Css
        /// keeps CSS widths dot-decimal, for example 37.5 and not 37,5.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");
        private static readonly CultureInfo Css = CultureInfo.InvariantCulture;

        /// <summary>
        /// Cancelled in Dispose. That ends the pending one-second delay and with it the tick loop.
        /// </summary>
        private readonly CancellationTokenSource _tickCts = new CancellationTokenSource();
        /// <summary>
        /// The first deadline is set when the component is constructed, a full interval after the
        /// page is created.
        /// </summary>
        private DateTimeOffset _nextRotationAt = DateTimeOffset.UtcNow + RotationInterval;
        private bool _rotationPaused;
        /// <summary>
        /// Counts rotations since the last reshuffle. RotateAsync compares it with the current pool
        /// size.
        /// </summary>
        private int _rotationsSinceShuffle;
        /// <summary>
        /// The playing count last sent to the store. It starts as null, so the first tick with live
        /// data always sends a request.
        /// </summary>
        private int? _livesPedidas;

        // "5 min" rodando, ou "1h23" depois de 1h — há quanto tempo o app está aberto.
        private static string AppAbertoHa
        {
            get
            {
                // AbertoEm is the process start time, so this measures how long the app has been
                // running, not the page. For 83 minutes, TotalHours is about 1.38, giving "1h23".
                // For 20 seconds, Minutes is 0 and Math.Max shows "1 min".
                var aberto = DateTime.Now - AbertoEm;
                return aberto.TotalHours < 1
                    ? $"{Math.Max(aberto.Minutes, 1)} min"
                    : $"{(int)aberto.TotalHours}h{aberto.Minutes:00}";
            }
        }

        protected override void OnInitialized()
        {
            // Channel and event changes go through InvokeAsync. The other services call
            // StateHasChanged directly.
            Store.OnChange += RedesenharCanais;
            Points.OnChange += StateHasChanged;
            Tasks.OnChange += StateHasChanged;
            Presence.OnChange += StateHasChanged;
            Frames.OnChange += StateHasChanged;
            Checkin.OnChange += StateHasChanged;
            Events.OnChange += RedesenharEventos;
            // Started without awaiting. The loop handles its own exceptions, so nothing is
            // observed here.
            _ = RunCountdownTickAsync(_tickCts.Token);
        }

        // Roda enquanto o app está ABERTO (janela minimizada conta — só fechar para de girar):
        //  1) Rodízio: a cada 3 minutos a hero desce pro fim da fila das lives boosted.
        //  2) Plateia: pede mais/menos lives conforme quantas lives estão tocando.
        private async Task RunCountdownTickAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Espera 1 segundo
                    await Task.Delay(TimeSpan.FromSeconds(1), token);

                    try
                    {
                        // ── Sincroniza a plateia com a Kick ──
                        // Ajusta a plateia PRIMEIRO e reinicia o timer do rodízio. Assim todas as
                        // lives boosted entram juntas e o primeiro ciclo completo leva o tempo cheio.
                        if (Store.HasCheckedLiveStatus
                            && Store.LiveChannels.Count > 0
                            && _livesPedidas != LivesTocando)
                        {
                            _livesPedidas = LivesTocando;
                            await Store.PedirPlateiaAsync(Auth, LivesTocando);
                            ResetRotationTimer(); // dá o tempo todo pro primeiro giro acontecer no horário cheio
                        }
                        // ── Gira o rodízio (somente se a plateia já bateu o pedido atual) ──
                        else if (!_rotationPaused && DateTimeOffset.UtcNow >= _nextRotationAt)
                            await RotateAsync();

                        // Redraw is skipped while the store's EmSegundoPlano flag is set; service
                        // events can still redraw.
                        if (!Store.EmSegundoPlano) StateHasChanged();
                    }
                    catch (Exception ex) when (ex is not TaskCanceledException)
                    {
                        ResetRotationTimer(); // tentar de novo daqui a 3 minutos, não a cada segundo
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        private TimeSpan NextRotationIn
        {
            get
            {
                // Clamped at zero so an overdue deadline shows 0:00 and never a negative time.
                var left = _nextRotationAt - DateTimeOffset.UtcNow;
                return left < TimeSpan.Zero ? TimeSpan.Zero : left;
            }
        }
        /// <summary>
        /// With 45 s left of 180 s, the bar shows 100 − 25 = 75%. While paused it shows 0.
        /// </summary>
        private double RotationProgressPercent =>
            _rotationPaused ? 0 :
            Math.Clamp(100 - NextRotationIn.TotalSeconds / RotationInterval.TotalSeconds * 100, 0, 100);

        // Quem é elegível pro destaque rotativo: as lives ao vivo com impulso.
        private static List<Channel> BoostedPool(IReadOnlyList<Channel> liveChannels) =>
            liveChannels.Where(c => c.IsBoosted).ToList();

        // No máximo MaxRotation lives giram; passando disso ficam as de plano mais alto, na ordem atual.
        private static List<Channel> RotationPool(IReadOnlyList<Channel> liveChannels)
        {
            var boosted = BoostedPool(liveChannels);
            // With 20 or fewer boosted lives, all of them rotate in their current order.
            if (boosted.Count <= MaxRotation) return boosted;

            // Only the ids of the top-ranked lives are kept, then boosted is filtered by them. The
            // result keeps queue order, not rank order. Example: with 25 boosted, the 20 with the
            // highest PlanRank stay, in the positions they already hold.
            var chosen = boosted
                .OrderByDescending(c => ChannelStore.PlanRank(c.Plan))
                .Take(MaxRotation)
                .Select(c => c.Id)
                .ToHashSet();
            return boosted.Where(c => chosen.Contains(c.Id)).ToList();
        }

        /// <summary>
        /// Read once per process because the field is static.
        /// </summary>
        private static readonly DateTime AbertoEm = System.Diagnostics.Process.GetCurrentProcess().StartTime;

        private async Task RotateAsync()
        {
            // The hero is recorded before the request because PedirPlateiaAsync may change the
            // front of LiveChannels.
            var heroAntes = Store.LiveChannels.FirstOrDefault()?.Id;
            // Na troca a hero pode ser outro canal: a plateia é recalculada para ele.
            _livesPedidas = LivesTocando;
            await Store.PedirPlateiaAsync(Auth, LivesTocando);
            if (Store.Designados.Count > 0)
            {
                // Modo "destaques pinados": o dono escolheu quem aparece; gira só entre eles,
                // sem mexer no pool dos outros boosts.
                if (Store.Designados.Count > 1)
                {
                    var heroAtual = Store.LiveChannels.FirstOrDefault()?.Id;
                    // The hero is moved only if the request left it in front. If another channel
                    // already became hero, that change counts as this rotation.
                    if (heroAtual == heroAntes && heroAntes is not null)
                    {
                        // Desce pro fim dos pinados; o próximo da fila sobe automaticamente.
                        await Store.MoveAfterAsync(heroAntes, Store.Designados[^1]);
                        // NÃO chama StateHasChanged aqui: Store.OnChange já avisa a Home (RedesenharCanais).
                    }
                }
                // With exactly one pinned channel nothing moves, but the timer still restarts.
                ResetRotationTimer();
                return;
            }
            var pool = RotationPool(Store.LiveChannels);
            // Fewer than two boosted lives means nothing to swap, so only the timer restarts.
            if (pool.Count < 2) { ResetRotationTimer(); return; } // 0 ou 1 boosted: ninguém pra rotacionar

            // A hero anda sempre uma posição pro fim da fila, então depois de poolCount-1
            // rotações o fim já é ela mesma: embaralha tudo de uma vez.
            if (++_rotationsSinceShuffle >= pool.Count)
            {
                _rotationsSinceShuffle = 0;
                await Store.ReshuffleAsync();
                ResetRotationTimer();
                return;
            }

            var hero = Store.LiveChannels.FirstOrDefault();
            if (hero is not null)
                await Store.MoveAfterAsync(hero.Id, pool[^1].Id); // manda pro fim da fila

            ResetRotationTimer();
        }

        // Botão de avançar: gira na hora.
        private async Task RotateNowAsync() => await RotateAsync();

        private void ToggleRotation()
        {
            _rotationPaused = !_rotationPaused;
            // Pausing keeps the old deadline, since the loop ignores it while paused. Resuming
            // grants a fresh full interval.
            if (!_rotationPaused) ResetRotationTimer();
        }

        private void ResetRotationTimer() =>
            _nextRotationAt = DateTimeOffset.UtcNow + RotationInterval;

        private static string FormatCountdown(TimeSpan left)
        {
            // Total minutes are truncated: 125 s gives "2:05", and a full interval gives "3:00".
            var minutes = (int)left.TotalMinutes;
            return $"{minutes}:{left.Seconds:00}";
        }

        // Fila de espera: quantas lives tocam ao mesmo tempo vem da performance escolhida (Store.Lives).
        private int WaitingCount   => Math.Max(3, Store.Lives - 1);
        /// <summary>
        /// With pinned channels, playing waiting tiles are limited to the pinned count minus the
        /// hero. Lives 5 (4 waiting) with 3 pinned gives min(4, 2) = 2.
        /// </summary>
        private int PlayingWaitingCount =>
            Store.Designados.Count > 0
                ? Math.Min(EsperaPeloDesempenho, Math.Max(Store.Designados.Count - 1, 0))
                : EsperaPeloDesempenho;
        private int EsperaPeloDesempenho => Store.Lives - 1;
        /// <summary>
        /// Equals Store.Lives; this is the count sent to PedirPlateiaAsync.
        /// </summary>
        private int LivesTocando => 1 + EsperaPeloDesempenho;

        private Task HandleToggleMute(string id) => Store.ToggleMuteAsync(id);
        private Task HandleReorder((string Id, int Delta) move) => Store.ReorderLiveAsync(move.Id, move.Delta);
        private async Task HandlePromoteToHero(string id)
        {
            // A manual promotion restarts the timer so the new hero gets the full interval.
            await Store.PromoteToHeroAsync(id);
            ResetRotationTimer();
        }
        private async Task HandleAddToRotation(string id)
        {
            await Store.AddToRotationAsync(id);
            ResetRotationTimer();
        }

        // ---- Painel de Pontos / Check-in ----
        private bool _checkinBusy;

        private async Task HandleCheckin()
        {
            // Rendering before the await shows the disabled "Aguarde…" button while the check-in
            // runs.
            _checkinBusy = true;
            StateHasChanged();
            await Checkin.CheckInAsync(Auth, Points);
            _checkinBusy = false;
        }

        // Barra de quase-gamificação: uma oferta por vez (a mais recompensadora com vaga).
        private AvailableTask? FeaturedTask =>
            Tasks.Available.OrderByDescending(t => t.Reward).ThenByDescending(t => t.SlotsLeft).FirstOrDefault();

        private void GoToTasks() => Services.Site.Abrir("/tarefas");
        private void GoToPainel() => Services.Site.Abrir("/painel");

        // "12/60" toca a cada hora que o app fica aberto — o hábito de deixar rodando.
        private string CreditProgressLabel
        {
            get
            {
                // Minutes watched within the current hour: 4500 s leaves 900 s, shown as "15/60
                // min".
                var secsInHour = (int)(Points.WatchedSeconds % 3600);
                return $"{secsInHour / 60}/60 min";
            }
        }

        private static string FormatTimeLeft(DateTimeOffset expiresAt)
        {
            // Under a day it shows hours and minutes: 90 minutes gives "1h 30m", and 29 hours
            // gives "1d 5h".
            var left = expiresAt - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero) return "expirado";
            return left.TotalDays >= 1 ? $"{(int)left.TotalDays}d {left.Hours}h" : $"{(int)left.TotalHours}h {left.Minutes}m";
        }

        public void Dispose()
        {
            // The loop is cancelled before the token source is disposed. Each service gets back
            // the same delegate it was given, so every subscription is removed.
            _tickCts.Cancel();
            _tickCts.Dispose();
            Store.OnChange -= RedesenharCanais;
            Points.OnChange -= StateHasChanged;
            Tasks.OnChange -= StateHasChanged;
            Presence.OnChange -= StateHasChanged;
            Frames.OnChange -= StateHasChanged;
            Checkin.OnChange -= StateHasChanged;
            Events.OnChange -= RedesenharEventos;
        }

        // Os serviços disparam OnChange de outras threads: InvokeAsync garante a thread certa.
        private void RedesenharEventos() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Channel changes also come from other threads, so the redraw is marshalled the same way
        /// as chat events.
        /// </summary>
        private void RedesenharCanais() => InvokeAsync(StateHasChanged);
    }
}
