/*
 * Renders the referral page by building the Blazor render tree by hand from the injected
 * ReferralService: the user's own code, the code they joined with, running totals and one row per
 * referred channel. The component subscribes to the service's OnChange in OnInitialized and
 * unsubscribes in Dispose, so every change the service announces redraws the page. BuildRenderTree
 * shows only a loading placeholder until the service reports HasLoaded. After that it calls
 * RenderHero, inserts the static how-it-works block, calls RenderIndicados and appends the static
 * rewards table. The copy button runs HandleCopy, which writes an invitation text to the clipboard
 * through JS interop and switches the button label for a short time, tracked by _copied and
 * _copyCts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZenneLor.Shared.Pages;

/// <summary>
/// Página "Indicação": traz o programa de indicação para dentro do app — mostra o
/// próprio código (com copiar), como o recurso funciona e a lista de indicados com
/// as recompensas já creditadas. Os números vêm do <see cref="ReferralService"/>.
/// </summary>
[Route("/indicacao")]
public class Indicacao : ComponentBase, IDisposable
{
    /// <summary>
    /// Fixed pt-BR culture for the N0 numbers, so they group with dots whatever the machine culture
    /// is; for example, 1234 becomes "1.234".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ReferralService Referral { get; set; } = null!;

    /// <summary>
    /// True while the button shows its confirmation label. HandleCopy sets it after a successful
    /// clipboard write and clears it when its timer ends.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// Owns the timer of the latest copy. Replacing it cancels the previous timer, so an older
    /// cycle cannot reset the label early.
    /// </summary>
    private CancellationTokenSource? _copyCts;

    // Horas que os indicados passaram na sala "Ao vivo", somadas.
    private decimal TotalHours => Referral.Referred.Sum(r => r.Hours);
    /// <summary>
    /// Adds a fixed 60 for each referred entry with JoinedCredited and another 60 for each with
    /// HoursCredited. For example, three entries where two have JoinedCredited and one has
    /// HoursCredited give 2*60 + 1*60 = 180, shown as "+180". Both counts are recomputed on every
    /// read.
    /// </summary>
    private int TotalBonus =>
        Referral.Referred.Count(r => r.JoinedCredited) * 60 +
        Referral.Referred.Count(r => r.HoursCredited) * 60;

    /// <summary>
    /// Link de convite: o código vai escapado na query string da sala.
    /// </summary>
    private static string LinkDoConvite(string codigo) =>
        "https://sala.trevo.example/?c=" + Uri.EscapeDataString(codigo);

    /// <summary>
    /// Builds the clipboard text: a fixed pitch, the escaped invitation link from LinkDoConvite,
    /// and the raw code at the end. The code therefore appears twice, once escaped inside the link
    /// and once as typed.
    /// </summary>
    private static string MensagemDoConvite(string codigo) =>
        "Bora entrar no ZenneLor? 🍀\n\n" +
        "É uma comunidade de streamers da Kick que se ajudam: o app deixa as lives dos parceiros " +
        "tocando no seu PC e, em troca, a comunidade assiste a sua. Você ganha créditos por hora " +
        "pra impulsionar o seu canal, sobe no ranking e ainda ajuda no chat dos parceiros.\n\n" +
        "Entrando pelo meu link você já começa com 480 créditos, o que dá 8 horas de impulso pro seu canal.\n\n" +
        "Como entrar:\n" +
        $"1. Abra o meu link e entre com a sua conta da Kick: {LinkDoConvite(codigo)}\n" +
        "2. Depois baixe o app em https://trevo.example/baixar e deixe ele aberto\n\n" +
        $"Meu código de indicação: {codigo}";

    /// <summary>
    /// After this, any OnChange raised by the service calls StateHasChanged on this instance.
    /// Dispose removes the same method group, and delegate equality makes that removal match this
    /// subscription.
    /// </summary>
    protected override void OnInitialized() =>
        Referral.OnChange += StateHasChanged;

    /// <summary>
    /// Sequence numbers are literals shared across the helper methods: 0–2 here, 3–24 in the hero,
    /// 25 for the steps, 26–75 in the list and 76 for the rewards. Each source position keeps one
    /// constant number, which the renderer's diff relies on, so keep them unique when adding
    /// elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "referral-page");

        // Nothing else from the service is read until loading finishes, so MyCode and Referred are
        // only touched in the else branch.
        if (!Referral.HasLoaded)
        {
            builder.AddMarkupContent(2, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
        }
        else
        {
            RenderHero(builder);
            // Static markup with no data. It is emitted as one markup frame and is not diffed
            // piece by piece.
            builder.AddMarkupContent(25, "<div class=\"referral-steps\"><div class=\"referral-step\"><div class=\"referral-step__icon\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M3 11v2a2 2 0 0 0 2 2h1l3 5V4l-3 5H5a2 2 0 0 0-2 2Z\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>\r\n                        <path d=\"M14 9a4 4 0 0 1 0 6M18 6a8 8 0 0 1 0 12\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n                <p class=\"referral-step__title\">1. Compartilhe seu código</p>\r\n                <p class=\"referral-step__text\">Clique em \"Copiar convite\" e cole pra streamers que ainda não estão no ZenneLor: vai uma mensagem explicando o app, já com o seu link.</p></div>\r\n            <div class=\"referral-step\"><div class=\"referral-step__icon\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"9\" cy=\"8\" r=\"3\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\r\n                        <circle cx=\"17\" cy=\"9\" r=\"2.4\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\r\n                        <path d=\"M3 19c0-3 2.5-5 6-5s6 2 6 5M15.5 14.3c2.6.3 4.5 2 4.5 4.7\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg></div>\r\n                <p class=\"referral-step__title\">2. Elas entram pelo seu link</p>\r\n                <p class=\"referral-step__text\">Quem cria a conta pelo seu link (ou digita o seu código) entra no app e já fica como sua indicação.</p></div>\r\n            <div class=\"referral-step\"><div class=\"referral-step__icon\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M20 12a8 8 0 1 1-2.35-5.66\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path>\r\n                        <path d=\"M20 4v5h-5\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n                <p class=\"referral-step__title\">3. Vocês dois ganham créditos</p>\r\n                <p class=\"referral-step__text\">O indicado ganha 120 créditos ao criar a conta. Você ganha 60 quando ele completa 10 horas no app, e mais 60 nas 120 horas.</p></div></div>");
            RenderIndicados(builder);
            // Also static: the reward amounts in this table are literal text and are not derived
            // from TotalBonus.
            builder.AddMarkupContent(76, "<div class=\"credits-card\"><h2 class=\"credits-card__title\">Recompensas do programa</h2>\r\n            <div class=\"credits-table-wrap\"><table class=\"credits-table\"><thead><tr><th>Marco do indicado</th>\r\n                            <th>Você ganha</th>\r\n                            <th>O indicado ganha</th></tr></thead>\r\n                    <tbody><tr><td>Cria a conta com o seu convite</td>\r\n                            <td class=\"credits-table__amount--positive\">+60 créditos</td>\r\n                            <td class=\"credits-table__amount--positive\">+120 créditos</td></tr>\r\n                        <tr><td>Completa 120 horas na sala \"Ao vivo\"</td>\r\n                            <td class=\"referral-amount--amber\">+60 créditos</td>\r\n                            <td class=\"referral-amount--amber\">+100 créditos</td></tr>\r\n                        <tr><td>Assina o plano Diamante ou compra o pacote Ultra</td>\r\n                            <td class=\"referral-amount--purple\">+100 créditos</td>\r\n                            <td>•</td></tr></tbody></table></div>\r\n            <p class=\"credits-card__hint\" style=\"margin: var(--space-4) 0 0;\">\r\n                As recompensas são creditadas automaticamente e cada marco paga uma única vez por indicado. A recompensa de assinatura/pacote entra assim que a Loja tiver pagamento configurado.\r\n            </p></div>");
        }

        // Closes the outer referral-page div opened at sequence 0, in both the loading and the
        // loaded branch.
        builder.CloseElement();
    }

    // Cabeçalho com o próprio código e o botão de copiar o convite.
    private void RenderHero(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "referral-hero");
        builder.AddMarkupContent(5, "<div class=\"referral-hero__icon\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"9\" cy=\"8\" r=\"3.3\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\r\n                    <path d=\"M3.5 19c0-3.3 2.5-5.7 5.5-5.7s5.5 2.4 5.5 5.7\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path>\r\n                    <path d=\"M18.2 7.5v6M15.2 10.5h6\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg></div>\r\n\r\n            ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "referral-hero__body");
        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "referral-hero__code");
        // MyCode is added as text content, so the renderer HTML-encodes it rather than treating it
        // as markup.
        builder.AddContent(10, Referral.MyCode);
        builder.CloseElement();

        // EnteredCode is the code this user joined with. When present it replaces the generic hint
        // and is shown in bold.
        if (Referral.EnteredCode is not null)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "referral-hero__hint");
            builder.AddMarkupContent(13, "Você entrou com o código ");
            builder.OpenElement(14, "strong");
            builder.AddContent(15, Referral.EnteredCode);
            builder.CloseElement();
            builder.AddContent(16, ".");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(17, "<p class=\"referral-hero__hint\">Seu código de indicação: vale pra quantos streamers você quiser.</p>");
        }
        // Closes referral-hero__body, opened at sequence 6.
        builder.CloseElement();

        builder.AddMarkupContent(18, "\r\n\r\n            ");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "referral-copy");
        // Creating the callback with this as receiver makes Blazor re-render this component once
        // HandleCopy completes, in addition to its explicit StateHasChanged calls.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCopy));
        builder.AddMarkupContent(23, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><rect x=\"9\" y=\"9\" width=\"11\" height=\"11\" rx=\"2\" stroke=\"currentColor\" stroke-width=\"2\"></rect>\r\n                    <path d=\"M5 15V6a2 2 0 0 1 2-2h9\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg>\r\n                ");
        // The label follows _copied, which HandleCopy switches before each re-render.
        builder.AddContent(24, _copied ? "Convite copiado!" : "Copiar convite");
        builder.CloseElement();

        // Closes the referral-hero div opened at sequence 3.
        builder.CloseElement();
    }

    // Cartão "Indicados ativos": totais e a tabela (ou o estado vazio).
    private void RenderIndicados(RenderTreeBuilder builder)
    {
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "credits-card referral-active");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "referral-active__header");
        builder.AddMarkupContent(30, "<div><h2 class=\"credits-card__title\">Indicados ativos</h2>\r\n                    <p class=\"credits-card__hint\" style=\"margin-bottom: 0;\">Streamers que entraram no ZenneLor com o seu código.</p></div>\r\n                ");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "referral-stats");

        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "credits-badge credits-badge--green");
        // The count comes straight from the list, so it includes entries with no credited
        // milestone.
        builder.AddContent(35, Referral.Referred.Count);
        builder.AddContent(36, " indicados");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n                    ");

        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "credits-badge credits-badge--amber");
        // N0 rounds to whole hours; for example, a total of 12.7 shows as "13".
        builder.AddContent(40, TotalHours.ToString("N0", PtBr));
        builder.AddContent(41, "h na sala");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n                    ");

        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "credits-badge credits-badge--purple");
        builder.AddContent(45, "+");
        builder.AddContent(46, TotalBonus.ToString("N0", PtBr));
        builder.AddMarkupContent(47, " créditos bônus");
        builder.CloseElement();

        // These two closes end referral-stats and then referral-active__header.
        builder.CloseElement();
        builder.CloseElement();

        // An empty list swaps the table for a hint that repeats the user's own code.
        if (Referral.Referred.Count == 0)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "referral-empty");
            builder.AddMarkupContent(50, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"9\" cy=\"8\" r=\"3\" stroke=\"currentColor\" stroke-width=\"1.6\"></circle>\r\n                        <circle cx=\"17\" cy=\"9\" r=\"2.4\" stroke=\"currentColor\" stroke-width=\"1.6\"></circle>\r\n                        <path d=\"M3 19c0-3 2.5-5 6-5s6 2 6 5M15.5 14.3c2.6.3 4.5 2 4.5 4.7\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\"></path></svg>\r\n                    ");
            builder.OpenElement(51, "p");
            builder.AddMarkupContent(52, "Nenhum indicado ainda. Compartilhe o código ");
            builder.OpenElement(53, "strong");
            builder.AddContent(54, Referral.MyCode);
            builder.CloseElement();
            builder.AddMarkupContent(55, " com streamers pra começar a acumular bônus.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "credits-table-wrap");
            builder.OpenElement(58, "table");
            builder.AddAttribute(59, "class", "credits-table");
            builder.AddMarkupContent(60, "<thead><tr><th>Canal</th>\r\n                                <th>Entrou em</th>\r\n                                <th>Horas na sala</th>\r\n                                <th>Marcos batidos</th></tr></thead>\r\n                        ");
            builder.OpenElement(61, "tbody");

            // Rows follow the order of Referral.Referred, with no sorting here. Sequence numbers
            // 62–75 repeat for every row, so rows are matched by position across renders.
            foreach (var indicado in Referral.Referred)
            {
                builder.OpenElement(62, "tr");

                builder.OpenElement(63, "td");
                builder.AddContent(64, indicado.Slug);
                builder.CloseElement();
                builder.AddMarkupContent(65, "\r\n                                    ");

                builder.OpenElement(66, "td");
                // ReferredAt is converted to the local time zone before formatting, so near
                // midnight the day shown can differ from the stored day.
                builder.AddContent(67, indicado.ReferredAt.ToLocalTime().ToString("dd/MM/yyyy"));
                builder.CloseElement();
                builder.AddMarkupContent(68, "\r\n                                    ");

                builder.OpenElement(69, "td");
                builder.AddContent(70, indicado.Hours.ToString("N0", PtBr));
                builder.AddContent(71, "h");
                builder.CloseElement();
                builder.AddMarkupContent(72, "\r\n                                    ");

                builder.OpenElement(73, "td");
                // Each credited milestone adds its own badge, and an entry with neither flag
                // leaves this cell empty.
                if (indicado.JoinedCredited)
                    builder.AddMarkupContent(74, "<span class=\"credits-badge credits-badge--green\">Entrou</span>");
                if (indicado.HoursCredited)
                    builder.AddMarkupContent(75, "<span class=\"credits-badge credits-badge--amber\">120h</span>");
                builder.CloseElement();

                builder.CloseElement();
            }

            // Closes tbody, table and credits-table-wrap, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the credits-card opened at sequence 26.
        builder.CloseElement();
    }

    /// <summary>
    /// The label only changes if the clipboard write succeeds. A null code, or a JSException from
    /// the browser call, returns before _copied is touched, so the label stays as it was.
    /// </summary>
    private async Task HandleCopy()
    {
        if (Referral.MyCode is null) return;

        try
        {
            // Copies the whole invitation message, not just the code, by calling the browser
            // clipboard API through its global path.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", MensagemDoConvite(Referral.MyCode));
        }
        catch (JSException)
        {
            return;
        }

        // Cancels the pending reset of an earlier click before starting a new one. For example,
        // clicks at 0 s and 1 s cancel the first delay, and the label returns at 2.8 s, 1800 ms
        // after the second click.
        _copyCts?.Cancel();
        _copyCts = new CancellationTokenSource();
        // The token is captured locally, so this call keeps waiting on its own source even after a
        // later click replaces _copyCts.
        var token = _copyCts.Token;
        _copied = true;
        StateHasChanged();

        try
        {
            // The label stays on its confirmation text for 1800 ms. Only a delay that was not
            // cancelled reaches the reset below.
            await Task.Delay(1800, token);
            _copied = false;
            StateHasChanged();
        }
        catch (TaskCanceledException)
        {
            // Nova cópia ou página fechada no meio do timer — o fim desse ciclo é descartado.
        }
    }

    /// <summary>
    /// Unsubscribes from the service so it no longer calls this instance, and cancels any pending
    /// copy timer so its reset does not run after the page is gone.
    /// </summary>
    public void Dispose()
    {
        Referral.OnChange -= StateHasChanged;
        _copyCts?.Cancel();
    }
}
