/*
 * Renders the signed-in user's dashboard by hand with a RenderTreeBuilder. On every render it
 * reads the Twitch account, account summary, points and optional ChannelStore services directly,
 * keeping only a few fields of its own. OnInitializedAsync subscribes StateHasChanged to the
 * OnChange events of those services, so their updates redraw the page, and loads the user's own
 * boost status plus, when there is no store, the active boost count. Dispose removes exactly the
 * same subscriptions. The boost, auto-renew and verify handlers set a busy flag, render once so
 * the control shows progress, await one service call, then clear the flag.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;

namespace ZenneLor.Shared.Pages;

/// <summary>
/// O <c>/painel</c>, a área de quem está logado: saldo de créditos, horas, canal da Twitch
/// conectado e o formulário pra turbinar a própria live na grade.
/// </summary>
[Route("/painel")]
public class Painel : ComponentBase, IDisposable
{
    [Inject] private ITwitchConta Twitch { get; set; } = default!;
    [Inject] private AccountService Account { get; set; } = default!;
    [Inject] private PointsService Points { get; set; } = default!;
    /// <summary>
    /// Used only to resolve ChannelStore optionally: an [Inject] property whose service is not
    /// registered makes component activation throw, while GetService returns null.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;

    /// <summary>
    /// Shared culture for number and time formatting, so figures use the Brazilian thousands
    /// separator, for example 1234 becomes "1.234".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Preço de uma hora de impulso, em créditos.</summary>
    private const int CreditosPorHora = 60;

    /// <summary>
    /// Ready-made SVG markup for the stat badges and buttons, inserted raw with AddMarkupContent
    /// and never encoded.
    /// </summary>
    private const string IconeMonitor =
        "<svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><rect x=\"3\" y=\"4\" width=\"18\" height=\"13\" rx=\"2\" stroke=\"currentColor\" stroke-width=\"2\"></rect><path d=\"M8 21h8M12 17v4\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg>";

    private const string IconeRaio =
        "<svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M13 2 4 14h6l-1 8 9-12h-6l1-8Z\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>";

    private const string IconeMoeda =
        "<svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle><path d=\"M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>";

    private const string IconeRelogio =
        "<svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle><path d=\"M12 7v5l3.5 2\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>";

    private const string IconeTwitch =
        "<span class=\"account-kick-icon account-kick-icon--twitch\"><svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path fill=\"currentColor\" d=\"M4.3 2 3 5.4V20h4.9v2.7h2.8l2.7-2.7h4L22 15.4V2H4.3Zm15.9 12.5-3.1 3.1h-4.9l-2.7 2.7v-2.7H5.5V3.8h14.7v10.7ZM17.1 7.3h-1.8v5.3h1.8V7.3Zm-4.9 0h-1.8v5.3h1.8V7.3Z\"></path></svg></span>";

    private const string IconeVerificar =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M20 12a8 8 0 1 1-2.35-5.66\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path><path d=\"M20 4v5h-5\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>";

    /// <summary>
    /// Boost button state: _boostBusy disables the button and swaps its label, _boostError holds
    /// the message from the last failed attempt, and _boostSuccess shows the confirmation line.
    /// HandleBoostClick resets all three at the start of each attempt.
    /// </summary>
    private bool _boostBusy;
    private string? _boostError;
    private bool _boostSuccess;

    /// <summary>
    /// Disables the auto-renew checkbox while SetAutoBoostAsync is pending, so a second change
    /// can't start until the first returns.
    /// </summary>
    private bool _autoBoostBusy;

    /// <summary>
    /// Só "giro" do botão Verificar, visual, enquanto a re-checagem do status da Twitch roda.
    /// </summary>
    private bool _verifyBusy;

    /// <summary>
    /// O ChannelStore do dash, quando registrado. Sem ele o painel conta os impulsos ativos
    /// direto no banco (ver CountActiveBoostsAsync).
    /// </summary>
    private ChannelStore? _store;
    /// <summary>
    /// Active boost count read from the database. It is filled only when there is no store and
    /// stays null until the first query returns, which BoostedCount shows as 0.
    /// </summary>
    private int? _boostedNoBanco;
    /// <summary>
    /// The user's own boost status. While it is null, no running or saved boost line is drawn.
    /// </summary>
    private PointsService.MeuImpulso? _meuImpulso;

    /// <summary>
    /// O nome de quem está logado: o nome do resumo da conta, senão o login da Twitch, senão
    /// a parte antes do @ do e-mail ("você" se nada disso existe).
    /// </summary>
    private string DisplayName =>
        Account.Summary?.DisplayName
        ?? Twitch.Login
        ?? Auth.CurrentUser?.Email?.Split('@')[0]
        ?? "você";

    /// <summary>
    /// Contagem de impulso ativo (is_boosted) exibida no card "Impulsos ativos" do painel. Usa o
    /// snapshot do store (canais ja carregados pelo dash) e so consulta o banco quando o store nao
    /// esta disponivel.
    /// </summary>
    private int BoostedCount =>
        _store is { } store
            ? store.LiveChannels.Count(c => c.IsBoosted)
            : _boostedNoBanco ?? 0;

    /// <summary>
    /// Wraps an icon in a badge div whose colour modifier class comes from cor. classeExtra is
    /// appended with no separator, so it must start with a space, as in " painel-boost-icon".
    /// </summary>
    private static string Selo(string cor, string icone, string classeExtra = "") =>
        $"<div class=\"credits-stat__icon-badge credits-stat__icon-badge--{cor}{classeExtra}\">{icone}</div>";

    /// <summary>
    /// Sequence numbers are fixed literals that rise in source order and are unique across both
    /// branches. Blazor diffs frames by these numbers, so a new element needs its own unused
    /// number, not a renumbering of the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "painel-page");

        // Until the account summary has loaded, the page holds nothing but the loading message.
        // Account.OnChange triggers the re-render that replaces it.
        if (!Account.HasLoaded)
        {
            builder.AddMarkupContent(2, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
        }
        else
        {
            // Cabeçalho
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "painel-page__header");
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "empty-state__title");
            builder.AddAttribute(7, "style", "margin: 0;");
            // DisplayName is added as text content, so any markup in the name is encoded rather
            // than interpreted.
            builder.AddContent(8, $"Bom te ver, {DisplayName}!");
            builder.CloseElement();
            builder.AddMarkupContent(9, "<p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">Resumo da comunidade ZenneLor e do seu apoio.</p>");
            builder.CloseElement();

            // Números
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "painel-stats");

            // The "Lives agora" card exists only with a ChannelStore, because there is no database
            // fallback for the live count as there is for boosts.
            if (_store is { } store)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "credits-stat");
                builder.AddMarkupContent(14, Selo("green", IconeMonitor));
                builder.AddMarkupContent(15, "<p class=\"credits-stat__label\">Lives agora</p>");
                builder.OpenElement(16, "p");
                builder.AddAttribute(17, "class", "credits-stat__value");
                builder.AddContent(18, store.LiveCount);
                builder.CloseElement();
                builder.OpenElement(19, "p");
                builder.AddAttribute(20, "class", "credits-stat__hint");
                builder.AddContent(21, $"{store.LiveCount} na Twitch");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "credits-stat");
            builder.AddMarkupContent(24, Selo("purple", IconeRaio));
            builder.AddMarkupContent(25, "<p class=\"credits-stat__label\">Impulsos ativos</p>");
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "credits-stat__value");
            // With a store this counts live channels flagged IsBoosted; without one it shows the
            // stored database count.
            builder.AddContent(28, BoostedCount);
            builder.CloseElement();
            builder.AddMarkupContent(29, "<p class=\"credits-stat__hint\">sendo exibidos agora</p>");
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "credits-stat");
            builder.AddMarkupContent(32, Selo("green", IconeMoeda));
            builder.AddMarkupContent(33, "<p class=\"credits-stat__label\">Créditos</p>");
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "class", "credits-stat__value");
            // The balance uses pt-BR N0, with no decimals and a period as thousands separator.
            builder.AddContent(36, Points.Points.ToString("N0", PtBr));
            builder.CloseElement();
            builder.CloseElement();

            // Missing summary values fall back to 0. N0 rounds decimal hours to whole numbers, so
            // 12.6m total hours renders as "13h".
            var horasTotais = Account.Summary?.TotalHours ?? 0m;
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "credits-stat");
            builder.AddMarkupContent(39, Selo("green", IconeRelogio));
            builder.AddMarkupContent(40, "<p class=\"credits-stat__label\">Horas online</p>");
            builder.OpenElement(41, "p");
            builder.AddAttribute(42, "class", "credits-stat__value");
            builder.AddContent(43, horasTotais.ToString("N0", PtBr) + "h");
            builder.CloseElement();
            builder.CloseElement();

            var horasHoje = Account.Summary?.HoursToday ?? 0m;
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "credits-stat");
            builder.AddMarkupContent(46, Selo("amber", IconeRelogio));
            builder.AddMarkupContent(47, "<p class=\"credits-stat__label\">Horas hoje</p>");
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "class", "credits-stat__value");
            // Today's hours are shown against a fixed 24 as "x/24".
            builder.AddContent(50, horasHoje.ToString("N0", PtBr) + "/24");
            builder.CloseElement();
            builder.AddMarkupContent(51, "<p class=\"credits-stat__hint\">limite diário</p>");
            builder.CloseElement();

            builder.CloseElement(); // painel-stats

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "painel-main");

            // Card de impulso
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "credits-card painel-boost-card");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "painel-card-title");
            builder.AddMarkupContent(58, Selo("purple", IconeRaio, " painel-boost-icon"));
            builder.OpenElement(59, "div");
            builder.AddMarkupContent(60, "<h2 class=\"credits-card__title\" style=\"margin: 0;\">Impulsionar minha live</h2>");
            builder.OpenElement(61, "p");
            builder.AddAttribute(62, "class", "credits-card__hint");
            builder.AddAttribute(63, "style", "margin: 2px 0 0;");
            // The price shown here comes from this constant, while BoostAsync is passed only an
            // hour count, not the price.
            builder.AddContent(64, CreditosPorHora);
            builder.AddMarkupContent(65, " créditos/hora, sua live entra em destaque na grade \"Ao vivo\". O tempo só conta com a live no ar.");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The boost form needs a connected Twitch login. Without one the card shows just a
            // hint to connect.
            if (Twitch.Login is null)
            {
                builder.AddMarkupContent(66, "<p class=\"credits-card__hint\">Conecte sua Twitch pra poder impulsionar.</p>");
            }
            else
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "account-kick-row");
                builder.AddAttribute(69, "style", "margin-bottom: var(--space-4);");
                // Shows the channel's avatar when there is one, otherwise the generic Twitch icon.
                // The connection card repeats the same choice further down.
                if (Twitch.Avatar is not null)
                {
                    builder.OpenElement(70, "img");
                    builder.AddAttribute(71, "class", "account-kick-icon account-kick-icon--photo");
                    builder.AddAttribute(72, "src", Twitch.Avatar);
                    builder.AddAttribute(73, "alt", "");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(74, IconeTwitch);
                }
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "account-kick-name");
                builder.AddContent(77, Twitch.Login);
                builder.CloseElement();
                builder.CloseElement();

                // Three cases: a running boost shows its end time plus any saved minutes, a boost
                // with only saved minutes says it starts when the live opens, and otherwise
                // nothing is drawn.
                if (_meuImpulso is { } impulso)
                {
                    if (impulso.Ate is { } ate)
                    {
                        // Saved minutes are appended only when positive, for example 90 gives " ·
                        // mais 1h30 guardados".
                        var guardado = impulso.GuardadoMinutos > 0
                            ? " · mais " + FormatarMinutos(impulso.GuardadoMinutos) + " guardados"
                            : "";
                        builder.OpenElement(78, "p");
                        builder.AddAttribute(79, "class", "credits-card__success");
                        builder.AddAttribute(80, "style", "margin: 0 0 var(--space-3);");
                        // The end time is converted with ToLocalTime before formatting as 24-hour
                        // HH:mm.
                        builder.AddContent(81, "Impulso correndo até " + ate.ToLocalTime().ToString("HH:mm", PtBr) + guardado);
                        builder.CloseElement();
                    }
                    else if (impulso.GuardadoMinutos > 0)
                    {
                        builder.OpenElement(82, "p");
                        builder.AddAttribute(83, "class", "credits-card__hint");
                        builder.AddAttribute(84, "style", "margin: 0 0 var(--space-3);");
                        builder.AddContent(85, $"Impulso guardado: {FormatarMinutos(impulso.GuardadoMinutos)}. Começa a contar quando a sua live abrir.");
                        builder.CloseElement();
                    }
                }

                builder.OpenElement(86, "label");
                builder.AddAttribute(87, "class", "account-checkbox");
                builder.AddAttribute(88, "style", "margin-top: 0; margin-bottom: var(--space-4);");
                builder.OpenElement(89, "input");
                builder.AddAttribute(90, "type", "checkbox");
                // The checked state flows one way from Points.AutoBoostEnabled, with no two-way
                // binding, so the box reflects the user's click only as far as the service state
                // and a later re-render agree with it.
                builder.AddAttribute(91, "checked", Points.AutoBoostEnabled);
                // Creating the callback with this as receiver makes Blazor re-render the component
                // once the handler's task completes. That re-render clears the busy state shown in
                // the UI.
                builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleAutoBoostChange));
                builder.AddAttribute(93, "disabled", _autoBoostBusy);
                builder.CloseElement();
                builder.AddContent(94, " Renovar automaticamente a cada hora enquanto eu tiver créditos e estiver ao vivo");
                builder.CloseElement();

                builder.OpenElement(95, "button");
                builder.AddAttribute(96, "type", "button");
                builder.AddAttribute(97, "class", "kick-button credits-card__submit");
                builder.AddAttribute(98, "disabled", _boostBusy);
                builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBoostClick));
                // The label switches to "Aguarde…" while a boost request is in flight.
                builder.AddContent(100, _boostBusy ? "Aguarde…" : $"Impulsionar por {CreditosPorHora} créditos/h");
                builder.CloseElement();

                // Error and success are mutually exclusive, because HandleBoostClick sets exactly
                // one of them after each attempt.
                if (_boostError is not null)
                {
                    builder.OpenElement(101, "p");
                    builder.AddAttribute(102, "class", "auth-form__error");
                    builder.AddContent(103, _boostError);
                    builder.CloseElement();
                }

                if (_boostSuccess)
                {
                    builder.AddMarkupContent(104, "<p class=\"credits-card__success\">+1h de impulso! Ele só conta com a live no ar: se ela estiver fechada, fica guardado até abrir.</p>");
                }
            }
            builder.CloseElement(); // painel-boost-card

            // Card de conexão
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "credits-card");
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "painel-card-title");
            builder.AddMarkupContent(109, "<h2 class=\"credits-card__title\" style=\"margin: 0;\">Conexão do perfil</h2>");
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "type", "button");
            builder.AddAttribute(112, "class", "painel-verify");
            // The Verify button is available whether or not a channel is connected, and is
            // disabled while a check runs.
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleVerify));
            builder.AddAttribute(114, "disabled", _verifyBusy);
            builder.AddMarkupContent(115, IconeVerificar);
            builder.AddContent(116, _verifyBusy ? "Verificando…" : "Verificar");
            builder.CloseElement();
            builder.CloseElement();

            if (Twitch.Login is not null)
            {
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "account-kick-row");
                if (Twitch.Avatar is not null)
                {
                    builder.OpenElement(119, "img");
                    builder.AddAttribute(120, "class", "account-kick-icon account-kick-icon--photo");
                    builder.AddAttribute(121, "src", Twitch.Avatar);
                    builder.AddAttribute(122, "alt", "");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(123, IconeTwitch);
                }
                builder.OpenElement(124, "span");
                builder.AddAttribute(125, "class", "account-kick-name");
                builder.AddContent(126, Twitch.Login);
                builder.CloseElement();
                // Shows the "logged in" badge whenever a Twitch login is present.
                builder.AddMarkupContent(127, " <span class=\"credits-badge credits-badge--green\">✓ Logado</span>");
                builder.CloseElement();
                builder.AddMarkupContent(128, "<p class=\"credits-card__hint\" style=\"margin: var(--space-4) 0 0;\">É com esse canal que sua live aparece na grade \"Ao vivo\" do aplicativo e recebe os impulsos.</p>");
            }
            else
            {
                builder.AddMarkupContent(129, "<p class=\"credits-card__hint\">Nenhum canal da Twitch conectado ainda.</p>");
                builder.OpenElement(130, "button");
                builder.AddAttribute(131, "type", "button");
                builder.AddAttribute(132, "class", "kick-button");
                // The Twitch connection flow is delegated to the service together with the auth
                // session. The page re-renders when the callback completes.
                builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Twitch.ConnectAsync(Auth)));
                builder.AddContent(134, "Conectar a Twitch");
                builder.CloseElement();
            }
            builder.CloseElement(); // credits-card

            builder.CloseElement(); // painel-main
        }

        builder.CloseElement(); // painel-page
    }

    /// <summary>
    /// Subscriptions are made before the first await, so changes raised while the boost data loads
    /// still redraw the page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Returns null when no ChannelStore is registered, which switches BoostedCount and the
        // live card to their store-less behaviour.
        _store = Services.GetService<ChannelStore>();
        if (_store is not null)
        {
            _store.OnChange += StateHasChanged;
        }
        Points.OnChange += StateHasChanged;
        Account.OnChange += StateHasChanged;

        if (_store is null)
        {
            // The database count is queried only without a store. With a store, the store's own
            // snapshot already provides it.
            _boostedNoBanco = await Points.CountActiveBoostsAsync();
        }

        // Loaded in both cases, since the user's own boost status is not part of the store
        // snapshot.
        _meuImpulso = await Points.MeuImpulsoAsync(Auth);
    }

    /// <summary>
    /// Under an hour it gives minutes, otherwise hours plus two-digit leftover minutes when there
    /// are any. For example 45 gives "45 min", 60 gives "1h", and 125 gives 125/60 = 2 and 125%60 =
    /// 5, so "2h05".
    /// </summary>
    private static string FormatarMinutos(int minutos) =>
        minutos < 60 ? $"{minutos} min" : $"{minutos / 60}h{(minutos % 60 > 0 ? $"{minutos % 60:00}" : "")}";

    /// <summary>
    /// Buys one hour of boost for the logged-in user. A null result from BoostAsync counts as
    /// success, and any other string is shown to the user as the error message.
    /// </summary>
    private async Task HandleBoostClick()
    {
        // Earlier messages are cleared and the busy state is drawn before the await, so the button
        // shows "Aguarde…" and is disabled while the request runs.
        _boostError = null;
        _boostSuccess = false;
        _boostBusy = true;
        StateHasChanged();
        var erro = await Points.BoostAsync(Auth, 1);
        _boostBusy = false;
        if (erro is null)
        {
            _boostSuccess = true;
            // After a successful boost, the count is refreshed from the database only when there
            // is no store. With a store, the count follows the store's own change notifications.
            if (_store is null)
            {
                _boostedNoBanco = await Points.CountActiveBoostsAsync();
            }
            // Reloads the user's boost status so the end time or saved minutes reflect the hour
            // just bought.
            _meuImpulso = await Points.MeuImpulsoAsync(Auth);
        }
        else _boostError = erro;
    }

    /// <summary>
    /// Sends the new checkbox state to the service. The change event value is treated as true only
    /// when it is the boolean true, and anything else turns auto-renew off.
    /// </summary>
    private async Task HandleAutoBoostChange(ChangeEventArgs e)
    {
        _autoBoostBusy = true;
        // Renders immediately so the checkbox is disabled during the call. The EventCallback
        // re-render afterwards re-enables it and picks up the service's new state.
        StateHasChanged();
        await Points.SetAutoBoostAsync(Auth, e.Value is true);
        _autoBoostBusy = false;
    }

    /// <summary>
    /// Força uma re-checagem do status da Twitch, com o botão "girando" enquanto roda.
    /// </summary>
    private async Task HandleVerify()
    {
        // The flag is drawn before the await so the button shows "Verificando…" and can't be
        // pressed again. The EventCallback re-render after completion restores it.
        _verifyBusy = true;
        StateHasChanged();
        await Twitch.RefreshStatusAsync(Auth);
        _verifyBusy = false;
    }

    /// <summary>
    /// Removes the same delegates added in OnInitializedAsync, so the long-lived services no longer
    /// call StateHasChanged on a disposed component. Method-group delegates compare equal to the
    /// ones subscribed, so each removal matches its subscription.
    /// </summary>
    public void Dispose()
    {
        // The same null check as at subscription time, since a store is subscribed only when one
        // was resolved.
        if (_store is not null)
        {
            _store.OnChange -= StateHasChanged;
        }
        Points.OnChange -= StateHasChanged;
        Account.OnChange -= StateHasChanged;
    }
}
