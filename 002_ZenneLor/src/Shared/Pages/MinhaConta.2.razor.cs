/*
 * Renders the account page by hand with a RenderTreeBuilder: a loading placeholder until the
 * account service has loaded, then a profile card followed by a column of settings cards. Profile
 * data is read from the injected services on every render, while the component's own fields hold
 * only form text, busy flags, the theme toggle and messages. The page subscribes to the change
 * events of the account, frame, chat-authorization and cosmetics services when initialized and
 * removes those handlers in Dispose. After the first render it reads the saved Pass theme choice
 * and seeds the display-name input.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZenneLor.Services;
using ZenneLor.Shared.Components;

namespace ZenneLor.Shared.Pages;

/// <summary>
/// Página da conta (/minha-conta). Mostra o avatar (com a moldura equipada,
/// se houver) ou a inicial do nome, nome, selo/emote/título do Passe, email,
/// badges (tempo de casa em verde, Ferro em violeta) e a lista "Membro desde /
/// Dias ativos / Créditos / Código de indicação". Abaixo ficam os cards de
/// dados do perfil (nome editável), resgate de código promocional, tema do
/// Passe, molduras, conta da Kick, tiers, contas de apoio, acessos e "Sair da conta".
/// </summary>
[Route("/minha-conta")]
public class MinhaConta : ComponentBase, IDisposable
{
    /// <summary>
    /// One pt-BR culture is reused for the member-since date and for the N0 number formats, so
    /// credits read as 12.345 rather than 12,345.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// These services come from dependency injection; default! only silences the nullable warning,
    /// since the framework sets injected properties before OnInitializedAsync runs.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private CosmeticosService Cosmeticos { get; set; } = default!;
    [Inject] private FramesService Frames { get; set; } = default!;
    [Inject] private AccountService Account { get; set; } = default!;
    [Inject] private IKickOAuthEstado KickOAuth { get; set; } = default!;
    [Inject] private IKickLogin KickLogin { get; set; } = default!;
    [Inject] private KickAuthService KickAuth { get; set; } = default!;
    [Inject] private ReferralService Referral { get; set; } = default!;
    [Inject] private PointsService Points { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;

    /// <summary>
    /// Error string returned by ConectarKick's authorization attempt; null hides the message under
    /// the button.
    /// </summary>
    private string? _kickOAuthErro;

    /// <summary>
    /// State of the display-name form: _nameInput mirrors the text box through oninput, and the
    /// error and saved flags are cleared at the start of every submit so only the latest outcome
    /// shows.
    /// </summary>
    private string _nameInput = string.Empty;
    private string? _nameError;
    private bool _nameSaved;
    private bool _nameBusy;

    /// <summary>
    /// Starts true so the theme checkbox is ticked until OnAfterRenderAsync reads the stored
    /// choice, which matches the rule that only a stored "off" turns it off.
    /// </summary>
    private bool _temaLigado = true;
    /// <summary>
    /// _frameBusy disables every Equipar and Remover button at once while one equip request is
    /// running.
    /// </summary>
    private bool _frameBusy;
    private string? _frameError;

    /// <summary>
    /// State of the promo-code form; _codigoGanho holds the credits from the last successful
    /// redemption, and any value above zero shows the success line.
    /// </summary>
    private string _codigoInput = string.Empty;
    private bool _codigoBusy;
    private string? _codigoError;
    private int _codigoGanho;

    /// <summary>
    /// Until Account.HasLoaded is true only the loading placeholder is rendered, so neither section
    /// is built before the first load finishes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "account-page");

        if (!Account.HasLoaded)
        {
            builder.AddMarkupContent(2, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
        }
        else
        {
            // Each of these methods opens its own region, which restarts sequence numbering, so
            // both can use small sequence numbers without clashing with each other.
            RenderPerfil(builder);
            RenderPainel(builder);
        }

        builder.CloseElement();
    }

    // Cartão do topo: avatar, nome, enfeites, email, badges e a lista de dados
    private void RenderPerfil(RenderTreeBuilder builder)
    {
        // Region 10 scopes this card's sequence numbers; RenderAvatar is then wrapped in the
        // nested regions 6 and 14 because it uses its own sequence numbers 0 to 6 in both
        // branches.
        builder.OpenRegion(10);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "account-profile-card");

        // With a frame equipped, the avatar sits inside a span that also draws the ring and the
        // frame's icon; the inline style comes from RingStyle for that key and the tooltip from
        // EquippedFrameLabel.
        if (Frames.EquippedFrame is not null)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "profile-frame profile-frame--lg");
            builder.AddAttribute(4, "title", EquippedFrameLabel);
            builder.AddAttribute(5, "style", FramesService.RingStyle(Frames.EquippedFrame));

            builder.OpenRegion(6);
            RenderAvatar(builder);
            builder.CloseRegion();

            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "profile-frame__ring");
            builder.AddAttribute(9, "aria-hidden", "true");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "profile-frame__ornament");
            builder.OpenComponent<FrameIcon>(12);
            builder.AddComponentParameter(13, "Category", Frames.EquippedFrame);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenRegion(14);
            RenderAvatar(builder);
            builder.CloseRegion();
        }

        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "account-name");
        builder.AddContent(17, DisplayNameOrFallback);
        // When Selo returns a value for MeuSelo, its first item becomes the tooltip and its second
        // the visible content; a null result renders no seal.
        if (CosmeticosService.Selo(Cosmeticos.MeuSelo) is { } selo)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "enfeite enfeite--selo");
            builder.AddAttribute(20, "title", selo.Item1);
            builder.AddContent(21, selo.Item2);
            builder.CloseElement();
        }
        if (Cosmeticos.TemEmote)
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "enfeite enfeite--emote");
            builder.AddAttribute(24, "title", "Emote exclusivo do Passe");
            builder.AddContent(25, "🍀");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Cosmeticos.TemTitulo)
        {
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "enfeite enfeite--titulo");
            builder.AddContent(28, "Veterano do Passe");
            builder.CloseElement();
        }

        builder.OpenElement(29, "p");
        builder.AddAttribute(30, "class", "account-email");
        // A missing user or email renders an empty paragraph instead of failing, because
        // AddContent accepts a null string.
        builder.AddContent(31, Auth.CurrentUser?.Email);
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "account-badges");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "credits-badge credits-badge--green");
        // The green badge text comes from TenureBadge; the violet Ferro badge is fixed markup and
        // shows for every account.
        builder.AddContent(36, TenureBadge);
        builder.CloseElement();
        // Whitespace between the two inline badges keeps a visible gap between them.
        builder.AddMarkupContent(37, "\n                ");
        builder.AddMarkupContent(38, "<span class=\"credits-badge credits-badge--purple\">Ferro</span>");
        builder.CloseElement();

        // ToLocalTime shifts the stored time to the device's zone before it is formatted as day,
        // full Portuguese month name and year; a null summary or date gives the placeholder "•".
        var membroDesde = Account.Summary?.MemberSince?.ToLocalTime()
            .ToString("dd 'de' MMMM 'de' yyyy", PtBr) ?? "•";

        builder.OpenElement(39, "dl");
        builder.AddAttribute(40, "class", "account-info-list");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "account-info-row");
        builder.AddMarkupContent(43, "<dt>Membro desde</dt>");
        builder.OpenElement(44, "dd");
        builder.AddContent(45, membroDesde);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "account-info-row");
        builder.AddMarkupContent(48, "<dt>Dias ativos</dt>");
        builder.OpenElement(49, "dd");
        // A missing summary shows 0 days, the same value TenureBadge treats as Novato.
        builder.AddContent(50, Account.Summary?.ActiveDays ?? 0);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "account-info-row");
        builder.AddMarkupContent(53, "<dt>Créditos</dt>");
        builder.OpenElement(54, "dd");
        builder.AddAttribute(55, "class", "account-info-row__value--green");
        // N0 with the pt-BR culture groups thousands with dots and drops decimals, so 1234567
        // shows as 1.234.567.
        builder.AddContent(56, Points.Points.ToString("N0", PtBr));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "account-info-row");
        builder.AddMarkupContent(59, "<dt>Código de indicação</dt>");
        builder.OpenElement(60, "dd");
        builder.AddAttribute(61, "class", "account-info-row__value--green");
        // A null code renders an empty value cell.
        builder.AddContent(62, Referral.MyCode);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    // Foto da Kick quando vinculada; senão um círculo com a inicial do nome
    private void RenderAvatar(RenderTreeBuilder builder)
    {
        // A linked avatar URL takes priority; otherwise the placeholder circle shows
        // InitialLetter. Both branches use sequence numbers local to the caller's region.
        if (KickAuth.LinkedAvatarUrl is not null)
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "class", "account-avatar");
            builder.AddAttribute(2, "src", KickAuth.LinkedAvatarUrl);
            builder.AddAttribute(3, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "account-avatar account-avatar--placeholder");
            builder.AddContent(6, InitialLetter);
            builder.CloseElement();
        }
    }

    // Coluna principal com os cards de edição e configuração
    private void RenderPainel(RenderTreeBuilder builder)
    {
        // Region 20 gives this column its own sequence space; the cards below appear in the order
        // they are built.
        builder.OpenRegion(20);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "account-main");

        // Dados do perfil
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "credits-card");
        builder.AddMarkupContent(4, "<h2 class=\"credits-card__title\">Dados do perfil</h2>");
        builder.OpenElement(5, "form");
        builder.AddAttribute(6, "class", "account-name-form");
        // Passing this as the receiver makes the component re-render after HandleSaveName, and the
        // prevent-default flag stops the browser's own form submission from reloading the page.
        builder.AddAttribute(7, "onsubmit", EventCallback.Factory.Create(this, HandleSaveName));
        builder.AddEventPreventDefaultAttribute(8, "onsubmit", true);
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "auth-form__label account-name-form__field");
        builder.AddContent(11, "Nome de exibição ");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "class", "auth-form__input");
        builder.AddAttribute(14, "type", "text");
        // maxlength only limits typing in the browser; HandleSaveName trims the text and rejects
        // blanks but does not check the length itself.
        builder.AddAttribute(15, "maxlength", "40");
        builder.AddAttribute(16, "value", _nameInput);
        // Each keystroke updates _nameInput and, through the EventCallback, re-renders, so the
        // value attribute stays in step with the box.
        builder.AddAttribute(17, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => _nameInput = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "submit");
        builder.AddAttribute(20, "class", "kick-button credits-card__submit account-name-form__submit");
        // _nameBusy is true while UpdateDisplayNameAsync runs, which disables the button and swaps
        // its text so it cannot be clicked again meanwhile.
        builder.AddAttribute(21, "disabled", _nameBusy);
        builder.AddContent(22, _nameBusy ? "Aguarde…" : "Salvar alterações");
        builder.CloseElement();
        builder.CloseElement();
        if (_nameError is not null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "auth-form__error");
            builder.AddContent(25, _nameError);
            builder.CloseElement();
        }
        if (_nameSaved)
        {
            builder.AddMarkupContent(26, "<p class=\"credits-card__success\">Nome atualizado!</p>");
        }
        builder.CloseElement();

        // Resgatar código promocional
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "credits-card");
        builder.AddMarkupContent(29, "<h2 class=\"credits-card__title\">Resgatar código</h2>");
        builder.OpenElement(30, "form");
        builder.AddAttribute(31, "class", "account-name-form");
        builder.AddAttribute(32, "onsubmit", EventCallback.Factory.Create(this, HandleResgatar));
        builder.AddEventPreventDefaultAttribute(33, "onsubmit", true);
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "auth-form__label account-name-form__field");
        builder.AddContent(36, "Código ");
        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "class", "auth-form__input");
        builder.AddAttribute(39, "type", "text");
        builder.AddAttribute(40, "maxlength", "32");
        builder.AddAttribute(41, "placeholder", "Ex: GIFT-1A2B3C4D");
        builder.AddAttribute(42, "autocomplete", "off");
        // The uppercase transform is visual only: _codigoInput keeps the case as typed, and
        // HandleResgatar only trims it before sending.
        builder.AddAttribute(43, "style", "text-transform: uppercase;");
        builder.AddAttribute(44, "value", _codigoInput);
        builder.AddAttribute(45, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => _codigoInput = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "submit");
        builder.AddAttribute(48, "class", "kick-button credits-card__submit account-name-form__submit");
        builder.AddAttribute(49, "disabled", _codigoBusy);
        builder.AddContent(50, _codigoBusy ? "Aguarde…" : "Resgatar");
        builder.CloseElement();
        builder.CloseElement();
        if (_codigoError is not null)
        {
            builder.OpenElement(51, "p");
            builder.AddAttribute(52, "class", "auth-form__error");
            builder.AddContent(53, _codigoError);
            builder.CloseElement();
        }
        // Zero hides this line, so a redemption that returns zero credits with no error shows
        // neither message.
        if (_codigoGanho > 0)
        {
            builder.OpenElement(54, "p");
            builder.AddAttribute(55, "class", "credits-card__success");
            builder.AddContent(56, "Código resgatado! +");
            builder.AddContent(57, _codigoGanho.ToString("N0", PtBr));
            builder.AddContent(58, " créditos.");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Tema do Passe (só pra quem desbloqueou)
        if (Cosmeticos.TemTema)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "credits-card");
            builder.AddMarkupContent(61, "<h2 class=\"credits-card__title\">Tema do Passe</h2>");
            builder.AddMarkupContent(62, "<p class=\"credits-card__hint\">Troca a cor do ZenneLor pelo dourado do Passe de Batalha, no app e no site.</p>");
            builder.OpenElement(63, "label");
            builder.AddAttribute(64, "class", "account-checkbox");
            builder.OpenElement(65, "input");
            builder.AddAttribute(66, "type", "checkbox");
            builder.AddAttribute(67, "checked", _temaLigado);
            builder.AddAttribute(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AlternarTema));
            builder.CloseElement();
            builder.AddContent(69, " Usar o tema do Passe");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Molduras
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "credits-card");
        builder.AddMarkupContent(72, "<h2 class=\"credits-card__title\">Molduras</h2>");
        builder.AddMarkupContent(73, "<p class=\"credits-card__hint\">Chegue em 1º lugar em alguma categoria do Ranking, bata uma sequência de dias seguidos de check-in ou resgate os níveis do Passe de Batalha pra desbloquear a moldura pra sempre.</p>");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "frame-gallery");
        // Every category is listed, locked or not; a slot is unlocked when its key is in
        // UnlockedFrames and equipped when it equals EquippedFrame.
        foreach (var (key, label) in FramesService.Categories)
        {
            var desbloqueada = Frames.UnlockedFrames.Contains(key);
            var equipada = Frames.EquippedFrame == key;

            // Each iteration reuses sequence numbers 76 to 98 and sets no key attribute, so slots
            // are matched by position when the gallery re-renders.
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class",
                $"frame-slot {(desbloqueada ? "is-unlocked" : "is-locked")} {(equipada ? "is-equipped" : "")}");
            builder.AddAttribute(78, "style", FramesService.RingStyle(key));
            builder.OpenElement(79, "span");
            builder.AddAttribute(80, "class", "frame-slot__icon");
            builder.OpenComponent<FrameIcon>(81);
            builder.AddComponentParameter(82, "Category", key);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "frame-slot__label");
            builder.AddContent(85, label);
            builder.CloseElement();

            // There are three states: locked shows a label, the equipped slot offers Remover,
            // which calls HandleEquip(null), and any other unlocked slot offers Equipar. Each
            // lambda captures its own iteration's key, because foreach gives every iteration a
            // fresh variable.
            if (!desbloqueada)
            {
                builder.AddMarkupContent(86, "<span class=\"frame-slot__status\">Bloqueada</span>");
            }
            else if (equipada)
            {
                builder.OpenElement(87, "button");
                builder.AddAttribute(88, "type", "button");
                builder.AddAttribute(89, "class", "frame-slot__action");
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create(this, () => HandleEquip(null)));
                builder.AddAttribute(91, "disabled", _frameBusy);
                builder.AddContent(92, "Remover");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "type", "button");
                builder.AddAttribute(95, "class", "frame-slot__action");
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create(this, () => HandleEquip(key)));
                builder.AddAttribute(97, "disabled", _frameBusy);
                builder.AddContent(98, "Equipar");
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();
        // The error from the last equip attempt stays under the gallery until the next attempt
        // clears it.
        if (_frameError is not null)
        {
            builder.OpenElement(99, "p");
            builder.AddAttribute(100, "class", "auth-form__error");
            builder.AddContent(101, _frameError);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Conta de streaming
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "credits-card");
        builder.AddMarkupContent(104, "<h2 class=\"credits-card__title\">Conta de streaming</h2>");
        // LinkedSlug decides between the linked-account row and the button that opens the Kick
        // login; this is separate from the chat authorization block below, which has its own
        // status.
        if (KickAuth.LinkedSlug is not null)
        {
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "account-kick-row");
            builder.AddMarkupContent(107, "<span class=\"account-kick-icon\">K</span>\n                        ");
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "account-kick-name");
            builder.AddContent(110, KickAuth.LinkedSlug);
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n                        ");
            builder.AddMarkupContent(112, "<span class=\"credits-badge credits-badge--green\">✓ Logado</span>");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(113, "<p class=\"credits-card__hint\">Nenhuma conta da Kick vinculada ainda.</p>");
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "type", "button");
            builder.AddAttribute(116, "class", "kick-button");
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create(this, () => KickLogin.AbrirLogin(Auth)));
            builder.AddContent(118, "Entrar na Kick");
            builder.CloseElement();
        }

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "account-kick-oauth");
        // The block counts as authorized only when Status is non-null and Connected is true; a
        // null status takes the else branch and offers authorization.
        if (KickOAuth.Status is { Connected: true } status)
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "account-kick-row");
            builder.AddMarkupContent(123, "<span class=\"credits-badge credits-badge--green\">✓ Autorizado</span>\n                            ");
            builder.OpenElement(124, "span");
            builder.AddAttribute(125, "class", "account-kick-name");
            builder.AddContent(126, status.Username ?? "conta conectada");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(127, "<p class=\"credits-card__hint\">\n                            O app pode escrever no chat dos parceiros em seu nome.\n                            Você autoriza uma vez só.\n                        </p>");
        }
        else
        {
            builder.AddMarkupContent(128, "<p class=\"credits-card__hint\">\n                            Pra ajudar no chat dos parceiros, o app precisa da sua\n                            permissão na Kick. É a tela oficial deles · o Look to\n                            Lucky nunca vê sua senha.\n                        </p>");
            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "type", "button");
            builder.AddAttribute(131, "class", "kick-button");
            // KickOAuth.Busy both disables the button and changes its text; the page redraws on
            // the service's OnChange events, so the button reflects the service's current Busy
            // value.
            builder.AddAttribute(132, "disabled", KickOAuth.Busy);
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create(this, ConectarKick));
            builder.AddContent(134, KickOAuth.Busy ? "Aguardando autorização…" : "Autorizar no chat");
            builder.CloseElement();
        }
        if (_kickOAuthErro is not null)
        {
            builder.OpenElement(135, "p");
            builder.AddAttribute(136, "class", "auth-form__error");
            builder.AddContent(137, _kickOAuthErro);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Programa de Tiers
        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "credits-card");
        builder.AddMarkupContent(140, "<h2 class=\"credits-card__title\">Programa de Tiers</h2>");
        builder.AddMarkupContent(141, "<p class=\"credits-card__hint\">Canais com mais inscritos ativos na Kick ganham créditos a mais por hora e uma insígnia no ranking. Conferimos uma vez por dia.</p>");
        builder.OpenComponent<TiersCard>(142);
        builder.CloseComponent();
        builder.CloseElement();

        // Contas da Kick
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "credits-card");
        builder.AddMarkupContent(145, "<h2 class=\"credits-card__title\">Contas da Kick</h2>");
        builder.AddMarkupContent(146, "<p class=\"credits-card__hint\">A conta de apoio escreve no chat dos outros canais por você, e a sua conta principal fica separada disso.</p>");
        builder.OpenComponent<ContaApoio>(147);
        builder.CloseComponent();
        builder.CloseElement();

        // Acessos
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "credits-card");
        builder.AddMarkupContent(150, "<h2 class=\"credits-card__title\">Acessos</h2>");
        builder.AddMarkupContent(151, "<p class=\"credits-card__hint\">Onde a sua conta está aberta. Se aparecer um aparelho que não é seu, desconecte e troque a senha.</p>");
        builder.OpenComponent<AcessosConta>(152);
        builder.CloseComponent();
        builder.CloseElement();

        // Sessão
        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "credits-card");
        builder.AddMarkupContent(155, "<h2 class=\"credits-card__title\">Sessão</h2>");
        builder.AddMarkupContent(156, "<p class=\"credits-card__hint\">Sair encerra sua sessão neste aparelho. Seus créditos e seu perfil continuam salvos na nuvem.</p>");
        builder.OpenElement(157, "button");
        builder.AddAttribute(158, "type", "button");
        builder.AddAttribute(159, "class", "account-logout");
        // Sign-out is handed to the auth service with a null argument; the page clears none of its
        // own fields here.
        builder.AddAttribute(160, "onclick", EventCallback.Factory.Create(this, () => Auth.SignOutAsync(null)));
        builder.AddContent(161, "Sair da conta");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// ConnectAsync returns an error message or null; assigning it replaces any earlier error, so a
    /// successful retry also hides the old message.
    /// </summary>
    private async Task ConectarKick()
    {
        _kickOAuthErro = await KickOAuth.ConnectAsync(Auth);
        StateHasChanged();
    }

    /// <summary>
    /// The name falls back from the profile display name to the linked Kick slug, then to the part
    /// of the email before @, then to "Você". For an email whose part before @ is zenne, with no
    /// profile name or slug, the result is zenne. Because ?? skips only null, an empty display name
    /// is kept as it is.
    /// </summary>
    private string DisplayNameOrFallback
        => Account.Summary?.DisplayName
            ?? KickAuth.LinkedSlug
            ?? Auth.CurrentUser?.Email?.Split('@')[0]
            ?? "Você";

    /// <summary>
    /// Takes the first UTF-16 character of the name and upper-cases it invariantly, so zenne gives
    /// Z; an empty name, possible when the profile name is an empty string, gives "?".
    /// </summary>
    private string InitialLetter =>
        DisplayNameOrFallback.Length > 0
            ? DisplayNameOrFallback[..1].ToUpperInvariant()
            : "?";

    // Nome pt-BR da moldura equipada (ou "Moldura" genérico se a chave não bater)
    private string EquippedFrameLabel
    {
        get
        {
            // Array.Find returns the default tuple when no category has this key, so its Label is
            // null and the generic word is used.
            var key = Frames.EquippedFrame;
            if (key is null) return "Moldura";
            return Array.Find(FramesService.Categories, c => c.Key == key).Label ?? "Moldura";
        }
    }

    // "Veterano" a partir de um mês de dias ativos, "Ativo" a partir de uma semana,
    // e "Novato" antes disso
    private string TenureBadge
    {
        get
        {
            // Thresholds on active days: 30 or more gives Veterano, 7 to 29 gives Ativo, and 0 to
            // 6 gives Novato; for example, 12 days gives Ativo.
            var days = Account.Summary?.ActiveDays ?? 0;
            return days >= 30 ? "Veterano" : days >= 7 ? "Ativo" : "Novato";
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Handlers are attached before the awaited status refresh, so changes raised during it
        // already redraw the page; Dispose removes these same four delegates.
        Account.OnChange += HandleAccountChange;
        Frames.OnChange += StateHasChanged;
        KickOAuth.OnChange += StateHasChanged;
        Cosmeticos.OnChange += RedesenharCosmeticos;
        await KickOAuth.RefreshStatusAsync(Auth);
    }

    // Selo, emote, título e tema mudam sem precisar recarregar a página ·
    // redesenha sempre que os cosméticos mudarem (via InvokeAsync)
    private void RedesenharCosmeticos() => InvokeAsync(StateHasChanged);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs once, after the first render, when JS interop is available; later renders skip
        // it.
        if (!firstRender) return;
        try
        {
            var lido = await JS.InvokeAsync<string?>("appStorage.get", "ltl-tema-passe");
            // Only a stored "off" turns the toggle off; a null result from a never-saved key, or
            // "on", keeps it on.
            _temaLigado = lido != "off";
            StateHasChanged();
        }
        catch (JSException)
        {
            // localStorage indisponível · fica com o padrão (ligado).
        }
    }

    private async Task AlternarTema(ChangeEventArgs e)
    {
        // The checkbox change delivers a boolean, so anything other than true counts as off.
        _temaLigado = e.Value is true;
        try
        {
            await JS.InvokeVoidAsync("appStorage.set", "ltl-tema-passe", _temaLigado ? "on" : "off");
        }
        catch (JSException)
        {
            // localStorage indisponível · a escolha vale só nesta sessão.
        }

        // This call is awaited whether or not the storage write above succeeded.
        await TemaPasse.AplicarAsync(JS, Cosmeticos, Auth);
    }

    private async Task HandleEquip(string? frameKey)
    {
        // StateHasChanged here renders the disabled buttons before the awaited call; the
        // EventCallback renders again when the method completes, which shows the cleared busy flag
        // and any returned error.
        _frameError = null;
        _frameBusy = true;
        StateHasChanged();
        _frameError = await Frames.EquipAsync(Auth, frameKey);
        _frameBusy = false;
    }

    private void HandleAccountChange()
    {
        // Every account change overwrites the input with the current name, which discards any
        // unsaved text typed into the box.
        _nameInput = DisplayNameOrFallback;
        StateHasChanged();
    }

    // OnAfterRender (não OnInitialized) porque pode construir o input só com
    // o username do login do app, antes da conta do perfil ter chegado
    protected override void OnAfterRender(bool firstRender)
    {
        // Only an empty box is filled, so a value already set by HandleAccountChange or typed by
        // the user is kept.
        if (firstRender && string.IsNullOrEmpty(_nameInput))
        {
            _nameInput = DisplayNameOrFallback;
            StateHasChanged();
        }
    }

    private async Task HandleResgatar()
    {
        // Both messages are reset first so a new submit never shows the previous outcome.
        _codigoError = null;
        _codigoGanho = 0;

        // Blank or whitespace-only input is rejected here without calling the service.
        if (string.IsNullOrWhiteSpace(_codigoInput))
        {
            _codigoError = "Digite o código.";
            return;
        }

        // No explicit StateHasChanged is needed for the busy state: the component base renders
        // once when the handler first awaits and again when it finishes.
        _codigoBusy = true;
        var (erro, points) = await Points.ResgatarCodigoAsync(Auth, _codigoInput.Trim());
        _codigoBusy = false;

        // A null error means success: the returned credits are shown and the box is emptied;
        // otherwise the typed code stays in the box next to the error.
        if (erro is null)
        {
            _codigoGanho = points;
            _codigoInput = string.Empty;
        }
        else
        {
            _codigoError = erro;
        }
    }

    private async Task HandleSaveName()
    {
        _nameError = null;
        _nameSaved = false;

        // The same local check as the code form: a blank name never reaches the service.
        if (string.IsNullOrWhiteSpace(_nameInput))
        {
            _nameError = "Digite um nome.";
            return;
        }

        _nameBusy = true;
        // The trimmed name is sent; a null result marks success, and any returned string is shown
        // as the error.
        var err = await Account.UpdateDisplayNameAsync(Auth, _nameInput.Trim());
        _nameBusy = false;
        if (err is null) _nameSaved = true;
        else _nameError = err;
    }

    /// <summary>
    /// Removing the handlers stops the services from holding references to this component and
    /// rendering it after it has been disposed.
    /// </summary>
    public void Dispose()
    {
        Account.OnChange -= HandleAccountChange;
        Frames.OnChange -= StateHasChanged;
        KickOAuth.OnChange -= StateHasChanged;
        Cosmeticos.OnChange -= RedesenharCosmeticos;
    }
}
