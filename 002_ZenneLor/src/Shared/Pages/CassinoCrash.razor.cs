/*
 * Runs one shared crash-game round on screen: a betting countdown, a rising multiplier curve,
 * manual entry and cash-out, and an automatic mode that bets each round with a target multiplier.
 * Two loops start in OnInitialized and share one cancellation token. ConsultarAsync polls the
 * Crash service at a rate that depends on the phase, and DesenharAsync redraws every 50ms,
 * projecting the multiplier from the last server value. Each new server snapshot arrives through
 * Crash.OnChange in AoMudarEstado, which resets per-round display state, re-anchors the local
 * curve, applies the balance and tallies the automatic results. Dispose cancels both loops and
 * removes every event subscription.
 */
using System.Globalization;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Pages;

// /cassino/crash · uma rodada só pra todo mundo.
//
// O servidor sorteia a curva, você decide sair antes de ela explodir. Quem errar o
// tempo perde o apostado.
[Route("/cassino/crash")]
public class CassinoCrash : ComponentBase, IDisposable
{
    /// <summary>
    /// Auth is passed into every service call. Crash holds the shared round state plus the bet and
    /// cash-out calls, Casino holds the daily summary, and Points holds the displayed balance.
    /// </summary>
    [Inject] private PointsService Points { get; set; } = null!;
    [Inject] private SupabaseAuthService Auth { get; set; } = null!;
    [Inject] private CasinoService Casino { get; set; } = null!;
    [Inject] private CrashService Crash { get; set; } = null!;

    /// <summary>
    /// PtBr formats every number the player reads (thousands separator, decimal comma). Inv is for
    /// SVG coordinates and the CSS width, which must use a dot as the decimal mark.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // igual no servidor: 1.1 por segundo, partindo de 1.00.
    private const double Crescimento = 1.1;

    // Só pra pintar a barra de 8s antes do voo existir.
    private const int JanelaApostasSegundos = 8;

    // de quanto em quanto a gente chama o servidor. 300ms deixa o botão de retirar
    // responder na hora sem martelar o Supabase de quem só está assistindo.
    private const int PassoComApostaMs = 300;
    /// <summary>
    /// Polling rate while the round flies with no open bet of ours. PassoAtual picks among the
    /// three rates.
    /// </summary>
    private const int PassoVoandoMs = 800;
    /// <summary>
    /// Polling rate in the betting and result phases, when no multiplier is moving.
    /// </summary>
    private const int PassoParadoMs = 1000;

    // de quanto em quanto a curva anda na tela. Não pergunta nada pro servidor, só
    // conta no relógio.
    private const int PassoTelaMs = 50;

    /// <summary>
    /// Fixed chip values. _bet starts at 50, one of these, so a chip shows as active from the first
    /// render.
    /// </summary>
    private static readonly int[] BetOptions = [10, 50, 100, 250, 500, 1000];

    /// <summary>
    /// Set for the whole await of a bet or cash-out call. EntrarAsync and Retirar return early
    /// while it is set, so a second click or an automatic bet cannot start a parallel request.
    /// </summary>
    private bool _ocupado;
    private int _bet = 50;
    private string? _error;
    /// <summary>
    /// Round id currently shown. When the snapshot's id differs, AoMudarEstado treats it as a new
    /// round and resets the on-screen multiplier to 1.
    /// </summary>
    private long _rodadaNaTela;
    /// <summary>
    /// One token for both background loops. Dispose cancels it, which ends the Task.Delay and the
    /// PeriodicTimer wait.
    /// </summary>
    private CancellationTokenSource? _cts;

    // --- o espelho local ------------------------------------------------------
    // A tela redesenha a cada 50ms, e o que vale na tela é a conta: qualquer
    // instante a partir do decolar é o mesmo 1.1^t. Resposta do servidor só
    // ajusta as pontas, nunca faz a curva voltar no meio do voo.
    private decimal _multiBase = 1m;
    /// <summary>
    /// Moment _multiBase was received. DesenharAsync measures elapsed seconds from here to project
    /// the curve.
    /// </summary>
    private DateTime _multiBaseEm = DateTime.UtcNow;
    /// <summary>
    /// Only ever raised inside a round, because AoMudarEstado and DesenharAsync both replace it
    /// only with a larger value. It returns to 1 only when the round id changes.
    /// </summary>
    private decimal _naTela = 1m;

    // a janela de 8s mora na tela, não no snapshot do servidor.
    // Assim a barra anda suave.
    private DateTime _apostasAte = DateTime.UtcNow;

    // --- automático -------------------------------------------------------------
    private bool _autoRetirar = true;
    /// <summary>
    /// Null whenever the typed target is outside 1.01–99 or does not parse. That disables the
    /// "Ligar automático" button and blocks automatic bets.
    /// </summary>
    private decimal? _alvo = 2m;
    /// <summary>
    /// Checkbox state only. It reveals the round-limit field and the start button; betting alone
    /// starts only when LigarAuto sets _autoActive.
    /// </summary>
    private bool _autoApostar;
    /// <summary>
    /// Null means no round limit. RodadasDigitado sets it only for positive integers.
    /// </summary>
    private int? _rodadasLimite;
    /// <summary>
    /// The real on/off switch for automatic betting. LigarAuto sets it; PararAuto and Dispose clear
    /// it.
    /// </summary>
    private bool _autoAtivo;
    private int _autoFeitas;
    /// <summary>
    /// Sum of payout minus bet over each settled round. LigarAuto resets it to zero, but
    /// ContabilizarAuto adds to it even while auto is off.
    /// </summary>
    private int _autoSaldo;
    private string? _autoAviso;
    /// <summary>
    /// Round id of the last automatic bet attempt, so each betting phase gets at most one attempt.
    /// </summary>
    private long _ultimaRodadaApostada;
    /// <summary>
    /// Round id last added to the totals, so repeated snapshots of one settled round are counted
    /// once.
    /// </summary>
    private long _ultimaRodadaContada;

    // --- leitura do estado ------------------------------------------------------
    private CrashState? Estado => Crash.State;

    /// <summary>
    /// An open bet means the server reports a bet of ours in this round that is not yet settled.
    /// </summary>
    private bool TenhoApostaAberta => Estado?.MyBet is { Settled: false };

    // retirar à mão só vale em voo, com aposta aberta e sem retirada automática.
    private bool PodeRetirar => Estado is { Voando: true } && Estado.MyBet is { Settled: false } aberta && aberta.AutoCashout == null;

    // Retirada automática ligada ou uma rodada já aberta: o botão de aposta
    // manual fica preso ao que já foi feito, pra escolha nenhuma valer "pela
    // metade". Quem quer mexer no valor entre rodadas desliga o automático.
    private bool TravadoDuranteAuto => _autoAtivo || TenhoApostaAberta;

    // o que aparece em grande. Estourou, vale o momento exato da explosão.
    private decimal MultiplicadorNaTela =>
        Estado is { Explodiu: true, CrashAt: { } parou } ? parou : _naTela;

    /// <summary>
    /// Uses the bet the server holds if there is one, otherwise the selected chip, and floors the
    /// product. Example: bet 50 at 1.37x gives 68.5, shown as 68.
    /// </summary>
    private int PotencialGanho
    {
        get
        {
            var aposta = Estado?.MyBet?.Bet ?? _bet;
            return (int)Math.Floor(aposta * _naTela);
        }
    }

    // quantos segundos faltam pro voo começar.
    private double SegundosParaDecolar => Math.Max((_apostasAte - DateTime.UtcNow).TotalSeconds, 0);

    // a porcentagem que o countdown já gastou (0 a 1), pra pintar a barrinha.
    private double ProgressoApostas => 1 - SegundosParaDecolar / JanelaApostasSegundos;
    /// <summary>
    /// CSS modifier for the graph: crashed wins over running, and the betting phase gets no
    /// modifier.
    /// </summary>
    private string GraphClass => Estado switch
    {
        { Explodiu: true } => "is-crashed",
        { Voando: true } => "is-running",
        _ => string.Empty,
    };

    /// <summary>
    /// Shown only outside the betting phase with a known state. Order matters: a crash is reported
    /// first, even if we already cashed out, then a settled win, then the plain flying text.
    /// </summary>
    private string EstadoTexto
    {
        get
        {
            if (Estado is null)
            {
                return string.Empty;
            }
            if (Estado.Explodiu)
            {
                return Estado.MyBet is { Won: true } ? $"explodiu · você saiu com +{Estado.MyBet.Payout.ToString("N0", PtBr)}" : "explodiu";
            }
            if (Estado.MyBet is { Settled: true, Won: true, Multiplier: { } saida })
            {
                return $"saiu em {Formatar(saida)}x · +{Estado.MyBet.Payout.ToString("N0", PtBr)}";
            }
            return TenhoApostaAberta ? "subindo · você está dentro" : "subindo";
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match elements between
    /// renders. Elements inside each foreach reuse the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tasks-page");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tasks-page__header");
        builder.OpenElement(4, "div");
        builder.AddMarkupContent(5, "<a class=\"game-back\" href=\"/cassino\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M15 5l-7 7 7 7\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\n                Jogos\n            </a>\n            ");
        builder.AddMarkupContent(6, "<p class=\"empty-state__title\" style=\"margin: var(--space-2) 0 0;\">Crash</p>\n            ");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "empty-state__hint");
        builder.AddAttribute(9, "style", "margin: var(--space-2) 0 0;");
        builder.AddMarkupContent(10, "\n                Uma rodada só pra todo mundo, girando o dia inteiro.\n");
        // The round number appears in the subtitle only after the first snapshot has arrived.
        if (Estado is { } cabecalho)
        {
            builder.AddContent(11, "Rodada #");
            builder.AddContent(12, cabecalho.RoundId);
        }
        builder.CloseElement();
        builder.CloseElement();

        // The balance block stays hidden until the points service reports it has loaded, so no
        // zero balance is shown while loading.
        if (Points.HasLoaded)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "header__points");
            builder.AddMarkupContent(15, "<svg class=\"header__points-icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\n                    <path d=\"M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\n                ");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "header__points-value");
            builder.AddContent(18, Points.Points.ToString("N0", PtBr));
            builder.CloseElement();
            builder.AddMarkupContent(19, "<span class=\"header__points-label\">créditos</span>");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "casino-notice");
        builder.AddMarkupContent(22, "\n        Os créditos apostados somem se você não retirar a tempo. Jogue por\n        diversão, não pra recuperar o que perdeu.\n");
        // Today is filled by Casino.RefreshTodayAsync, called after the first render and after
        // every bet or cash-out.
        if (Casino.Today is { } hoje)
        {
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "casino-notice__today");
            builder.AddMarkupContent(25, "\n                Hoje: ");
            builder.AddContent(26, hoje.Rounds);
            builder.AddMarkupContent(27, " rodada(s) ·\n                ");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", hoje.Net >= 0 ? "is-up" : "is-down");
            builder.AddContent(30, hoje.Net >= 0 ? "+" : string.Empty);
            builder.AddContent(31, hoje.Net.ToString("N0", PtBr));
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                · limite de perda diária ");
            builder.AddContent(33, hoje.LossLimit.ToString("N0", PtBr));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "slots-layout");

        // --- a máquina ---
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "credits-card crash-machine");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "crash-history");
        // One chip per past crash point, marked high from 2.00x up. Without history a single
        // placeholder chip is shown.
        if (Estado?.History is { Count: > 0 } historico)
        {
            foreach (var saida in historico)
            {
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "crash-history__chip " + (saida >= 2m ? "is-high" : "is-low"));
                builder.AddContent(42, Formatar(saida));
                builder.AddContent(43, "x");
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(44, "<span class=\"crash-history__chip is-low\">sem histórico ainda</span>");
        }
        builder.CloseElement();

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "crash-graph " + GraphClass);
        builder.OpenElement(47, "svg");
        builder.AddAttribute(48, "viewBox", "0 0 100 100");
        builder.AddAttribute(49, "preserveAspectRatio", "none");
        builder.AddAttribute(50, "aria-hidden", "true");
        builder.OpenElement(51, "polyline");
        builder.AddAttribute(52, "class", "crash-graph__curve");
        // Curva recomputes the whole polyline on every render, which happens on each 50ms tick.
        builder.AddAttribute(53, "points", Curva);
        builder.CloseElement();
        builder.CloseElement();

        // Shows the server-side target only while our bet with automatic cash-out is still open.
        if (Estado?.MyBet is { Settled: false, AutoCashout: { } retiraEm })
        {
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "crash-graph__target");
            builder.AddContent(56, "retira em ");
            builder.AddContent(57, Formatar(retiraEm));
            builder.AddContent(58, "x");
            builder.CloseElement();
        }

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "crash-graph__value");
        // Three display modes: no snapshot yet, the betting countdown, or the multiplier with its
        // status text.
        if (Estado is null)
        {
            builder.AddMarkupContent(61, "<span class=\"crash-graph__multi\">—</span>\n                        ");
            builder.AddMarkupContent(62, "<span class=\"crash-graph__state\">conectando</span>");
        }
        else if (Estado.Apostas)
        {
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "crash-graph__multi");
            // Counts down from _apostasAte, which is local. The 50ms redraw moves it even between
            // polls.
            builder.AddContent(65, SegundosParaDecolar.ToString("0.0", PtBr));
            builder.AddContent(66, "s");
            builder.CloseElement();
            builder.AddMarkupContent(67, "<span class=\"crash-graph__state\">apostas abertas</span>");
        }
        else
        {
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "crash-graph__multi");
            builder.AddContent(70, Formatar(MultiplicadorNaTela));
            builder.AddContent(71, "x");
            builder.CloseElement();
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "crash-graph__state");
            builder.AddContent(74, EstadoTexto);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (Estado is { Apostas: true })
        {
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "crash-countdown");
            builder.OpenElement(77, "span");
            // Percentual clamps to 0–1, so a stale _apostasAte or overrun cannot push the bar past
            // 0% or 100%.
            builder.AddAttribute(78, "style", "width: " + Percentual(ProgressoApostas));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "casino-bet");
        foreach (var valor in BetOptions)
        {
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "type", "button");
            builder.AddAttribute(83, "class", "casino-chip " + (_bet == valor ? "is-active" : string.Empty));
            // Chips lock while a bet is open or auto is on, so the amount cannot change mid-round
            // or between automatic bets.
            builder.AddAttribute(84, "disabled", TenhoApostaAberta || _autoAtivo);
            // Each foreach iteration has its own valor, so each chip's lambda sets its own amount.
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _bet = valor; }));
            builder.AddContent(86, valor);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Button priority: cash out when possible, then stop auto, then a disabled "in round"
        // label, then the enter button.
        if (PodeRetirar)
        {
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "type", "button");
            builder.AddAttribute(89, "class", "casino-play crash-play--out");
            builder.AddAttribute(90, "disabled", _ocupado);
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Retirar));
            builder.AddMarkupContent(92, "\n                    Retirar · ");
            builder.AddContent(93, PotencialGanho.ToString("N0", PtBr));
            builder.AddMarkupContent(94, " créditos\n                ");
            builder.CloseElement();
        }
        else if (_autoAtivo)
        {
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "type", "button");
            builder.AddAttribute(97, "class", "casino-play crash-play--stop");
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PararAuto()));
            builder.AddMarkupContent(99, "\n                    Parar automático\n                ");
            builder.CloseElement();
        }
        else if (TenhoApostaAberta)
        {
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "type", "button");
            builder.AddAttribute(102, "class", "casino-play");
            builder.AddAttribute(103, "disabled", true);
            builder.AddMarkupContent(104, "\n                    Na rodada · ");
            // Shows the selected chip. Chips are disabled while the bet is open, so it cannot
            // change under this label.
            builder.AddContent(105, _bet);
            builder.AddMarkupContent(106, " créditos\n                ");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "type", "button");
            builder.AddAttribute(109, "class", "casino-play");
            // Entering is allowed only in the betting phase of a known state and when no other
            // request is running.
            builder.AddAttribute(110, "disabled", _ocupado || Estado is null || !Estado.Apostas);
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apostar));
            builder.AddContent(112, Estado is { Apostas: true } ? $"Entrar · {_bet} créditos" : "Aguarde a próxima rodada");
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(113, "p");
            builder.AddAttribute(114, "class", "auth-form__error");
            builder.AddContent(115, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        // --- o automático ---
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "credits-card");
        builder.AddMarkupContent(118, "<h2 class=\"credits-card__title\">Automático</h2>\n            ");
        builder.AddMarkupContent(119, "<p class=\"credits-card__hint\">\n                Você escolhe em quanto sair. O app não precisa nem estar na frente.\n            </p>\n\n            ");

        builder.OpenElement(120, "label");
        builder.AddAttribute(121, "class", "account-checkbox auto-check");
        builder.OpenElement(122, "input");
        builder.AddAttribute(123, "type", "checkbox");
        builder.AddAttribute(124, "checked", _autoRetirar);
        builder.AddAttribute(125, "disabled", TravadoDuranteAuto);
        // A checkbox change carries a bool. A null value counts as unchecked.
        builder.AddAttribute(126, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _autoRetirar = (bool?)e.Value ?? false; }));
        builder.CloseElement();
        builder.AddMarkupContent(127, "\n                Retirar sozinho ao chegar em\n            ");
        builder.CloseElement();

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "auto-field");
        builder.OpenElement(130, "input");
        builder.AddAttribute(131, "class", "auto-field__input");
        builder.AddAttribute(132, "type", "text");
        builder.AddAttribute(133, "inputmode", "decimal");
        // Bound to the raw text rather than _alvo, so partial input such as "2," stays as typed
        // while _alvo is briefly null.
        builder.AddAttribute(134, "value", _alvoTexto);
        builder.AddAttribute(135, "disabled", !_autoRetirar || TravadoDuranteAuto);
        builder.AddAttribute(136, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, AlvoDigitado));
        builder.CloseElement();
        builder.AddMarkupContent(137, "<span class=\"auto-field__suffix\">x</span>");
        builder.CloseElement();

        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "auto-field__presets");
        foreach (var preset in Presets)
        {
            builder.OpenElement(140, "button");
            builder.AddAttribute(141, "type", "button");
            // Decimal equality ignores scale, so a target of 2.00 typed by hand still highlights
            // the 2x preset.
            builder.AddAttribute(142, "class", "casino-chip " + (_alvo == preset ? "is-active" : string.Empty));
            builder.AddAttribute(143, "disabled", !_autoRetirar || TravadoDuranteAuto);
            builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DefinirAlvo(preset)));
            builder.AddContent(145, Formatar(preset));
            builder.AddContent(146, "x");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_alvo is { } alvo && _autoRetirar)
        {
            builder.OpenElement(147, "p");
            builder.AddAttribute(148, "class", "auto-hint");
            builder.AddMarkupContent(149, "\n                    Aposta de ");
            builder.AddContent(150, _bet);
            builder.AddMarkupContent(151, " paga\n                    ");
            builder.OpenElement(152, "strong");
            // Preview of the payout at the target, floored. Example: bet 100 at 1.5x shows 150.
            builder.AddContent(153, (int)Math.Floor(_bet * alvo));
            builder.AddMarkupContent(154, " créditos");
            builder.CloseElement();
            builder.AddMarkupContent(155, "\n                    se a rodada chegar lá.\n                ");
            builder.CloseElement();
        }

        builder.OpenElement(156, "label");
        builder.AddAttribute(157, "class", "account-checkbox auto-check");
        builder.OpenElement(158, "input");
        builder.AddAttribute(159, "type", "checkbox");
        builder.AddAttribute(160, "checked", _autoApostar);
        builder.AddAttribute(161, "disabled", TravadoDuranteAuto);
        builder.AddAttribute(162, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AutoApostarMudou));
        builder.CloseElement();
        builder.AddMarkupContent(163, "\n                Entrar sozinho em toda rodada\n            ");
        builder.CloseElement();

        if (_autoApostar)
        {
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "auto-field");
            builder.OpenElement(166, "input");
            builder.AddAttribute(167, "class", "auto-field__input");
            builder.AddAttribute(168, "type", "text");
            builder.AddAttribute(169, "inputmode", "numeric");
            builder.AddAttribute(170, "placeholder", "sem limite");
            builder.AddAttribute(171, "value", _rodadasTexto);
            builder.AddAttribute(172, "disabled", TravadoDuranteAuto);
            builder.AddAttribute(173, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, RodadasDigitado));
            builder.CloseElement();
            builder.AddMarkupContent(174, "<span class=\"auto-field__suffix\">rodadas</span>");
            builder.CloseElement();

            // The start button appears only while auto is off and stays disabled until a valid
            // target exists.
            if (!_autoAtivo)
            {
                builder.OpenElement(175, "button");
                builder.AddAttribute(176, "type", "button");
                builder.AddAttribute(177, "class", "casino-play");
                builder.AddAttribute(178, "style", "margin-top: var(--space-2);");
                builder.AddAttribute(179, "disabled", _alvo == null);
                builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LigarAuto));
                builder.AddMarkupContent(181, "\n                        Ligar automático\n                    ");
                builder.CloseElement();
            }
        }

        // Stats stay visible after auto stops, as long as at least one round was counted.
        if (_autoAtivo || _autoFeitas > 0)
        {
            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "auto-stats");

            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "auto-stats__row");
            builder.AddMarkupContent(186, "<span>Rodadas</span>\n                        ");
            builder.OpenElement(187, "strong");
            builder.AddContent(188, _autoFeitas);
            builder.AddContent(189, _rodadasLimite is { } limite ? $" de {limite}" : string.Empty);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "auto-stats__row");
            builder.AddMarkupContent(192, "<span>Saldo desde que ligou</span>\n                        ");
            builder.OpenElement(193, "strong");
            builder.AddAttribute(194, "class", _autoSaldo >= 0 ? "is-up" : "is-down");
            builder.AddContent(195, _autoSaldo >= 0 ? "+" : string.Empty);
            builder.AddContent(196, _autoSaldo.ToString("N0", PtBr));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // Reason for the last automatic stop. PararAuto without an argument clears it.
        if (_autoAviso is not null)
        {
            builder.OpenElement(197, "p");
            builder.AddAttribute(198, "class", "auto-hint auto-hint--stop");
            builder.AddContent(199, _autoAviso);
            builder.CloseElement();
        }

        builder.AddMarkupContent(200, "<p class=\"auto-note\">\n                A rodada é a mesma pra todo mundo e não para nunca · são 8\n                segundos de aposta, o voo, e 5 segundos mostrando o resultado.\n                A retirada automática é decidida pelo servidor, no\n                multiplicador exato que você pediu. Se explodir antes do seu\n                número, perde igual.\n            </p>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes before starting the loops, so the first snapshot from ConsultarAsync reaches
    /// AoMudarEstado. Both loops are fire-and-forget and end only through _cts.
    /// </summary>
    protected override void OnInitialized()
    {
        Crash.OnChange += AoMudarEstado;
        Points.OnChange += StateHasChanged;
        Casino.OnChange += StateHasChanged;
        _cts = new CancellationTokenSource();
        _ = ConsultarAsync(_cts.Token);
        _ = DesenharAsync(_cts.Token);
    }

    /// <summary>
    /// The daily summary is loaded once after the first render. Later refreshes follow each bet and
    /// cash-out.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Casino.RefreshTodayAsync(Auth);
        }
    }

    /// <summary>
    /// Two fixed decimals with a comma. Example: 1.5 becomes "1,50".
    /// </summary>
    private static string Formatar(decimal valor) => valor.ToString("0.00", PtBr);
    /// <summary>
    /// Example: 0.375 becomes "37.5%". Values outside 0–1 are clamped first.
    /// </summary>
    private static string Percentual(double fracao) => (Math.Clamp(fracao, 0, 1) * 100).ToString("0.#", Inv) + "%";

    // chega aqui o snapshot novo: cada rodada nova zera o multiplicador na tela.
    private void AoMudarEstado()
    {
        // Captures the state once so every step below works on the same snapshot.
        var estado = Estado;
        if (estado is null)
        {
            return;
        }

        // New round: the multiplier goes back to 1 and the last error is cleared. Display state of
        // the previous round does not carry over.
        if (estado.RoundId != _rodadaNaTela)
        {
            _rodadaNaTela = estado.RoundId;
            _naTela = 1m;
            _error = null;
        }

        var agora = DateTime.UtcNow;
        // The countdown target is recomputed from each snapshot's remaining seconds. Example:
        // BetSeconds 5.2 sets the end to now plus 5.2s.
        _apostasAte = agora.AddSeconds((double)estado.BetSeconds);

        // Re-anchors the projection at the server value. Since _naTela only rises, a server value
        // below the projected one leaves the display where it is until the projection passes it
        // again.
        _multiBase = estado.Multiplier;
        _multiBaseEm = agora;
        if (estado.Multiplier > _naTela)
        {
            _naTela = estado.Multiplier;
        }

        // o que a camada do Crash já fez tem que estar no saldo antes do AUTO
        // contabilizar, senão o Net da sessão nasce defasado da rodada anterior.
        if (estado.Balance is { } saldo)
        {
            Points.ApplyExternalCredit(saldo);
        }

        ContabilizarAuto(estado);

        StateHasChanged();
    }

    private async Task ConsultarAsync(CancellationToken token)
    {
        // Counts consecutive failures. Any successful refresh resets it to zero.
        var falhas = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var erro = await Crash.RefreshAsync(Auth);
                if (erro is null)
                {
                    falhas = 0;
                    // Automatic betting is attempted only right after a successful refresh, so it
                    // decides on a fresh snapshot.
                    await TentarApostarSozinhoAsync();
                }
                else
                {
                    // depois de 8 falhas seguidas o auto desliga sozinho e a
                    // pessoa vê o motivo.
                    if (++falhas >= 8)
                    {
                        _error = erro;
                        PararAuto(erro);
                        // The loop runs outside the render flow, so the re-render goes through
                        // InvokeAsync.
                        await InvokeAsync(StateHasChanged);
                    }
                }

                // The interval is re-read each pass, so polling speeds up as soon as a flight with
                // our open bet begins. Cancellation throws here, and the catch below ends the
                // loop.
                await Task.Delay(PassoAtual, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // quem tem aposta aberta vai mais rápido pra reagir na hora, quem só
    // assiste vai mais leve.
    private int PassoAtual => Estado is { Voando: true } ? (TenhoApostaAberta ? PassoComApostaMs : PassoVoandoMs) : PassoParadoMs;

    // a curva local: anda no relógio a partir do último multiplicador do servidor,
    // 1.1^segundos.
    private async Task DesenharAsync(CancellationToken token)
    {
        // WaitForNextTickAsync throws on cancellation, so the loop ends through the catch below.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(PassoTelaMs));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                var estado = Estado;
                if (estado is { Voando: true })
                {
                    // Projects 1.1 to the power of seconds since the anchor. Example: base 1.50,
                    // 2s later gives 1.50 × 1.21 = 1.815.
                    var decorrido = (DateTime.UtcNow - _multiBaseEm).TotalSeconds;
                    var agora = (decimal)((double)_multiBase * Math.Pow(Crescimento, decorrido));
                    if (agora > _naTela)
                    {
                        _naTela = agora;
                    }
                }

                // Renders on every tick even when not flying, which keeps the betting countdown
                // and its bar moving.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // o alvo é digitado como texto pra aceitar vírgula decimal.
    private string _alvoTexto = "2,00";

    // vem vazio de propósito: campo vazio = sem limite, a rodada corre até a pessoa parar.
    private string _rodadasTexto = string.Empty;

    private static readonly decimal[] Presets = [1.5m, 2m, 3m, 5m, 10m];

    // piso e teto da retirada automática.
    private const decimal AlvoMinimo = 1.01m;
    /// <summary>
    /// Bounds for a typed target. AlvoDigitado returns null outside them.
    /// </summary>
    private const decimal AlvoMaximo = 99m;

    private void AlvoDigitado(ChangeEventArgs e)
    {
        _alvoTexto = e.Value?.ToString() ?? string.Empty;

        // a vírgula vira ponto antes de ler, senão "2,00" viraria 200.
        var fracao = _alvoTexto.Replace(',', '.');
        // Example: "2,5" becomes 2.5; "1,234" becomes 1.23 after rounding; "1,005" and "150" fall
        // outside the bounds and give null.
        _alvo = decimal.TryParse(fracao, NumberStyles.Number, Inv, out var multiplicador)
            && multiplicador >= AlvoMinimo
            && multiplicador <= AlvoMaximo
            ? Math.Round(multiplicador, 2)
            : null;
    }

    /// <summary>
    /// Keeps the text box in step with the preset, so the field shows "3,00" after the 3x chip.
    /// </summary>
    private void DefinirAlvo(decimal valor)
    {
        _alvo = valor;
        _alvoTexto = Formatar(valor);
    }

    // vazio ou inválido vira "sem teto".
    private void RodadasDigitado(ChangeEventArgs e)
    {
        _rodadasTexto = e.Value?.ToString() ?? string.Empty;
        // Examples: "10" gives 10; "0", "-3", "abc" or an empty field give no limit.
        _rodadasLimite = int.TryParse(_rodadasTexto, out var n) && n > 0 ? n : null;
    }

    // Ligar a entrada sozinha liga também a retirada automática; desligar para o
    // automático.
    private void AutoApostarMudou(ChangeEventArgs e)
    {
        // Checking the box only reveals the settings and forces automatic cash-out on; betting
        // alone starts in LigarAuto.
        _autoApostar = (bool?)e.Value ?? false;
        if (_autoApostar)
        {
            _autoRetirar = true;
            return;
        }
        // Unchecking stops auto with no reason, which also clears any earlier stop message.
        PararAuto();
    }

    /// <summary>
    /// Starting needs a valid target. It forces cash-out on and resets the counters, balance and
    /// message for a new session.
    /// </summary>
    private void LigarAuto()
    {
        if (_alvo == null)
        {
            _error = "Escolha em quanto retirar antes de ligar o automático.";
            return;
        }
        _autoAtivo = true;
        _autoRetirar = true;
        _autoFeitas = 0;
        _autoSaldo = 0;
        _autoAviso = null;
        _error = null;
    }

    /// <summary>
    /// A no-op when auto is already off, so a later call cannot overwrite the message of the stop
    /// that happened.
    /// </summary>
    private void PararAuto(string? motivo = null)
    {
        if (!_autoAtivo)
        {
            return;
        }
        _autoAtivo = false;
        _autoAviso = motivo;
    }

    // uma vez por rodada: soma o resultado desde que o AUTO ligou e, se achar o
    // teto ou faltar saldo, corta. Com AUTO desligado a rodada só aparece no total.
    private void ContabilizarAuto(CrashState estado)
    {
        // Only settled bets count. An open bet, or a round we did not join, changes nothing.
        var minha = estado.MyBet;
        if (minha is not { Settled: true })
        {
            return;
        }
        // snapshot mais de uma vez durante a mesma rodada conta uma vez só.
        if (estado.RoundId == _ultimaRodadaContada)
        {
            return;
        }
        _ultimaRodadaContada = estado.RoundId;

        // Example: bet 50 cashed out at 2x pays 100 and adds +50. With a payout of 0 the same bet
        // adds -50.
        _autoSaldo += minha.Payout - minha.Bet;

        if (!_autoAtivo)
        {
            return;
        }
        // Only rounds finished while auto is on count toward the limit and the stop checks.
        _autoFeitas++;
        // Stops once the count reaches the limit. Example: limit 5 stops right after the fifth
        // settled round.
        if (_rodadasLimite is { } teto && _autoFeitas >= teto)
        {
            PararAuto($"Parou sozinho: {teto} rodadas concluídas.");
            return;
        }
        // Checks the balance against the next bet. The balance was already updated in
        // AoMudarEstado before this call.
        if (Points.Points < _bet)
        {
            PararAuto("Parou sozinho: créditos insuficientes pra próxima aposta.");
        }
    }

    // Com o automático ligado, entra uma vez em cada rodada de apostas. A chave por
    // id da rodada impede repetir a mesma aposta enquanto o estado do Crash aguarda.
    private async Task TentarApostarSozinhoAsync()
    {
        // Bets only when auto is on, no request is running, the round is taking bets, and we have
        // no bet in it yet.
        if (!_autoAtivo || _ocupado || Estado is not { Apostas: true } estado || estado.MyBet is not null)
        {
            return;
        }
        if (estado.RoundId == _ultimaRodadaApostada)
        {
            return;
        }
        if (_alvo == null)
        {
            return;
        }
        // The key is set before the call, so a poll during a slow or failed request does not retry
        // the same round.
        _ultimaRodadaApostada = estado.RoundId;
        await EntrarAsync();
    }

    private Task Apostar() => EntrarAsync();

    // com a retirada automática ligada, o alvo vai junto na aposta.
    private async Task EntrarAsync()
    {
        if (_ocupado)
        {
            return;
        }

        _ocupado = true;
        _error = null;

        // The target goes with the bet only when automatic cash-out is on. Without it, the open
        // bet has no AutoCashout and the manual button appears in flight.
        var erro = await Crash.BetAsync(Auth, _bet, _autoRetirar ? _alvo : null);

        // Released before the error is handled, so a new attempt is possible on the next poll or
        // click.
        _ocupado = false;

        if (erro is not null)
        {
            _error = erro;
            // Any bet error also stops auto, with the error shown as the reason.
            PararAuto(erro);
        }

        await InvokeAsync(StateHasChanged);
        // The daily summary refresh is not awaited, so this handler finishes without waiting for
        // it.
        _ = Casino.RefreshTodayAsync(Auth);
    }

    // retirada antecipada e opcional: o jogador pode deixar a aposta correr até
    // o fim do voo sem nunca apertar o botão.
    private async Task Retirar()
    {
        if (_ocupado)
        {
            return;
        }

        _ocupado = true;

        // No amount is sent; the service settles our open bet of the current round.
        var erro = await Crash.CashoutAsync(Auth);

        _ocupado = false;

        if (erro is not null)
        {
            // A failed cash-out leaves auto running and only shows the error.
            _error = erro;
        }

        await InvokeAsync(StateHasChanged);
        _ = Casino.RefreshTodayAsync(Auth);
    }

    // a curva inteira até o ponto em que a rodada parou (ou até o multiplicador
    // corrente, no meio do voo). 40 pontos bastam pra ela parecer lisa no SVG.
    private string Curva
    {
        get
        {
            // Draws with the shown multiplier, which is the exact crash point once the round has
            // exploded.
            var alvo = (double)MultiplicadorNaTela;
            if (Estado is not { Apostas: false } || alvo <= 1.0001)
            {
                // Flat baseline during betting, before the first snapshot, or while the multiplier
                // is still at 1.
                return "0,100 100,100";
            }

            var sb = new System.Text.StringBuilder();
            const int pontos = 40;
            for (var i = 0; i <= pontos; i++)
            {
                var fracao = (double)i / pontos;
                // Exponential in x, matching the shape of the flight. Example: for a target of 2
                // at x = 0.5, y = √2 ≈ 1.414.
                var y = Math.Pow(alvo, fracao);
                // Maps 1 to the bottom (100) and the target to the top (0), because SVG y grows
                // downward. The example above lands at 58.6.
                var valor = 100 - ((y - 1) / (alvo - 1) * 100);
                if (i > 0)
                {
                    sb.Append(' ');
                }
                // Invariant culture keeps the dot decimal that SVG point lists need, with the
                // comma only as the x,y separator.
                sb.Append((fracao * 100).ToString("0.#", Inv));
                sb.Append(',');
                sb.Append(valor.ToString("0.#", Inv));
            }
            return sb.ToString();
        }
    }

    public void Dispose()
    {
        // Switches auto off before cancelling, so no new automatic bet starts while the loops wind
        // down.
        _autoAtivo = false;
        _cts?.Cancel();
        _cts?.Dispose();
        Crash.OnChange -= AoMudarEstado;
        Points.OnChange -= StateHasChanged;
        Casino.OnChange -= StateHasChanged;
    }
}
