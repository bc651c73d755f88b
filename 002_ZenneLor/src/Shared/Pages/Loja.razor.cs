/*
 * Renders the store page as a hand-built Blazor render tree: a balance header, an optional
 * discount-coupon picker, the monthly plan cards, a plan comparison table and the credit packs,
 * followed by a toast and the Pix checkout component. Plan and pack data come from static arrays,
 * while the current plan, the coupons and the balance come from the injected services, whose
 * OnChange events cause re-renders. A buy button calls Assinar or Comprar, which set the shared
 * _assinando flag, ask SubscriptionService.CreateOrderAsync for an order by slug and show the
 * returned message as a toast. Closing the checkout refreshes the subscription and then the
 * inventory.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZenneLor.Models;
using ZenneLor.Services;
using ZenneLor.Shared.Components;

namespace ZenneLor.Shared.Pages;

/// <summary>
/// Loja do ZenneLor — planos mensais (assinatura) e pacotes de créditos.
///
/// Apresentação: hero, cards de plano, tabela comparativa e pacotes com bônus.
///
/// Compra: <see cref="SubscriptionService.CreateOrderAsync"/> cria o pedido e o
/// checkout Pix (<see cref="PixCheckout"/>) é exibido na página.
/// </summary>
[Route("/loja")]
public class Loja : ComponentBase, IDisposable
{
    /// <summary>
    /// The four services are assigned by dependency injection before any lifecycle method runs, so
    /// default! only silences the nullable warning until then.
    /// </summary>
    [Inject] private InventoryService Inventory { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private SubscriptionService Subs { get; set; } = default!;
    [Inject] private PointsService Points { get; set; } = default!;

    /// <summary>
    /// Fixed culture for every number shown: "N0" turns 1500 into "1.500" and "F2" turns 29.90m
    /// into "29,90", whatever the server's or browser's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        new("pt-BR");

    // Cupom de desconto do inventário escolhido para a próxima compra (null = sem).
    private long? _cupom;

    // Plano atual da assinatura (ferro quando não há assinatura).
    private string PlanoAtual => Subs.Current?.Plan ?? "ferro";

    /// <summary>Cupons de desconto disponíveis no inventário do usuário.</summary>
    private List<InventoryItem> Cupons => Inventory.Items
        .Where(i => i.Kind == "shop_discount" && i.Disponivel)
        .OrderByDescending(i => i.Amount)
        .ToList();

    /// <summary>% de desconto do cupom escolhido (0 = sem cupom).</summary>
    private int Desconto => Cupons.FirstOrDefault(c => c.Id == _cupom)?.Amount ?? 0;

    /// <summary>
    /// Applies the selected coupon's percentage and rounds to cents with Math.Round's default
    /// banker's rounding. For example, 59.99 at 10% gives 59.99 * 90 / 100 = 53.991, which becomes
    /// 53.99; 29.90 at 15% gives 25.415, and the midpoint goes to the even digit, giving 25.42.
    /// With no coupon, Desconto is 0 and the price is returned unchanged.
    /// </summary>
    private decimal ComDesconto(decimal preco) =>
        Math.Round(preco * (100 - Desconto) / 100m, 2);

    // ===== Planos =====
    private record Plan(string Name, decimal Price, string Accent, string[] Perks, bool Highlight = false, bool IsCurrent = false);

    /// <summary>
    /// Array order sets the card order and the table header order. IsCurrent only adds the
    /// plan-card--current CSS class, so with these values the Ferro card always gets it. The "Plano
    /// atual" button comes instead from comparing PlanoAtual with Slug(Name).
    /// </summary>
    private static readonly Plan[] Plans =
    {
        new("Ferro", 0m, "#8b95a5",
            new[] { "10 créditos/h por sala ativa", "Acesso à Sala Kick", "Impulso padrão na fila", "12 ajudas pagas no chat por dia" },
            IsCurrent: true),
        new("Prata", 29.90m, "#c0c8d4",
            new[] { "20 créditos/h por sala ativa", "320 créditos de bônus ao assinar", "Prioridade alta nos impulsos", "15 ajudas pagas no chat por dia", "Moldura Prata no perfil", "Selo Prata no ranking" }),
        new("Ouro", 59.99m, "#f5a623",
            new[] { "30 créditos/h por sala ativa", "720 créditos de bônus ao assinar", "Prioridade máxima nos impulsos", "20 ajudas pagas no chat por dia", "Selo Ouro + destaque nas salas" }, Highlight: true),
        new("Diamante", 149.99m, "#6cf0ff",
            new[] { "45 créditos/h por sala ativa", "1.500 créditos de bônus ao assinar", "Rende 45 créditos/h mesmo com o app fechado, até 12h por dia", "Prioridade máxima + fila exclusiva", "30 ajudas pagas no chat por dia", "Selo Diamante + destaque nas salas", "Cupom de 10% na Loja todo mês" }),
    };

    /// <summary>
    /// Each Values array lists one cell per plan in the same order as Plans (Ferro, Prata, Ouro,
    /// Diamante). Rows render one td per entry, so the columns stay under the right headers only
    /// while every array has as many entries as Plans.
    /// </summary>
    private static readonly (string Feature, string[] Values)[] Comparacao =
    {
        ("Créditos por hora com o app aberto", new[] { "10", "20", "30", "45" }),
        ("Bônus de créditos a cada mês pago", new[] { "—", "320", "720", "1.500" }),
        ("Ajudas pagas no chat por dia", new[] { "12", "15", "20", "30" }),
        ("Prioridade nos impulsos", new[] { "Padrão", "Alta", "Máxima", "Máxima + fila exclusiva" }),
        ("Rende com o app fechado", new[] { "—", "—", "—", "Até 12h por dia" }),
        ("Selo no ranking", new[] { "—", "Prata", "Ouro", "Diamante" }),
        ("Cupom de 10% na Loja todo mês", new[] { "—", "—", "—", "✓" }),
    };

    // ===== Pacotes de créditos =====
    private enum PackAccent { Default, Purple }

    /// <summary>
    /// Credits and Bonus are displayed separately and never summed here. Price is shown as-is;
    /// coupons are never applied to packs.
    /// </summary>
    private record CreditPack(string Name, int Credits, int Bonus, decimal Price,
        PackAccent Accent, bool Highlight);

    private static readonly CreditPack[] Packages =
    {
        new("Iniciante", 200, 0, 9.90m, PackAccent.Default, false),
        new("Amador", 458, 42, 24.90m, PackAccent.Default, false),
        new("Semi-Pro", 663, 87, 49.90m, PackAccent.Purple, false),
        new("Profissional", 1500, 300, 99.90m, PackAccent.Default, true),
    };

    /// <summary>
    /// Only lowercases the name, so "Diamante" becomes "diamante". This string is both compared
    /// with Subs.Current.Plan and sent as the product identifier in Assinar, so a renamed plan
    /// changes both.
    /// </summary>
    private static string Slug(string nome) => nome.ToLowerInvariant();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constant literals that Blazor uses to diff renders. Inside loops
        // each repeated element reuses the same numbers, so they must not be computed or
        // reordered.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "loja-page");

        // Cabeçalho com o saldo de créditos
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "loja-page__header");
        // Static title and hint are emitted as raw markup, so Blazor skips diffing inside them.
        builder.AddMarkupContent(4, "<div><p class=\"empty-state__title\" style=\"margin: 0;\">Loja</p>\r\n            <p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">\r\n                Assine um plano para ganhar mais por hora, ou compre pacotes de créditos para impulsionar agora.\r\n            </p></div>");
        // The balance block is rendered only once PointsService reports it has loaded; before that
        // the header holds just the title.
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
        // Closes the header div opened at sequence 2. It sits outside the HasLoaded branch, so the
        // element nesting stays balanced in both cases.
        builder.CloseElement();

        builder.AddMarkupContent(13, "\r\n\r\n    ");
        builder.AddMarkupContent(14, "<h2 class=\"loja-section-title\">Planos mensais</h2>");

        // Escolha do cupom de desconto
        if (Cupons.Count > 0)
        {
            // The picker appears only when at least one available shop_discount coupon exists.
            // Each read of Cupons re-runs the LINQ query against the current inventory.
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "loja-cupom");
            builder.AddMarkupContent(17, "<span class=\"loja-cupom__label\">🏷\uFE0F Usar cupom:</span>\r\n            ");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "loja-cupom__opcao " + (_cupom == null ? "is-ativo" : ""));
            // The "Nenhum" option clears the selection. EventCallback bound to this re-renders the
            // page after the handler, which updates every price on the page.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cupom = null; }));
            builder.AddContent(22, "Nenhum");
            builder.CloseElement();
            foreach (var c in Cupons)
            {
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "type", "button");
                builder.AddAttribute(25, "class", "loja-cupom__opcao " + (_cupom == c.Id ? "is-ativo" : ""));
                // A fresh c exists for each foreach iteration, so each lambda keeps its own coupon
                // Id.
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cupom = c.Id; }));
                builder.AddContent(27, c.Amount);
                builder.AddContent(28, "% ");
                // A null ExpiresAt renders nothing; otherwise the UTC-normalised expiry is
                // converted to local time and shown as day/month.
                builder.AddContent(29, c.ExpiresAt is { } vence ? $"· vence {vence.ToLocalTime():dd/MM}" : "");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Cards de plano
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "plan-grid");
        foreach (var plan in Plans)
        {
            builder.OpenElement(32, "div");
            // The string concatenation can leave extra spaces in the class list when a flag is
            // false, which the browser ignores.
            builder.AddAttribute(33, "class", "plan-card " + (plan.IsCurrent ? "plan-card--current" : "") + " " + (plan.Highlight ? "plan-card--highlight" : ""));
            builder.AddAttribute(34, "style", "--plan-accent: " + plan.Accent + ";");
            if (plan.Highlight)
            {
                builder.AddMarkupContent(35, "<span class=\"loja-ribbon\">Mais popular</span>");
            }
            builder.OpenElement(36, "h3");
            builder.AddAttribute(37, "class", "plan-card__title");
            builder.AddContent(38, plan.Name);
            builder.CloseElement();

            // There are three price layouts. A zero price shows "Grátis" and is never discounted.
            // With a coupon selected, the struck-through original is shown next to ComDesconto's
            // result. Otherwise the plain price is shown.
            if (plan.Price == 0m)
            {
                builder.AddMarkupContent(39, "<p class=\"plan-card__price plan-card__price--free\">Grátis</p>");
            }
            else if (Desconto > 0)
            {
                builder.OpenElement(40, "p");
                builder.AddAttribute(41, "class", "plan-card__price");
                builder.OpenElement(42, "s");
                builder.AddAttribute(43, "class", "plan-card__price-old");
                builder.AddContent(44, "R$ ");
                builder.AddContent(45, plan.Price.ToString("F2", PtBr));
                builder.CloseElement();
                builder.AddMarkupContent(46, "\r\n                            R$ ");
                builder.AddContent(47, ComDesconto(plan.Price).ToString("F2", PtBr));
                builder.AddContent(48, " ");
                builder.AddMarkupContent(49, "<span>/mês</span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(50, "p");
                builder.AddAttribute(51, "class", "plan-card__price");
                builder.AddContent(52, "R$ ");
                builder.AddContent(53, plan.Price.ToString("F2", PtBr));
                builder.AddContent(54, " ");
                builder.AddMarkupContent(55, "<span>/mês</span>");
                builder.CloseElement();
            }

            builder.OpenElement(56, "ul");
            builder.AddAttribute(57, "class", "plan-card__perks");
            foreach (var perk in plan.Perks)
            {
                builder.OpenElement(58, "li");
                builder.AddContent(59, perk);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Chooses the button. The plan matching the user's subscription (Ferro when there is
            // none) gets a disabled "Plano atual". Any other free plan gets a disabled "Plano
            // base". Every paid plan gets an active "Assinar".
            if (PlanoAtual == Slug(plan.Name))
            {
                builder.AddMarkupContent(60, "<button type=\"button\" class=\"plan-card__button\" disabled>Plano atual</button>");
            }
            else if (plan.Price == 0m)
            {
                builder.AddMarkupContent(61, "<button type=\"button\" class=\"plan-card__button\" disabled>Plano base</button>");
            }
            else
            {
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "type", "button");
                builder.AddAttribute(64, "class", "plan-card__button plan-card__button--gradient");
                // Blazor omits the disabled attribute when the value is false. While any order is
                // in flight, every plan and pack button is disabled and shows "Aguarde…".
                builder.AddAttribute(65, "disabled", _assinando);
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Assinar(plan)));
                builder.AddContent(67, _assinando ? "Aguarde…" : "Assinar");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Tabela comparativa
        builder.AddMarkupContent(68, "\r\n\r\n    ");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "credits-card plan-compare");
        builder.AddMarkupContent(71, "<h2 class=\"credits-card__title\">Compare os planos</h2>\r\n        ");
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "plan-compare__scroll");
        builder.OpenElement(74, "table");
        builder.AddAttribute(75, "class", "plan-compare__table");
        builder.OpenElement(76, "thead");
        builder.OpenElement(77, "tr");
        builder.AddMarkupContent(78, "<th></th>");
        foreach (var plano in Plans)
        {
            builder.OpenElement(79, "th");
            builder.AddAttribute(80, "style", "--plan-accent: " + plano.Accent + ";");
            // Marks the header column of the user's current plan using the same slug comparison as
            // the card buttons.
            builder.AddAttribute(81, "class", PlanoAtual == Slug(plano.Name) ? "is-atual" : "");
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "plan-compare__nome");
            builder.AddContent(84, plano.Name);
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                                ");
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "plan-compare__preco");
            builder.AddContent(88, plano.Price == 0m ? "Grátis" : "R$ " + plano.Price.ToString("F2", PtBr) + "/mês");
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes tr and then thead. The four closes after the body loop unwind tbody, table, the
        // scroll div and the comparison card, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(89, "\r\n                ");
        builder.OpenElement(90, "tbody");
        foreach (var (feature, values) in Comparacao)
        {
            builder.OpenElement(91, "tr");
            builder.OpenElement(92, "td");
            builder.AddAttribute(93, "class", "plan-compare__beneficio");
            builder.AddContent(94, feature);
            builder.CloseElement();
            foreach (var valor in values)
            {
                builder.OpenElement(95, "td");
                // Cells holding the em dash get the plan-compare__nao class; every other value
                // renders with an empty class.
                builder.AddAttribute(96, "class", valor == "—" ? "plan-compare__nao" : "");
                builder.AddContent(97, valor);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Pacotes de créditos
        builder.AddMarkupContent(98, "\r\n\r\n    ");
        builder.AddMarkupContent(99, "<h2 class=\"loja-section-title\">\r\n        Pacotes de créditos\r\n        <span class=\"credits-badge credits-badge--green\">créditos</span></h2>\r\n    ");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "pack-grid");
        foreach (var pack in Packages)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "pack-card " + (pack.Accent == PackAccent.Purple ? "pack-card--purple" : "") + " " + (pack.Highlight ? "pack-card--highlight" : ""));
            if (pack.Highlight)
            {
                builder.AddMarkupContent(104, "<span class=\"loja-ribbon loja-ribbon--amber\">Melhor valor</span>");
            }
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "pack-card__title");
            builder.AddMarkupContent(107, "<svg class=\"pack-card__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M13 2 4 14h6l-1 8 9-12h-6l1-8Z\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\r\n                    ");
            builder.AddContent(108, pack.Name);
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n                ");
            builder.OpenElement(110, "p");
            builder.AddAttribute(111, "class", "pack-card__credits");
            builder.AddContent(112, pack.Credits.ToString("N0", PtBr));
            builder.AddContent(113, " ");
            builder.AddMarkupContent(114, "<span>créditos</span>");
            builder.CloseElement();
            builder.AddMarkupContent(115, "\r\n                ");
            builder.OpenElement(116, "p");
            // A zero bonus still renders "+0 de bônus" but without the active modifier class.
            builder.AddAttribute(117, "class", "pack-card__bonus " + (pack.Bonus > 0 ? "pack-card__bonus--active" : ""));
            builder.AddMarkupContent(118, "\r\n                    +");
            builder.AddContent(119, pack.Bonus);
            builder.AddMarkupContent(120, " de bônus\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(121, "\r\n                ");
            builder.OpenElement(122, "p");
            builder.AddAttribute(123, "class", "pack-card__price");
            builder.AddContent(124, "R$ ");
            builder.AddContent(125, pack.Price.ToString("F2", PtBr));
            builder.CloseElement();
            builder.AddMarkupContent(126, "\r\n\r\n                ");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "pack-card__row");
            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "type", "button");
            builder.AddAttribute(131, "class", "pack-card__buy");
            builder.AddAttribute(132, "disabled", _assinando);
            // Pack purchases go through the same order service and the same busy flag as plans.
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Comprar(pack)));
            builder.AddContent(134, _assinando ? "Aguarde…" : "Comprar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // Closes the page root. The toast and the checkout component that follow are siblings of
        // the root, not children.
        builder.CloseElement();

        // A toast is present only while _toast is non-null; ShowToastAsync sets it and clears it.
        if (_toast != null)
        {
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "loja-toast");
            builder.AddContent(137, _toast);
            builder.CloseElement();
        }

        // PixCheckout is rendered on every pass and receives only OnClose from this page.
        builder.OpenComponent<PixCheckout>(138);
        // Wrapping FecharCheckout as Func<Task> makes the EventCallback await the async refresh
        // and re-render once it completes.
        builder.AddComponentParameter(139, "OnClose", EventCallback.Factory.Create(this, new Func<Task>(FecharCheckout)));
        builder.CloseComponent();
    }

    /// <summary>
    /// A single busy flag shared by Assinar and Comprar, read by every buy button during rendering.
    /// </summary>
    private bool _assinando;
    private async Task Assinar(Plan plano)
    {
        _assinando = true;
        // The coupon id is sent only when Desconto is positive. If the chosen coupon has left the
        // available list, Desconto falls to 0 and null is sent instead of the stale id. Because
        // the handler is async, Blazor renders after this first await yields, so "Aguarde…" is
        // visible while the order is created.
        var pedido = await Subs.CreateOrderAsync(Auth, Slug(plano.Name),
            Desconto > 0 ? _cupom : null);
        // The flag is cleared before the toast appears, so the buttons re-enable while the message
        // is still displayed.
        _assinando = false;
        if (pedido != null) await ShowToastAsync(pedido);
    }

    // Slug do pacote (creditos_iniciante, creditos_amador...).
    private static string PackSlug(CreditPack pack) =>
        "creditos_" + pack.Name.ToLowerInvariant().Replace("-", "");

    private async Task Comprar(CreditPack pack)
    {
        _assinando = true;
        // Always passes null as the coupon, so a selected coupon stays selected and unused after a
        // pack purchase.
        var pedido = await Subs.CreateOrderAsync(Auth, PackSlug(pack), null);
        _assinando = false;
        if (pedido != null) await ShowToastAsync(pedido);
    }

    /// <summary>
    /// Fechamento do checkout Pix: atualiza plano + créditos do usuário.
    /// </summary>
    private async Task FecharCheckout()
    {
        // Subscription first, then inventory. The explicit StateHasChanged then re-renders with
        // the new plan and coupon list even if neither service raises OnChange.
        await Subs.RefreshAsync(Auth);
        await Inventory.RefreshAsync(Auth);
        StateHasChanged();
    }

    protected override void OnInitialized()
    {
        // Every service change re-renders the page. These exact method-group handlers are removed
        // in Dispose; removal works because delegates compare equal when both target and method
        // match.
        Points.OnChange += StateHasChanged;
        Subs.OnChange += StateHasChanged;
        Inventory.OnChange += StateHasChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Runs once, after the first render. That first paint uses whatever the services
            // already cached, for example Ferro as the plan when Subs.Current is null. No
            // StateHasChanged follows here, so refreshed data shows when a service raises OnChange
            // or when another render happens.
            await Subs.RefreshAsync(Auth);
            await Inventory.RefreshAsync(Auth);
        }
    }

    /// <summary>
    /// Holds the token of the toast that is currently pending, so a newer toast or Dispose can stop
    /// its timer.
    /// </summary>
    private CancellationTokenSource? _toastCts;

    private string? _toast;
    /// <summary>
    /// Cancelling the previous token first stops an older toast's delay from clearing a newer
    /// message. Suppose message A starts at 0 s and message B at 1 s. A's delay is cancelled and
    /// its catch swallows the exception, leaving B visible until it is cleared at 3.8 s.
    /// </summary>
    private async Task ShowToastAsync(string message)
    {
        _toastCts?.Cancel();
        _toastCts = new CancellationTokenSource();
        var ct = _toastCts.Token;
        _toast = message;
        StateHasChanged();
        try
        {
            // After 2800 ms without cancellation the toast is removed. When cancelled, the next
            // two lines are skipped and _toast keeps whatever message replaced it.
            await Task.Delay(2800, ct);
            _toast = null;
            StateHasChanged();
        }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Unsubscribes the same three handlers added in OnInitialized, so the services no longer call
    /// StateHasChanged on this disposed page. Cancelling the pending toast delay stops it from
    /// rendering after disposal.
    /// </summary>
    public void Dispose()
    {
        Points.OnChange -= StateHasChanged;
        Subs.OnChange -= StateHasChanged;
        Inventory.OnChange -= StateHasChanged;
        _toastCts?.Cancel();
    }
}
