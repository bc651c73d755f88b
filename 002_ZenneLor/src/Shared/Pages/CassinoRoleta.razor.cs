/*
 * Renders the prize wheel page by hand through a RenderTreeBuilder: the balance, the spinning
 * disc, the spin counters, the buttons and the prize table. The disc SVG is built once into a
 * static string from Segmentos and Casas. A spin only changes a CSS angle variable on the disc.
 * Girar first asks WheelService for the result, then picks an angle that puts a slice with that
 * prize id under the pointer, waits for the animation, and only then applies the new balance and
 * status. Wheel and Points change events re-render the page, but wheel updates are ignored while a
 * spin runs; both subscriptions are taken in OnInitialized and dropped in Dispose.
 */
using System.Globalization;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Pages;

/// <summary>Jogo · Roleta: gira pro prêmio e o resultado já vira recompensa de verdade.</summary>
[Route("/cassino/roleta")]
public class CassinoRoleta : ComponentBase, IDisposable
{
    /// <summary>
    /// Auth is never read here; it is only passed along to each WheelService call (RefreshAsync,
    /// SpinAsync, ApplyResultAsync).
    /// </summary>
    [Inject] private PointsService Points { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private WheelService Wheel { get; set; } = default!;

    /// <summary>
    /// Used only for text the user reads, so numbers get Brazilian separators: a balance of 1234
    /// shows as "1.234" and 2.5 hours as "2,5".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    // As 16 casas, na ordem em que aparecem no giro (começa no topo e gira no sentido
    // horário).
    private static readonly int[] Segmentos = [1, 2, 8, 1, 3, 9, 1, 4, 2, 10, 1, 5, 2, 6, 1, 7];

    // fundo, cor do número, número, legenda · “LOJA”, “IMPULSO” e “TAREFA” vão embaixo do número.
    private static readonly Dictionary<int, (string Fundo, string Texto, string Rotulo, string? Legenda)> Casas = new()
    {
        [1]  = ("#2a1f3d", "#efeaf7", "25", null),
        [2]  = ("#3a2a57", "#efeaf7", "50", null),
        [3]  = ("#4b3573", "#ffffff", "75", null),
        [4]  = ("#5d3f94", "#ffffff", "100", null),
        [5]  = ("#7a47b8", "#ffffff", "150", null),
        [6]  = ("#c0409e", "#ffffff", "250", null),
        [7]  = ("#ffc233", "#2a1a00", "500", null),
        [8]  = ("#0f8f7e", "#ffffff", "-10%", "LOJA"),
        [9]  = ("#e0601c", "#ffffff", "2h", "IMPULSO"),
        [10] = ("#2c9a4b", "#ffffff", "1", "TAREFA"),
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Segmentos and Casas; moved
    /// above them, MontarRoda would read null arrays.
    /// </summary>
    private static readonly string RodaSvg = MontarRoda();

    /// <summary>
    /// Display text only. The prize itself comes from Wheel.SpinAsync, and nothing on this page
    /// draws from these figures. The listed chances add up to 100%.
    /// </summary>
    private static readonly (string Nome, string Chance)[] Chances =
    [
        ("500 créditos", "0,4%"), ("250 créditos", "0,9%"), ("150 créditos", "2,2%"),
        ("100 créditos", "5%"), ("2h de impulso", "4,5%"), ("10% na Loja", "6%"),
        ("75 créditos", "8,5%"), ("1 tarefa grátis", "1%"),
        ("50 créditos", "21,5%"), ("25 créditos", "50%"),
    ];

    /// <summary>
    /// Shared by every instance and used only for cosmetic choices: which matching slice to land on
    /// and how far from its centre.
    /// </summary>
    private static readonly Random Sorteio = new();
    /// <summary>
    /// Full turns added on every spin, so each animation travels at least 6 × 360 = 2160° before
    /// reaching the target.
    /// </summary>
    private const int Voltas = 6;

    /// <summary>
    /// Null until the first refresh arrives through AtualizarStatus. While it is null the counters
    /// are hidden and both spin buttons are unavailable.
    /// </summary>
    private WheelStatus? _status;
    /// <summary>
    /// Only ever grows and is never wrapped back to 0-360, so each new spin keeps turning forward
    /// from where the last one stopped.
    /// </summary>
    private double _angulo;
    private bool _spinning;
    private bool _ganhouItem;
    private string? _message;
    private string? _error;

    /// <summary>
    /// Uses the invariant culture so the CSS gets a dot decimal (2171.25 → "2171.25deg"); pt-BR
    /// would emit a comma and break the declaration.
    /// </summary>
    private string DiscStyle =>
        $"--wheel-angle: {_angulo.ToString("0.##", CultureInfo.InvariantCulture)}deg;";

    /// <summary>
    /// The sequence numbers are fixed per call site and let Blazor match elements between renders,
    /// so they must stay constant. Inside the prize-table loop, the same numbers 85–93 are reused
    /// for every row.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tasks-page");

        // cabeçalho: voltar, título e saldo
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tasks-page__header");
        builder.AddMarkupContent(4, "<div><a class=\"game-back\" href=\"/cassino\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M15 5l-7 7 7 7\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\r\n                Jogos\r\n            </a>\r\n            <p class=\"empty-state__title\" style=\"margin: var(--space-2) 0 0;\">Roleta de prêmios</p>\r\n            <p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">\r\n                1 giro grátis por dia + 1 a cada 24h assistidas · você também pode comprar giros.\r\n            </p></div>");
        // The balance block is left out entirely until PointsService reports it has loaded.
        if (Points.HasLoaded)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "header__points");
            builder.AddMarkupContent(7, "<svg class=\"header__points-icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\r\n                    <path d=\"M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\r\n                ");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "header__points-value");
            builder.AddContent(10, Points.Points.ToString("N0", PtBr));
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n                ");
            builder.AddMarkupContent(12, "<span class=\"header__points-label\">créditos</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n\r\n    ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "slots-layout");

        // cartão da roleta
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "credits-card wheel-card");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "wheel");
        builder.AddMarkupContent(20, "<span class=\"wheel__pointer\" aria-hidden=\"true\"></span>\r\n\r\n                ");
        builder.OpenElement(21, "div");
        // The is-spinning class is on only between the click and the end of the 4200 ms wait in
        // Girar.
        builder.AddAttribute(22, "class", "wheel__disc " + (_spinning ? "is-spinning" : ""));
        builder.AddAttribute(23, "style", DiscStyle);
        // The same prebuilt SVG string is inserted raw on every render; only the style attribute
        // above changes between spins.
        builder.AddContent(24, new MarkupString(RodaSvg));
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n\r\n                ");
        builder.AddMarkupContent(26, "<span class=\"wheel__hub\" aria-hidden=\"true\">🍀</span>");
        builder.CloseElement();

        // _message is set only after the animation delay, so the result never shows while the disc
        // is still turning.
        if (_message != null)
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "casino-result is-win");
            builder.AddContent(29, _message);
            builder.CloseElement();
            // The inventory link appears only for prizes reported as ItemGranted; credit prizes
            // show just the "+label" text.
            if (_ganhouItem)
                builder.AddMarkupContent(30, "<a class=\"wheel-inv-link\" href=\"/inventario\">Ver no Inventário →</a>");
        }

        // giros guardados e progresso pro próximo
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "wheel-spins");
        var status = _status;
        if (status != null)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "wheel-spins__count");
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "wheel-spins__value");
            builder.AddContent(37, status.FreeAvailable);
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n                        ");
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "wheel-spins__label");
            builder.AddContent(41, status.FreeAvailable == 1 ? "giro guardado" : "giros guardados");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "wheel-spins__progress");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "wheel-spins__bar");
            builder.OpenElement(46, "span");
            // Percentual clamps the fraction, so a Progress outside 0–1 still yields a bar width
            // between 0% and 100%.
            builder.AddAttribute(47, "style", "width: " + Percentual(status.Progress));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                        ");
            builder.OpenElement(49, "p");
            builder.AddAttribute(50, "class", "wheel-spins__hint");
            // Zero or negative hours remaining count as a spin already earned.
            if (status.HoursToNext <= 0)
            {
                builder.AddMarkupContent(51, "Próximo giro liberado.");
            }
            else
            {
                builder.AddMarkupContent(52, "\r\n                                    Faltam ");
                builder.AddContent(53, status.HoursToNext.ToString("0.#", PtBr));
                builder.AddMarkupContent(54, "h assistidas pro próximo giro grátis.\r\n                                ");
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // situação do giro de hoje
        status = _status;
        if (status != null)
        {
            builder.OpenElement(55, "p");
            builder.AddAttribute(56, "class", "wheel-hoje " + (status.HasFree ? "is-livre" : ""));
            // The checks run in priority order: today's free spin, then saved spins, then "used
            // today", and finally the fallback "no free spin yet".
            if (status.GiroDoDia)
                builder.AddContent(57, "Seu giro grátis de hoje está liberado!");
            else if (status.FreeAvailable > 0)
                builder.AddContent(58, status.FreeAvailable == 1
                    ? "Giro do dia já usado · você ainda tem 1 giro guardado."
                    : $"Giro do dia já usado · você ainda tem {status.FreeAvailable} giros guardados.");
            else if (status.UsouHoje)
                builder.AddContent(59, "Você já usou o giro grátis de hoje · volte amanhã.");
            else
                builder.AddContent(60, "Sem giro grátis por enquanto · continue assistindo.");
            builder.CloseElement();
        }

        // botões
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "wheel-botoes");
        // The free-spin button exists only when HasFree is set; Girar(false) asks the service for
        // a non-paid spin.
        if (_status != null && _status.HasFree)
        {
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "class", "casino-play");
            builder.AddAttribute(66, "disabled", _spinning);
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Girar(false)));
            builder.AddContent(68, _spinning ? "Girando…" : _status.GiroDoDia ? "Girar · giro do dia" : "Girar · giro guardado");
            builder.CloseElement();
        }

        // When a free spin exists, the buy button gets the secondary casino-play--compra style. It
        // also stops showing "Girando…", because the free button shows that label instead.
        var temGratis = _status != null && _status.HasFree;
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "button");
        builder.AddAttribute(71, "class", "casino-play " + (temGratis ? "casino-play--compra" : ""));
        // Stays disabled until the first status arrives, matching the early return in Girar.
        builder.AddAttribute(72, "disabled", _spinning || _status == null);
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Girar(true)));
        // The cost falls back to 50 credits in the label while the status has not loaded.
        builder.AddContent(74, _spinning && !temGratis
            ? "Girando…"
            : $"Comprar giro · {_status?.Cost ?? 50} créditos");
        builder.CloseElement();
        builder.CloseElement();

        // The error text appears only after SpinAsync returns an error; starting a new spin clears
        // it.
        if (_error != null)
        {
            builder.OpenElement(75, "p");
            builder.AddAttribute(76, "class", "auth-form__error");
            builder.AddContent(77, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(78, "\r\n\r\n        ");

        // tabela de prêmios
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "credits-card paytable");
        builder.AddMarkupContent(81, "<h2 class=\"credits-card__title\">O que pode cair</h2>\r\n            ");
        builder.AddMarkupContent(82, "<p class=\"credits-card__hint\">Todo giro paga alguma coisa · o mínimo é 25 créditos.</p>\r\n\r\n            ");

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "paytable__list");
        // Rows appear in the same order as the Chances array, not sorted by odds or value.
        foreach (var (nome, chance) in Chances)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "paytable__row");
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "paytable__prize paytable__prize--wide");
            builder.AddContent(89, nome);
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n                        ");
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class", "paytable__multi");
            builder.AddContent(93, chance);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n\r\n            ");

        builder.OpenElement(95, "p");
        builder.AddAttribute(96, "class", "paytable__note");
        builder.AddMarkupContent(97, "\r\n                Todo dia tem 1 giro grátis (vira à meia-noite de Brasília), e cada\r\n                24h assistidas valem mais 1 giro guardado, pra usar quando quiser. A\r\n                qualquer hora, um giro avulso custa ");
        // The same 50-credit fallback as the buy button, so the note and the button agree before
        // the status loads.
        builder.AddContent(98, _status?.Cost ?? 50);
        builder.AddMarkupContent(99, " créditos.\r\n                O que não é crédito vai pro ");
        builder.AddMarkupContent(100, "<a href=\"/inventario\">Inventário</a>:\r\n                o cupom vence em 24h e o impulso não acumula, então se você já\r\n                tiver um guardado o prêmio vira créditos.\r\n            ");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the slots-layout container and then the page root opened at the top.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Both handlers are attached for the component's lifetime. Dispose must remove exactly these
    /// two, or the services would keep calling a disposed page.
    /// </summary>
    protected override void OnInitialized()
    {
        Wheel.OnChange += AtualizarStatus;
        // Balance changes re-render directly. Unlike wheel updates, they are not held back during
        // a spin.
        Points.OnChange += StateHasChanged;
    }

    /// <summary>
    /// The refresh starts after the first render, so the page first appears without a status. The
    /// loaded status reaches _status only through Wheel.OnChange → AtualizarStatus, or at the end
    /// of Girar.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await Wheel.RefreshAsync(Auth);
    }

    private void AtualizarStatus()
    {
        // Skipping updates mid-spin keeps the counters from changing before the disc stops; Girar
        // copies Wheel.Status itself once it is done.
        if (_spinning) return;
        _status = Wheel.Status;
        StateHasChanged();
    }

    /// <summary>
    /// Example: 0.456 → "45.6%"; 1.3 is clamped to 1 → "100%". The invariant culture keeps the dot
    /// that CSS needs.
    /// </summary>
    private static string Percentual(double fracao) =>
        (Math.Clamp(fracao, 0, 1) * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    // ---------------------------------------------------------------- roleta

    private static string MontarRoda()
    {
        // Every coordinate goes into SVG attributes, so it is formatted with a dot decimal and at
        // most two places.
        var inv = CultureInfo.InvariantCulture;
        string N(double n) => n.ToString("0.##", inv);

        // 360 / 16 = 22.5° per slice.
        var fatia = 360d / Segmentos.Length;
        var sb = new System.Text.StringBuilder();

        sb.Append("<svg class=\"wheel__svg\" viewBox=\"0 0 320 320\" aria-hidden=\"true\">");
        sb.Append("<defs>");
        sb.Append("<linearGradient id=\"wheel-aro\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"1\"><stop offset=\"0\" stop-color=\"#ffe08a\"/><stop offset=\".5\" stop-color=\"#c9901f\"/><stop offset=\"1\" stop-color=\"#7d5410\"/></linearGradient>");
        sb.Append("<radialGradient id=\"wheel-brilho\"><stop offset=\".55\" stop-color=\"#fff\" stop-opacity=\"0\"/><stop offset=\"1\" stop-color=\"#000\" stop-opacity=\".28\"/></radialGradient>");
        sb.Append("</defs>");

        // A gold rim disc at radius 158 and a dark backdrop at 145. The slices (142) sit inside
        // the backdrop, and the lights (151.5) sit on the rim between 145 and 158.
        sb.Append($"<circle cx=\"{N(160)}\" cy=\"{N(160)}\" r=\"158\" fill=\"url(#wheel-aro)\"/>");
        sb.Append($"<circle cx=\"{N(160)}\" cy=\"{N(160)}\" r=\"145\" fill=\"#120c19\"/>");

        // Each slice is a wedge from the centre to the arc at radius 142, with sweep-flag 1 so the
        // arc runs clockwise. For i = 0 it goes from (160, 18) at 0° to the 22.5° point.
        for (int i = 0; i < Segmentos.Length; i++)
        {
            var casa = Casas[Segmentos[i]];
            var (x0, y0) = Ponto(i * fatia, 142);
            var (x1, y1) = Ponto((i + 1) * fatia, 142);
            sb.Append($"<path d=\"M{N(160)} {N(160)} L{N(x0)} {N(y0)} A{N(142)} {N(142)} 0 0 1 {N(x1)} {N(y1)} Z\" fill=\"{casa.Fundo}\" stroke=\"#120c19\" stroke-width=\"1.5\"/>");
        }
        // The shading overlay is drawn after the slices but before the labels, so it darkens the
        // wedge edges but not the text.
        sb.Append($"<circle cx=\"{N(160)}\" cy=\"{N(160)}\" r=\"{N(142)}\" fill=\"url(#wheel-brilho)\"/>");

        // Each label group is rotated about the centre to its slice middle (i = 0 → 11.25°). The
        // text is then placed as if the slice pointed straight up.
        for (int i = 0; i < Segmentos.Length; i++)
        {
            var casa = Casas[Segmentos[i]];
            var meio = (i * fatia + fatia / 2).ToString("0.##", inv);
            sb.Append($"<g transform=\"rotate({meio} {N(160)} {N(160)})\" fill=\"{casa.Texto}\" text-anchor=\"middle\">");
            // y = 53 puts a plain number 107 units above the centre. Slices with a caption move
            // the number up to 47 so the caption fits at 58.
            sb.Append($"<text x=\"{N(160)}\" y=\"{(casa.Legenda == null ? "53" : "47")}\" class=\"wheel__numero\">{casa.Rotulo}</text>");
            if (casa.Legenda != null)
                sb.Append($"<text x=\"{N(160)}\" y=\"58\" class=\"wheel__legenda\">{casa.Legenda}</text>");
            sb.Append("</g>");
        }

        // 32 lights at half-slice spacing (11.25°), so every second one lands on a slice boundary.
        // The is-par class alternates between them.
        for (int l = 0; l < Segmentos.Length * 2; l++)
        {
            var (x, y) = Ponto(l * fatia / 2, 151.5);
            sb.Append($"<circle class=\"wheel__luz {(l % 2 == 0 ? "is-par" : "")}\" cx=\"{N(x)}\" cy=\"{N(y)}\" r=\"3\"/>");
        }
        sb.Append("</svg>");
        return sb.ToString();

        // raio a partir do centro, com 0° no topo e crescendo pra direita
        static (double X, double Y) Ponto(double graus, double raio)
        {
            // Subtracting 90° moves 0° to the top. Because SVG y grows downward, larger angles go
            // clockwise: Ponto(0, 142) = (160, 18) and Ponto(90, 142) = (302, 160).
            var rad = (graus - 90) * Math.PI / 180;
            return (160 + raio * Math.Cos(rad), 160 + raio * Math.Sin(rad));
        }
    }

    // --------------------------------------------------------------- giro

    // Onde a roleta tem que parar pro prêmio certo cair. O disco gira em sentido
    // horário e o ponteiro fica no topo, então pra levar o meio da casa até o
    // ponteiro o disco tem que girar 360° − esse ângulo.
    private static double AnguloPara(int prizeId)
    {
        // Collects every slice index carrying this prize. For example, prize 1 gives slices 0, 3,
        // 6, 10 and 14, and prize 7 gives only 15.
        var casas = Enumerable.Range(0, Segmentos.Length).Where(i => Segmentos[i] == prizeId).ToArray();
        // A prize id that appears on no slice falls back to slice 0, so the disc still stops at a
        // defined place.
        if (casas.Length == 0) casas = new[] { 0 };
        // Picks one matching slice at random, so repeated wins of the same prize don't always stop
        // at the same spot.
        var escolhida = casas[Sorteio.Next(casas.Length)];

        var fatia = 360d / Segmentos.Length;
        // Slice 15, for example: 15 × 22.5 + 11.25 = 348.75°.
        var meio = escolhida * fatia + fatia / 2;
        // Raspando na borda fica ruim: cai em outro prêmio e parece bug. Por isso só
        // chega perto das divisórias e nunca em cima delas.
        var folga = (Sorteio.NextDouble() - 0.5) * fatia * 0.7;

        // With no offset, slice 15 gives 360 − 348.75 = 11.25°. The offset spans ±7.875° (0.35 ×
        // 22.5), inside the slice's half-width of 11.25°, so the pointer always stays inside the
        // chosen slice.
        return 360 - meio + folga;
    }

    /// <summary>
    /// The order matters: the UI is locked and re-rendered first, the server result is awaited, and
    /// only then does the disc move. The balance is applied after the animation, so the win is not
    /// revealed early.
    /// </summary>
    private async Task Girar(bool pago)
    {
        // Both buttons are unavailable before the status loads; this early return covers any click
        // that still gets through.
        if (_status == null) return;
        _error = null;
        _message = null;
        _ganhouItem = false;
        _spinning = true;
        StateHasChanged();

        var (result, error) = await Wheel.SpinAsync(Auth, pago);

        // On error the disc never moves and no message is set. Blazor re-renders after an
        // EventCallback handler completes, which shows the error and re-enables the buttons.
        if (error != null)
        {
            _spinning = false;
            _error = error;
            return;
        }

        var alvo = AnguloPara(result.PrizeId);
        // Rounds the current angle down to whole turns, then adds 6 turns and the target. The new
        // angle therefore lands exactly on alvo modulo 360 and is always larger than the old one.
        // Example: 2171.25 → 2160 + 2160 + alvo.
        var giros = Math.Floor(_angulo / 360) * 360;
        _angulo = giros + Voltas * 360 + alvo;

        StateHasChanged();
        // Keeps the spinning state, result text and new balance held back for 4200 ms while the
        // disc animates.
        await Task.Delay(TimeSpan.FromMilliseconds(4200));

        _spinning = false;
        // ItemGranted decides both the message form and whether the inventory link is shown.
        _ganhouItem = result.ItemGranted;
        _message = result.ItemGranted
            ? $"{result.Label} · foi pro Inventário!"
            : $"+{result.Label}";

        // The returned balance is applied only now, after the disc has stopped. _status is then
        // read directly, because AtualizarStatus was ignoring updates while the spin ran.
        await Wheel.ApplyResultAsync(Auth, Points, result.Balance);
        _status = Wheel.Status;
        StateHasChanged();
    }

    /// <summary>
    /// Detaches the same two handlers added in OnInitialized.
    /// </summary>
    public void Dispose()
    {
        Wheel.OnChange -= AtualizarStatus;
        Points.OnChange -= StateHasChanged;
    }
}
