/*
 * Renders the Pix payment interface for the order held by SubscriptionService. On each render it
 * shows a confirmation card, a small reopen pill, the full payment card, or nothing, depending on
 * the service's Pago, Order and CheckoutAberto state. The component keeps no order data of its
 * own: its buttons call the service to open, close, claim or cancel, and the service's OnChange
 * event makes it redraw. A PeriodicTimer started in OnInitialized checks automatic orders every
 * five seconds while the card is open. Dispose both unsubscribes from OnChange and ends that loop.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;

namespace ZenneLor.Shared.Components;

/// <summary>
/// Cartão do Pix escolhido.
///
/// Aberto, é a gaveta no centro da tela. Fechado, é a bolinha no canto do
/// topo. Depois do pagamento confirmado, mostra o aviso de compra liberada.
/// </summary>
public class PixCheckout : ComponentBase, IDisposable
{
    /// <summary>
    /// Formats amounts with a comma as decimal separator, the way reais are written. One shared
    /// instance serves every render.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Auth is never read by the component itself; it is only handed to the service calls that
    /// check, claim or cancel the order.
    /// </summary>
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private SubscriptionService Subs { get; set; } = default!;

    /// <summary>Chamado quando o cliente fecha o cartão.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    // Relógio que confere o Pix a cada 5 segundos, pra tela andar sozinha.
    private readonly PeriodicTimer _vigia = new(TimeSpan.FromSeconds(5));

    /// <summary>
    /// True while a claim or cancel request is being awaited. It disables both the claim and the
    /// cancel button, so a second click can't start a parallel request.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// Set after a successful clipboard write. Nothing in this class resets it, so the copy button
    /// keeps its done label for as long as the component lives.
    /// </summary>
    private bool _copiado;
    /// <summary>
    /// Message from a failed claim, cancel or copy, shown at the bottom of the payment card. Null
    /// shows nothing. Only DesenharCartao renders it.
    /// </summary>
    private string? _erro;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The branch order decides precedence. A confirmed payment wins only while the card is
        // open; once closed, an existing Order falls through to the pill. When Order is null and
        // nothing is confirmed and open, no branch matches and the component renders no markup at
        // all.
        if (Subs.Pago is { } pago && Subs.CheckoutAberto)
        {
            DesenharConfirmado(builder, pago);
        }
        else if (Subs.Order is { } emAberto && !Subs.CheckoutAberto)
        {
            // An order exists but the card was closed with Fechar, so only the pill is drawn,
            // letting the customer reopen the pending payment.
            DesenharBolinha(builder, emAberto);
        }
        else if (Subs.Order is { } pedido)
        {
            // Reached only when the card is open and no confirmed payment is waiting to be shown.
            DesenharCartao(builder, pedido);
        }
    }

    // Cartão exibido depois que o pagamento foi confirmado.
    private void DesenharConfirmado(RenderTreeBuilder builder, PixOrder pago)
    {
        // Sequence numbers are fixed constants that rise in source order and never repeat across
        // the three drawing methods. Blazor's diff matches frames by these numbers, so a new
        // element needs its own literal number, never a computed one.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pix-overlay");
        // Clicking the dimmed backdrop closes the card the same way as the close button, keeping
        // the order.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fechar));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pix-card");
        // Stops clicks inside the card from bubbling to the overlay; without it, any click on the
        // card would close it.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "pix-card__close");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fechar));
        builder.AddAttribute(10, "aria-label", "Fechar");
        builder.AddMarkupContent(11, "×");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n\r\n            ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "pix-card__head");
        builder.AddMarkupContent(15, "<h2 class=\"pix-card__title\">Pagamento confirmado! ✅</h2>\r\n                ");
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "pix-card__eyebrow");
        builder.AddContent(18, Descricao(pago));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n\r\n            ");

        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "class", "pix-card__value");
        builder.AddContent(22, "R$ ");
        builder.AddContent(23, Reais(pago.Amount));
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n            ");
        builder.AddMarkupContent(25, "<p class=\"pix-card__note\">Sua compra já foi liberada. Obrigado por apoiar o ZenneLor!</p>\r\n\r\n            ");

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "pix-card__paid");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fechar));
        builder.AddContent(30, "Fechar");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // Bolinha do topo: lembra o Pix em aberto e reabre o cartão.
    private void DesenharBolinha(RenderTreeBuilder builder, PixOrder emAberto)
    {
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "pix-pill");
        // The pill calls the service directly instead of a component method. The card appears on
        // the next render, once CheckoutAberto is true.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Subs.AbrirCheckout));
        builder.AddMarkupContent(35, "\r\n        💳 Pix em aberto · R$ ");
        builder.AddContent(36, Reais(emAberto.Amount));
        builder.AddMarkupContent(37, " · ");
        builder.AddMarkupContent(38, "<strong>Ver</strong>");
        builder.CloseElement();
    }

    // Cartão completo do pedido: QR, copia e cola e as ações.
    private void DesenharCartao(RenderTreeBuilder builder, PixOrder pedido)
    {
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "pix-overlay");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fechar));

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "pix-card");
        builder.AddEventStopPropagationAttribute(44, "onclick", true);

        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "type", "button");
        builder.AddAttribute(47, "class", "pix-card__close");
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fechar));
        builder.AddAttribute(49, "aria-label", "Fechar");
        builder.AddMarkupContent(50, "×");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n\r\n            ");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "pix-card__head");
        builder.AddMarkupContent(54, "<h2 class=\"pix-card__title\">Pagar com Pix</h2>\r\n                ");
        builder.OpenElement(55, "p");
        builder.AddAttribute(56, "class", "pix-card__eyebrow");
        builder.AddContent(57, Descricao(pedido));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n\r\n            ");

        builder.OpenElement(59, "p");
        builder.AddAttribute(60, "class", "pix-card__value");
        builder.AddContent(61, "R$ ");
        builder.AddContent(62, Reais(pedido.Amount));
        builder.CloseElement();
        builder.AddMarkupContent(63, "\r\n            ");

        builder.OpenElement(64, "p");
        builder.AddAttribute(65, "class", "pix-card__order");
        builder.AddContent(66, "Pedido #");
        builder.AddContent(67, pedido.Id);
        builder.CloseElement();
        builder.AddMarkupContent(68, "\r\n\r\n            ");

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "pix-card__qr");
        builder.OpenElement(71, "img");
        // The QR image is embedded as a data URL built by the service from the order, so no
        // separate image request is made.
        builder.AddAttribute(72, "src", SubscriptionService.QrDataUrl(pedido));
        builder.AddAttribute(73, "alt", "QR Code do Pix");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n\r\n            ");

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "pix-card__copy");
        builder.AddMarkupContent(77, "<span class=\"pix-card__copy-label\">Pix copia e cola</span>\r\n                ");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "pix-card__copy-row");
        builder.OpenElement(80, "code");
        builder.AddAttribute(81, "class", "pix-card__copy-value");
        // The displayed code comes from the same BrCode call that Copiar writes to the clipboard,
        // so what is shown and what is copied stay identical.
        builder.AddContent(82, SubscriptionService.BrCode(pedido));
        builder.CloseElement();
        builder.AddMarkupContent(83, "\r\n                    ");
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "type", "button");
        // Adds is-done after a successful copy. Otherwise the class string ends with a trailing
        // space, which browsers ignore.
        builder.AddAttribute(86, "class", "pix-card__copy-btn " + (_copiado ? "is-done" : ""));
        // The lambda captures this render's pedido, so the copy uses the order that was on screen
        // when the button was drawn.
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copiar(pedido)));
        builder.AddContent(88, _copiado ? "Copiado" : "Copiar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(89, "\r\n\r\n            ");

        builder.OpenElement(90, "p");
        builder.AddAttribute(91, "class", "pix-card__receiver");
        builder.AddMarkupContent(92, "\r\n                Recebedor: ");
        builder.OpenElement(93, "strong");
        builder.AddContent(94, pedido.PixReceiver);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\r\n\r\n            ");

        builder.OpenElement(96, "p");
        builder.AddAttribute(97, "class", "pix-card__note");
        // Exactly one note is chosen. Automatic orders get the pay-by-app text. Manual orders with
        // a positive Desconto explain the unique cents. Other manual orders just ask for the exact
        // amount.
        if (pedido.Automatico)
        {
            builder.AddMarkupContent(98, "\r\n                        Pague pelo app do seu banco, lendo o QR ou colando o código.\r\n                        A compra é liberada sozinha assim que o Pix cair.\r\n                    ");
        }
        else if (pedido.Desconto > 0m)
        {
            // For example, with Amount 19.87 and Desconto 0.03, the note reads "Transfira
            // exatamente R$ 19,87" and "você paga R$ 0,03 a menos".
            builder.AddMarkupContent(99, "\r\n                        Transfira exatamente ");
            builder.OpenElement(100, "strong");
            builder.AddContent(101, "R$ ");
            builder.AddContent(102, Reais(pedido.Amount));
            builder.CloseElement();
            builder.AddMarkupContent(103, " ·\r\n                        os centavos são únicos do seu pedido, é assim que identificamos\r\n                        seu pagamento (você paga R$ ");
            builder.AddContent(104, Reais(pedido.Desconto));
            builder.AddMarkupContent(105, " a menos).\r\n                    ");
        }
        else
        {
            builder.AddMarkupContent(106, "\r\n                        Transfira exatamente ");
            builder.OpenElement(107, "strong");
            builder.AddContent(108, "R$ ");
            builder.AddContent(109, Reais(pedido.Amount));
            builder.CloseElement();
            builder.AddMarkupContent(110, "\r\n                        para a chave acima.\r\n                    ");
        }
        // Restante is read at render time, so the shown deadline only changes when the component
        // re-renders for some other reason.
        builder.AddContent(111, "                O pedido expira em ");
        builder.AddContent(112, Prazo(pedido.Restante));
        builder.AddMarkupContent(113, ".\r\n            ");
        builder.CloseElement();

        // Automatic orders show a spinner because the timer polls them. Manual orders show a
        // spinner only after the customer has sent the notice; before that they see the claim
        // button.
        if (pedido.Automatico)
        {
            builder.AddMarkupContent(114, "<div class=\"pix-card__waiting\"><span class=\"pix-card__spin\" aria-hidden=\"true\"></span>\r\n                    Aguardando o pagamento… esta tela atualiza sozinha.\r\n                </div>");
        }
        else if (pedido.Avisado)
        {
            builder.AddMarkupContent(115, "<div class=\"pix-card__waiting\"><span class=\"pix-card__spin\" aria-hidden=\"true\"></span>\r\n                    Recebemos seu aviso. Assim que o pagamento for confirmado,\r\n                    sua compra é liberada — costuma levar algumas horas.\r\n                </div>");
        }
        else
        {
            builder.OpenElement(116, "button");
            builder.AddAttribute(117, "type", "button");
            builder.AddAttribute(118, "class", "pix-card__paid");
            // Blazor omits the disabled attribute when the value is false and renders it when
            // true.
            builder.AddAttribute(119, "disabled", _ocupado);
            builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JaPaguei));
            builder.AddContent(121, _ocupado ? "Enviando…" : "Já realizei o pagamento");
            builder.CloseElement();
        }

        builder.OpenElement(122, "button");
        builder.AddAttribute(123, "type", "button");
        builder.AddAttribute(124, "class", "pix-card__later");
        // Pagar depois and the close controls share Fechar, which keeps the order, so the pill can
        // bring it back.
        builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fechar));
        builder.AddContent(126, "Pagar depois");
        builder.CloseElement();

        // Cancel is offered to automatic orders and to manual ones until the payment notice is
        // sent.
        if (!pedido.Avisado)
        {
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "type", "button");
            builder.AddAttribute(129, "class", "pix-card__cancel");
            builder.AddAttribute(130, "disabled", _ocupado);
            builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
            builder.AddMarkupContent(132, "\r\n                    Cancelar pedido\r\n                ");
            builder.CloseElement();
        }

        if (_erro is not null)
        {
            builder.OpenElement(133, "p");
            builder.AddAttribute(134, "class", "auth-form__error");
            builder.AddContent(135, _erro);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// F2 always gives two decimals with no thousands grouping. For example, 19.9m becomes "19,90"
    /// and 1234.5m becomes "1234,50".
    /// </summary>
    private static string Reais(decimal valor) => valor.ToString("F2", PtBr);

    protected override void OnInitialized()
    {
        // Service changes, such as a confirmed payment or a new order, reach the screen through
        // this handler. Dispose must remove it.
        Subs.OnChange += Redesenhar;
        // The polling task is started without awaiting, so initialization isn't blocked. It runs
        // until the timer is disposed.
        _ = VigiarPagamento();
    }

    /// <summary>
    /// Confere o Pix a cada tempo do relógio.
    ///
    /// Só consulta enquanto o cartão está aberto e o pedido é automático;
    /// quando o Pix cai, o serviço avisa e a tela se atualiza sozinha.
    /// </summary>
    private async Task VigiarPagamento()
    {
        // WaitForNextTickAsync returns false once _vigia is disposed, which ends the loop. The
        // timer allows only one waiting caller, so this loop must be its only consumer.
        while (await _vigia.WaitForNextTickAsync())
        {
            // Ticks still arrive every five seconds when the card is closed or the order is
            // manual; they just do nothing.
            if (Subs.CheckoutAberto && Subs.Order is { Automatico: true })
            {
                try
                {
                    await Subs.ConferirPagamentoAsync(Auth);
                }
                // Sem internet, ou a consulta falhou: tenta de novo no próximo
                // tempo do relógio. Deixar a exceção escapar aqui derrubaria o
                // componente inteiro em segundo plano.
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// OnChange may be raised outside the renderer's synchronization context, for example from the
    /// polling continuation. InvokeAsync moves StateHasChanged back onto it.
    /// </summary>
    private void Redesenhar() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Without this, the service would keep calling Redesenhar on a removed component and keep
        // it reachable.
        Subs.OnChange -= Redesenhar;
        // Disposing the timer makes the pending WaitForNextTickAsync return false, which stops
        // VigiarPagamento.
        _vigia.Dispose();
    }

    private static string Prazo(TimeSpan resta)
    {
        // Zero or negative time left shows "instantes" instead of a negative count.
        if (resta <= TimeSpan.Zero)
        {
            return "instantes";
        }
        // Both units are truncated. For example, 2h59m gives "2h", 14m50s gives "14 min", and 30
        // seconds is raised by Math.Max to "1 min".
        return resta.TotalHours >= 1 ? $"{(int)resta.TotalHours}h" : $"{Math.Max((int)resta.TotalMinutes, 1)} min";
    }

    /// <summary>
    /// Nome amigável do que a pessoa está pagando.
    ///
    /// Plano tem sufixo de mês ("Premium · 1 mês"); já o crédito e o passe
    /// são avulsos e ficam só com o nome.
    /// </summary>
    private static string Descricao(PixOrder pedido) =>
        pedido.Plan.StartsWith("creditos_") || pedido.Plan == "passe_premium"
            ? pedido.PlanName
            : $"Plano {pedido.PlanName} · 1 mês";

    /// <summary>Copia o código Pix copia e cola.</summary>
    private async Task Copiar(PixOrder pedido)
    {
        try
        {
            // Uses the browser Clipboard API through JS interop. A browser refusal surfaces as
            // JSException.
            await JS.InvokeVoidAsync(
                "navigator.clipboard.writeText",
                SubscriptionService.BrCode(pedido));
            // Because the callback was created with this component as receiver, Blazor re-renders
            // after the method finishes, and the button switches to "Copiado".
            _copiado = true;
        }
        catch (JSException)
        {
            _erro = "Não deu pra copiar. Selecione o código na mão.";
        }
    }

    /// <summary>
    /// Avisa que o Pix manual foi pago.
    ///
    /// Se o aviso não gravar, o cartão continua aberto e a mensagem explica o
    /// motivo, em vez do cliente achar que já é Premium.
    /// </summary>
    private async Task JaPaguei()
    {
        // Blazor renders once when the handler first yields, so the button shows "Enviando…" and
        // is disabled while ClaimAsync runs. The final render happens after it returns.
        _ocupado = true;
        _erro = null;

        // The service's return value doubles as the result: null means the notice was recorded,
        // and any text becomes the error shown on the card.
        _erro = await Subs.ClaimAsync(Auth);

        _ocupado = false;
    }

    /// <summary>
    /// Pede pra desistir do pedido.
    ///
    /// Quem já avisou o pagamento não vê esta opção. Se o cancelamento der
    /// certo, o cartão fecha; senão, a mensagem devolvida aparece no cartão.
    /// </summary>
    private async Task Cancelar()
    {
        _ocupado = true;
        _erro = null;

        _erro = await Subs.CancelAsync(Auth);

        _ocupado = false;

        // Only a null result closes the card. On failure the card stays open and shows the
        // returned message.
        if (_erro is null)
        {
            await OnClose.InvokeAsync();
        }
    }

    // Fecha mantendo o pedido: a bolinha volta pra ele. O cliente pode
    // continuar onde estava e pagar depois, até o Pix expirar.
    private async Task Fechar()
    {
        // The service is told first, so when the parent reacts to OnClose, CheckoutAberto is
        // already false and this component will draw the pill if the order still exists.
        Subs.FecharCheckout();
        await OnClose.InvokeAsync();
    }
}
