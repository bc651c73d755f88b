/*
 * Shows the user's unused rewards from InventoryService as cards with their remaining time and a
 * use action. Below them it lists up to 20 used or expired items, and the header shows the credit
 * balance from PointsService. The component subscribes to both services' OnChange on init and
 * removes the same handlers in Dispose. After the first render it asks InventoryService to
 * refresh, passing the auth service. A card's button calls Usar, which marks the item id in
 * _emUso, awaits RedeemAsync and shows any returned message in _error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Pages;

/// <summary>
/// Inventário: lista o que o streamer ganhou e ainda não usou, com o tempo até
/// vencer, deixa usar cada item e mostra os que já foram usados ou venceram.
/// </summary>
[Route("/inventario")]
public class Inventario : ComponentBase, IDisposable
{
    /// <summary>
    /// pt-BR formatting for the balance; for example, 1500 shows as "1.500".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    [Inject] private PointsService Points { get; set; } = null!;
    [Inject] private SupabaseAuthService Auth { get; set; } = null!;
    [Inject] private InventoryService Inventory { get; set; } = null!;

    /// <summary>
    /// Ids of the items being redeemed. Each disables and relabels only that item's button.
    /// </summary>
    private readonly HashSet<long> _emUso = new();
    /// <summary>
    /// Last message returned by RedeemAsync. It is cleared at the start of each new redeem, so an
    /// error stays on screen until the next attempt.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Recomputed on every read by filtering Inventory.Items. BuildRenderTree reads it once per
    /// render into a local.
    /// </summary>
    private List<InventoryItem> Disponiveis =>
        Inventory.Items.Where(i => i.Disponivel).ToList();

    // O histórico é curto de propósito: só os 20 primeiros.
    private List<InventoryItem> Historico =>
        Inventory.Items.Where(i => !i.Disponivel).Take(20).ToList();

    /// <summary>
    /// Both services feed what is shown (items and balance), so either event redraws the page.
    /// </summary>
    protected override void OnInitialized()
    {
        Inventory.OnChange += StateHasChanged;
        Points.OnChange += StateHasChanged;
    }

    /// <summary>
    /// The refresh starts only after the first render, so that render uses whatever Items holds at
    /// that moment. Finishing OnAfterRenderAsync does not trigger a render by itself.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await Inventory.RefreshAsync(Auth);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals split across the helpers: 2–12 in the header, 13–18 here,
        // 19–47 in each card and 48–63 in the history. Each source position keeps one constant
        // number.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tasks-page");

        RenderCabecalho(builder);

        // The error paragraph sits between the header and the grid and appears only after a redeem
        // returns a message.
        if (_error is not null)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "auth-form__error");
            builder.AddContent(15, _error);
            builder.CloseElement();
        }

        // Read once so the filter and ToList run only once per render.
        var disponiveis = Disponiveis;
        if (disponiveis.Count == 0)
        {
            builder.AddMarkupContent(16, "<div class=\"empty-state\"><p class=\"empty-state__title\">Nada aqui ainda</p>\r\n            <p class=\"empty-state__hint\">\r\n                Cupons, horas de impulso e tarefas grátis caem aqui quando você\r\n                ganha na Roleta de prêmios ou no Passe de Batalha.\r\n            </p></div>");
        }
        else
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "inv-grid");
            foreach (var item in disponiveis)
                RenderCartao(builder, item);
            builder.CloseElement();
        }

        // Historico takes the first 20 unavailable items in the order Items holds them. When there
        // are none, the whole section is left out.
        var historico = Historico;
        if (historico.Count > 0)
        {
            builder.AddMarkupContent(48, "<h2 class=\"info-section-title\" style=\"margin-top: var(--space-6);\">Já usados</h2>\r\n        ");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "inv-past");
            foreach (var passado in historico)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "inv-past__row");

                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "inv-past__icon");
                builder.AddContent(55, Icone(passado.Kind));
                builder.CloseElement();
                builder.AddMarkupContent(56, "\r\n                    ");

                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class", "inv-past__name");
                builder.AddContent(59, passado.Titulo);
                builder.CloseElement();
                builder.AddMarkupContent(60, "\r\n                    ");

                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "class", "inv-past__state");
                // Unavailable items not marked Usado are labelled as expired.
                builder.AddContent(63, passado.Usado ? "usado" : "venceu");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // Título da página e, quando já carregou, o saldo de créditos.
    private void RenderCabecalho(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tasks-page__header");
        builder.AddMarkupContent(4, "<div><p class=\"empty-state__title\" style=\"margin: 0;\">Inventário</p>\r\n            <p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">\r\n                O que você ganhou e ainda não usou.\r\n            </p></div>");

        // The balance block is left out until PointsService reports HasLoaded.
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
    }

    // Um cartão por item disponível: ícone, textos, tempo restante e a ação.
    private void RenderCartao(RenderTreeBuilder builder, InventoryItem item)
    {
        builder.OpenElement(19, "div");
        // The Kind is appended as a modifier class; for example, "boost_hours" gives "inv-card
        // inv-card--boost_hours".
        builder.AddAttribute(20, "class", "inv-card inv-card--" + item.Kind);

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "inv-card__icon");
        builder.AddContent(23, Icone(item.Kind));
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n\r\n                    ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "inv-card__body");
        builder.OpenElement(27, "h3");
        builder.AddAttribute(28, "class", "inv-card__title");
        builder.AddContent(29, item.Titulo);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n                        ");
        builder.OpenElement(31, "p");
        builder.AddAttribute(32, "class", "inv-card__hint");
        builder.AddContent(33, item.Descricao);
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n                        ");
        builder.OpenElement(35, "p");
        builder.AddAttribute(36, "class", "inv-card__meta");
        builder.AddContent(37, item.Origem);
        builder.CloseElement();
        builder.CloseElement();

        // Items with a null TempoRestante get no timer.
        if (item.TempoRestante is TimeSpan resta)
        {
            builder.OpenElement(38, "span");
            // Under 3 hours the timer gets is-urgent; for example, 2.5 h gives "inv-card__timer
            // is-urgent". Any other value leaves only a trailing space.
            builder.AddAttribute(39, "class", "inv-card__timer " + (resta.TotalHours < 3 ? "is-urgent" : ""));
            builder.AddContent(40, Restante(resta));
            builder.CloseElement();
        }

        // Discount coupons are not redeemed here; they get a link to the store page instead of a
        // button.
        if (item.Kind == "shop_discount")
        {
            builder.AddMarkupContent(41, "<a class=\"inv-card__button inv-card__button--ghost\" href=\"/loja\">Ver na Loja</a>");
        }
        else
        {
            // Only ids currently being redeemed are in _emUso, so other cards stay clickable while
            // one item is in progress.
            var usando = _emUso.Contains(item.Id);
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "inv-card__button");
            builder.AddAttribute(45, "disabled", usando);
            // The lambda captures this card's item, so each button redeems its own item.
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Usar(item)));
            builder.AddContent(47, usando ? "Usando…" : "Usar agora");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // Emoji por tipo de benefício; qualquer outro tipo cai no presentinho.
    private static string Icone(string kind) => kind switch
    {
        "shop_discount" => "🏷️",
        "boost_hours" => "⚡",
        "free_task" => "✅",
        _ => "🎁",
    };

    /// <summary>
    /// For example, 5 h 40 min gives TotalHours 5.67, cast down to "vence em 5h". 30 min gives
    /// "vence em 30min". 20 s gives TotalMinutes 0.33, cast to 0, then raised by Math.Max to "vence
    /// em 1min".
    /// </summary>
    private static string Restante(TimeSpan resta)
    {
        // Horas inteiras; abaixo de 1h vira minutos pra não ficar "0h".
        if (resta.TotalHours >= 1) return $"vence em {(int)resta.TotalHours}h";
        return $"vence em {Math.Max((int)resta.TotalMinutes, 1)}min";
    }

    /// <summary>
    /// The id is added before the await, and the event callback re-renders once this synchronous
    /// part ends. So while RedeemAsync runs, the button is disabled and reads "Usando…". A null
    /// return from RedeemAsync leaves _error cleared.
    /// </summary>
    private async Task Usar(InventoryItem item)
    {
        _emUso.Add(item.Id);
        _error = null;
        var erro = await Inventory.RedeemAsync(Auth, item.Id, Points);
        if (erro is not null) _error = erro;
        // Removing the id re-enables the button, and StateHasChanged redraws with the new error or
        // the cleared state.
        _emUso.Remove(item.Id);
        StateHasChanged();
    }

    /// <summary>
    /// Removes both subscriptions added in OnInitialized, so neither service keeps calling this
    /// instance.
    /// </summary>
    public void Dispose()
    {
        Inventory.OnChange -= StateHasChanged;
        Points.OnChange -= StateHasChanged;
    }
}
