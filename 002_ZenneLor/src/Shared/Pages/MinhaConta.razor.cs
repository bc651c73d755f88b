/*
 * Renders the member's account page by building the render tree by hand. It reads profile, frame,
 * cosmetic, credit and referral state from injected services and writes changes back through them.
 * Until the account service reports it has loaded, only a loading placeholder is shown; after that
 * a profile card and a main column of cards are emitted. Each form keeps its own input, busy flag
 * and error or success field, which the async handlers set around a single service call and the
 * next render turns into disabled buttons and messages. Service change events are subscribed at
 * initialisation and detached in Dispose, and the theme choice goes through browser storage via JS
 * interop only after the first render.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZenneLor.Shared.Pages
{
    /// <summary>
    /// The page implements IDisposable so the service event handlers attached in OnInitializedAsync
    /// can be detached when the component is removed.
    /// </summary>
    [Route("/minha-conta")]
    public class MinhaConta : ComponentBase, IDisposable
    {
        /// <summary>
        /// One shared culture formats every number and date on the page, so "N0" on 12345 credits
        /// renders as "12.345" with a dot as group separator.
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr =
            new System.Globalization.CultureInfo("pt-BR");

        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private CosmeticosService Cosmeticos { get; set; } = default!;
        [Inject] private FramesService Frames { get; set; } = default!;
        [Inject] private AccountService Account { get; set; } = default!;
        [Inject] private ITwitchConta Twitch { get; set; } = default!;
        [Inject] private ReferralService Referral { get; set; } = default!;
        [Inject] private PointsService Points { get; set; } = default!;
        [Inject] private SupabaseAuthService Auth { get; set; } = default!;
        /// <summary>
        /// State for the name form: an error text, a success flag and a busy flag. HandleSaveName
        /// clears the error and the flag before each attempt, so only the latest outcome is shown.
        /// </summary>
        private string? _nameError;
        private bool _nameSaved;
        private bool _nameBusy;
        private string _nameInput = string.Empty;
        /// <summary>
        /// Starts on, so the checkbox is ticked before browser storage has been read;
        /// OnAfterRenderAsync replaces it with the stored choice.
        /// </summary>
        private bool _temaLigado = true;
        private bool _frameBusy;
        private string? _frameError;
        private string _codigoInput = string.Empty;
        private bool _codigoBusy;
        private string? _codigoError;
        /// <summary>
        /// Credits granted by the last successful redemption. Zero hides the success message, and
        /// HandleResgatar resets it to zero before each try.
        /// </summary>
        private int _codigoGanho;

        /// <summary>
        /// Takes the first non-null of the account's display name, the linked account login and the
        /// e-mail text before the first '@', ending with "Você", so it never returns null. Only
        /// null falls through, so an empty display name is returned as is. An e-mail without '@'
        /// yields the whole string.
        /// </summary>
        private string DisplayNameOrFallback =>
            Account.Summary?.DisplayName
            ?? Twitch.Login
            ?? Auth.CurrentUser?.Email?.Split('@')[0]
            ?? "Você";

        /// <summary>
        /// Uppercases the first character of the shown name, so "abc" gives "A". "?" is reached
        /// only when the chosen name is an empty string, because the fallback chain never yields
        /// null.
        /// </summary>
        private string InitialLetter =>
            DisplayNameOrFallback is { Length: > 0 } s
                ? s[..1].ToUpperInvariant()
                : "?";

        /// <summary>
        /// Used as the tooltip of the equipped frame: the label of the matching category, or
        /// "Moldura" when nothing is equipped or the lookup gives no label.
        /// </summary>
        private string EquippedFrameLabel
        {
            get
            {
                string? key = Frames.EquippedFrame;
                if (key is null) return "Moldura";
                return Array.Find(FramesService.Categories, c => c.Item1 == key).Item2 ?? "Moldura";
            }
        }

        /// <summary>
        /// Arms are checked top-down, so 45 active days stops at the first arm. 30 or more gives
        /// "Veterano", 7 to 29 gives "Ativo", and anything lower gives "Novato", including a
        /// missing summary counted as 0. For example, 12 days gives "Ativo".
        /// </summary>
        private string TenureBadge =>
            (Account.Summary?.ActiveDays ?? 0) switch
            {
                >= 30 => "Veterano",
                >= 7 => "Ativo",
                _ => "Novato",
            };

        /// <summary>
        /// Every sequence number is fixed to its source position, which lets the renderer diff one
        /// render against the next. A newly added element needs its own unused number rather than
        /// one borrowed from another branch.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "account-page");

            // Nothing but the loading text is rendered until the account has loaded, so the
            // profile card and the forms appear only once loading is done.
            if (!Account.HasLoaded)
            {
                builder.AddMarkupContent(2, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
            }
            else
            {
                // Cartão do perfil
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "account-profile-card");

                // With a frame equipped, the avatar or initial is wrapped in a span that carries
                // the frame's ring style, followed by a ring holding the frame's icon. Without a
                // frame, the same avatar or placeholder is emitted bare under its own sequence
                // numbers (23 to 29), so the two branches never share positions.
                string? equipped = Frames.EquippedFrame;
                if (equipped != null)
                {
                    builder.OpenElement(5, "span");
                    builder.AddAttribute(6, "class", "profile-frame profile-frame--lg");
                    builder.AddAttribute(7, "title", EquippedFrameLabel);
                    builder.AddAttribute(8, "style", FramesService.RingStyle(equipped));
                    if (Twitch.Avatar != null)
                    {
                        builder.OpenElement(9, "img");
                        builder.AddAttribute(10, "class", "account-avatar");
                        builder.AddAttribute(11, "src", Twitch.Avatar);
                        builder.AddAttribute(12, "alt");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(13, "div");
                        builder.AddAttribute(14, "class", "account-avatar account-avatar--placeholder");
                        builder.AddContent(15, InitialLetter);
                        builder.CloseElement();
                    }
                    builder.OpenElement(16, "span");
                    builder.AddAttribute(17, "class", "profile-frame__ring");
                    builder.AddAttribute(18, "aria-hidden", "true");
                    builder.OpenElement(19, "span");
                    builder.AddAttribute(20, "class", "profile-frame__ornament");
                    builder.OpenComponent<FrameIcon>(21);
                    builder.AddComponentParameter(22, "Category", equipped);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (Twitch.Avatar != null)
                {
                    builder.OpenElement(23, "img");
                    builder.AddAttribute(24, "class", "account-avatar");
                    builder.AddAttribute(25, "src", Twitch.Avatar);
                    builder.AddAttribute(26, "alt");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "account-avatar account-avatar--placeholder");
                    builder.AddContent(29, InitialLetter);
                    builder.CloseElement();
                }

                builder.OpenElement(30, "p");
                builder.AddAttribute(31, "class", "account-name");
                builder.AddContent(32, DisplayNameOrFallback);
                // Selo returns null when the member has no seal. Otherwise Item1 becomes the
                // tooltip and Item2 the visible text.
                if (CosmeticosService.Selo(Cosmeticos.MeuSelo) is { } selo)
                {
                    builder.OpenElement(33, "span");
                    builder.AddAttribute(34, "class", "enfeite enfeite--selo");
                    builder.AddAttribute(35, "title", selo.Item1);
                    builder.AddContent(36, selo.Item2);
                    builder.CloseElement();
                }
                if (Cosmeticos.TemEmote)
                {
                    builder.OpenElement(37, "span");
                    builder.AddAttribute(38, "class", "enfeite enfeite--emote");
                    builder.AddAttribute(39, "title", "Emote exclusivo do Passe");
                    builder.AddContent(40, "🍀");
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (Cosmeticos.TemTitulo)
                {
                    builder.OpenElement(41, "p");
                    builder.AddAttribute(42, "class", "enfeite enfeite--titulo");
                    builder.AddContent(43, "Veterano do Passe");
                    builder.CloseElement();
                }

                builder.OpenElement(44, "p");
                builder.AddAttribute(45, "class", "account-email");
                // A missing user or e-mail adds null content, which renders an empty paragraph
                // instead of failing.
                builder.AddContent(46, Auth.CurrentUser?.Email);
                builder.CloseElement();
                builder.AddMarkupContent(47, "\n\n            ");

                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "account-badges");
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "credits-badge credits-badge--green");
                builder.AddContent(52, TenureBadge);
                builder.CloseElement();
                builder.AddMarkupContent(53, "\n                ");
                builder.AddMarkupContent(54, "<span class=\"credits-badge credits-badge--purple\">Ferro</span>");
                builder.CloseElement();
                builder.AddMarkupContent(55, "\n\n            ");

                builder.OpenElement(56, "dl");
                builder.AddAttribute(57, "class", "account-info-list");

                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "account-info-row");
                builder.AddMarkupContent(60, "<dt>Membro desde</dt>\n                    ");
                builder.OpenElement(61, "dd");
                // A missing summary and a missing join date both give "•". Otherwise the local
                // time is written as day, Portuguese month name and year, with the literal "de"
                // between them.
                string memberSince = Account.Summary?.MemberSince?.ToLocalTime()
                    .ToString("dd 'de' MMMM 'de' yyyy", PtBr) ?? "•";
                builder.AddContent(62, memberSince);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n                ");

                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "account-info-row");
                builder.AddMarkupContent(66, "<dt>Dias ativos</dt>\n                    ");
                builder.OpenElement(67, "dd");
                // Shows 0 while no summary is present, the same value TenureBadge falls back to.
                builder.AddContent(68, Account.Summary?.ActiveDays ?? 0);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(69, "\n                ");

                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "account-info-row");
                builder.AddMarkupContent(72, "<dt>Créditos</dt>\n                    ");
                builder.OpenElement(73, "dd");
                builder.AddAttribute(74, "class", "account-info-row__value--green");
                builder.AddContent(75, Points.Points.ToString("N0", PtBr));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n                ");

                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "account-info-row");
                builder.AddMarkupContent(79, "<dt>Código de indicação</dt>\n                    ");
                builder.OpenElement(80, "dd");
                builder.AddAttribute(81, "class", "account-info-row__value--green");
                builder.AddContent(82, Referral.MyCode);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // Coluna principal
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "account-main");

                // Dados do perfil
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "credits-card");
                builder.AddMarkupContent(87, "<h2 class=\"credits-card__title\">Dados do perfil</h2>\n                ");
                builder.OpenElement(88, "form");
                builder.AddAttribute(89, "class", "account-name-form");
                // The submit runs HandleSaveName. Preventing the default on the next line stops
                // the browser from posting the form and reloading the page.
                builder.AddAttribute(90, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSaveName));
                builder.AddEventPreventDefaultAttribute(91, "onsubmit", true);
                builder.OpenElement(92, "label");
                builder.AddAttribute(93, "class", "auth-form__label account-name-form__field");
                builder.AddMarkupContent(94, "\n                        Nome de exibição\n                        ");
                builder.OpenElement(95, "input");
                builder.AddAttribute(96, "class", "auth-form__input");
                builder.AddAttribute(97, "type", "text");
                builder.AddAttribute(98, "maxlength", "40");
                // The value and oninput pair form a manual two-way binding. Each keystroke stores
                // the text in _nameInput and the next render writes it back, so whatever
                // HandleAccountChange or OnAfterRender puts there is what the member sees.
                builder.AddAttribute(99, "value", _nameInput);
                builder.AddAttribute(100, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => { _nameInput = e.Value?.ToString() ?? string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(101, "\n                    ");
                builder.OpenElement(102, "button");
                builder.AddAttribute(103, "type", "submit");
                builder.AddAttribute(104, "class", "kick-button credits-card__submit account-name-form__submit");
                // Disabled while HandleSaveName awaits the service, which blocks a second submit
                // during the call. The label switches to "Aguarde…" for the same period.
                builder.AddAttribute(105, "disabled", _nameBusy);
                builder.AddContent(106, _nameBusy ? "Aguarde…" : "Salvar alterações");
                builder.CloseElement();
                builder.CloseElement();
                if (_nameError != null)
                {
                    builder.OpenElement(107, "p");
                    builder.AddAttribute(108, "class", "auth-form__error");
                    builder.AddContent(109, _nameError);
                    builder.CloseElement();
                }
                if (_nameSaved)
                {
                    builder.AddMarkupContent(110, "<p class=\"credits-card__success\">Nome atualizado!</p>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n\n            ");

                // Resgatar código
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "credits-card");
                builder.AddMarkupContent(114, "<h2 class=\"credits-card__title\">Resgatar código</h2>\n                ");
                builder.OpenElement(115, "form");
                builder.AddAttribute(116, "class", "account-name-form");
                builder.AddAttribute(117, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleResgatar));
                builder.AddEventPreventDefaultAttribute(118, "onsubmit", true);
                builder.OpenElement(119, "label");
                builder.AddAttribute(120, "class", "auth-form__label account-name-form__field");
                builder.AddMarkupContent(121, "\n                        Código\n                        ");
                builder.OpenElement(122, "input");
                builder.AddAttribute(123, "class", "auth-form__input");
                builder.AddAttribute(124, "type", "text");
                builder.AddAttribute(125, "maxlength", "32");
                builder.AddAttribute(126, "placeholder", "Ex: GIFT-1A2B3C4D");
                builder.AddAttribute(127, "autocomplete", "off");
                // The uppercase style changes only how the text looks. _codigoInput keeps the
                // casing as typed and is sent that way, only trimmed.
                builder.AddAttribute(128, "style", "text-transform: uppercase;");
                builder.AddAttribute(129, "value", _codigoInput);
                builder.AddAttribute(130, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => { _codigoInput = e.Value?.ToString() ?? string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(131, "\n                    ");
                builder.OpenElement(132, "button");
                builder.AddAttribute(133, "type", "submit");
                builder.AddAttribute(134, "class", "kick-button credits-card__submit account-name-form__submit");
                builder.AddAttribute(135, "disabled", _codigoBusy);
                builder.AddContent(136, _codigoBusy ? "Aguarde…" : "Resgatar");
                builder.CloseElement();
                builder.CloseElement();
                if (_codigoError != null)
                {
                    builder.OpenElement(137, "p");
                    builder.AddAttribute(138, "class", "auth-form__error");
                    builder.AddContent(139, _codigoError);
                    builder.CloseElement();
                }
                // Shown only after a successful redemption; for example, 1500 credits renders as
                // "+1.500 créditos." with pt-BR grouping.
                if (_codigoGanho > 0)
                {
                    builder.OpenElement(140, "p");
                    builder.AddAttribute(141, "class", "credits-card__success");
                    builder.AddMarkupContent(142, "Código resgatado! +");
                    builder.AddContent(143, _codigoGanho.ToString("N0", PtBr));
                    builder.AddMarkupContent(144, " créditos.");
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Tema do Passe
                if (Cosmeticos.TemTema)
                {
                    // This card exists only when the member owns the pass theme. The stored choice
                    // is still read on the first render either way.
                    builder.OpenElement(145, "div");
                    builder.AddAttribute(146, "class", "credits-card");
                    builder.AddMarkupContent(147, "<h2 class=\"credits-card__title\">Tema do Passe</h2>\n                    ");
                    builder.AddMarkupContent(148, "<p class=\"credits-card__hint\">Troca a cor do ZenneLor pelo dourado do Passe de Batalha, no app e no site.</p>\n                    ");
                    builder.OpenElement(149, "label");
                    builder.AddAttribute(150, "class", "account-checkbox");
                    builder.OpenElement(151, "input");
                    builder.AddAttribute(152, "type", "checkbox");
                    // Reflects _temaLigado, which follows browser storage after the first render
                    // and the member's clicks after that.
                    builder.AddAttribute(153, "checked", _temaLigado);
                    builder.AddAttribute(154, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AlternarTema));
                    builder.CloseElement();
                    builder.AddMarkupContent(155, "\n                        Usar o tema do Passe\n                    ");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Molduras
                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "class", "credits-card");
                builder.AddMarkupContent(158, "<h2 class=\"credits-card__title\">Molduras</h2>\n                ");
                builder.AddMarkupContent(159, "<p class=\"credits-card__hint\">Chegue em 1º lugar em alguma categoria do Ranking, bata uma sequência de dias seguidos de check-in ou resgate os níveis do Passe de Batalha pra desbloquear a moldura pra sempre.</p>\n                ");
                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "class", "frame-gallery");
                // Every category is listed, unlocked or not. The loop reuses the same sequence
                // numbers on each pass, and each button's lambda captures that pass's key, so each
                // "Equipar" targets its own frame.
                foreach ((string key, string label) in FramesService.Categories)
                {
                    bool unlocked = Frames.UnlockedFrames.Contains(key);
                    bool isEquipped = Frames.EquippedFrame == key;

                    builder.OpenElement(162, "div");
                    // An unlocked slot that isn't equipped gets "frame-slot is-unlocked " with a
                    // trailing space, and an equipped slot ends in "is-equipped".
                    builder.AddAttribute(163, "class",
                        "frame-slot " + (unlocked ? "is-unlocked" : "is-locked") + " " + (isEquipped ? "is-equipped" : ""));
                    builder.AddAttribute(164, "style", FramesService.RingStyle(key));
                    builder.OpenElement(165, "span");
                    builder.AddAttribute(166, "class", "frame-slot__icon");
                    builder.OpenComponent<FrameIcon>(167);
                    builder.AddComponentParameter(168, "Category", key);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(169, "\n                            ");
                    builder.OpenElement(170, "span");
                    builder.AddAttribute(171, "class", "frame-slot__label");
                    builder.AddContent(172, label);
                    builder.CloseElement();

                    // Locked slots only show a status label. The equipped slot offers removal by
                    // equipping null, and other unlocked slots offer their own key. All action
                    // buttons share _frameBusy, so this page starts only one change at a time.
                    if (!unlocked)
                    {
                        builder.AddMarkupContent(173, "<span class=\"frame-slot__status\">Bloqueada</span>");
                    }
                    else if (isEquipped)
                    {
                        builder.OpenElement(174, "button");
                        builder.AddAttribute(175, "type", "button");
                        builder.AddAttribute(176, "class", "frame-slot__action");
                        builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleEquip(null)));
                        builder.AddAttribute(178, "disabled", _frameBusy);
                        builder.AddContent(179, "Remover");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(180, "button");
                        builder.AddAttribute(181, "type", "button");
                        builder.AddAttribute(182, "class", "frame-slot__action");
                        builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleEquip(key)));
                        builder.AddAttribute(184, "disabled", _frameBusy);
                        builder.AddContent(185, "Equipar");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                // A failed equip or removal leaves its message under the whole gallery rather than
                // under a single slot.
                if (_frameError != null)
                {
                    builder.OpenElement(186, "p");
                    builder.AddAttribute(187, "class", "auth-form__error");
                    builder.AddContent(188, _frameError);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(189, "\n\n            ");

                builder.OpenComponent<ContasTwitch>(190);
                builder.CloseComponent();
                builder.AddMarkupContent(191, "\n\n\n            ");

                // Acessos
                builder.OpenElement(192, "div");
                builder.AddAttribute(193, "class", "credits-card");
                builder.AddMarkupContent(194, "<h2 class=\"credits-card__title\">Acessos</h2>\n                ");
                builder.AddMarkupContent(195, "<p class=\"credits-card__hint\">Onde a sua conta está aberta. Se aparecer um aparelho que não é seu, desconecte e troque a senha.</p>\n                ");
                builder.OpenComponent<AcessosConta>(196);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(197, "\n\n            ");

                // Sessão
                builder.OpenElement(198, "div");
                builder.AddAttribute(199, "class", "credits-card");
                builder.AddMarkupContent(200, "<h2 class=\"credits-card__title\">Sessão</h2>\n                ");
                builder.AddMarkupContent(201, "<p class=\"credits-card__hint\">Sair encerra sua sessão neste aparelho. Seus créditos e seu perfil continuam salvos na nuvem.</p>\n                ");
                builder.OpenElement(202, "button");
                builder.AddAttribute(203, "type", "button");
                builder.AddAttribute(204, "class", "account-logout");
                // The sign-out call runs as an event callback, so the page re-renders once the
                // returned task completes.
                builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Auth.SignOutAsync(null)));
                builder.AddMarkupContent(206, "\n                    Sair da conta\n                ");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Subscriptions are made once here and removed in Dispose with the same method groups.
        /// Delegates built from the same method and target compare equal, so the later -= calls
        /// detach them.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            Account.OnChange += HandleAccountChange;
            Frames.OnChange += StateHasChanged;
            Cosmeticos.OnChange += RedesenharCosmeticos;
        }

        /// <summary>
        /// Cosmetic changes re-render through InvokeAsync on the renderer's synchronisation
        /// context. The returned task is discarded, so the code raising the event does not wait for
        /// the render.
        /// </summary>
        private void RedesenharCosmeticos() => _ = InvokeAsync(StateHasChanged);

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // JS interop is attempted only after the first render, when the browser runtime can be
            // reached. Later renders return at once, so storage is read just once.
            if (!firstRender) return;
            try
            {
                // Any stored value other than "off", including a missing key read as null, leaves
                // the theme on. If the call throws JSException, the default of on stays.
                string? tema = await JS.InvokeAsync<string?>("appStorage.get", "ltl-tema-passe");
                _temaLigado = tema != "off";
                // A new render is needed because the value changed after the render that drew the
                // checkbox.
                StateHasChanged();
            }
            catch (JSException)
            {
            }
        }

        private async Task AlternarTema(ChangeEventArgs e)
        {
            // A checkbox change event carries a boolean, so anything other than true counts as
            // off.
            _temaLigado = e.Value is true;
            try
            {
                // Storage failures are swallowed so that AplicarAsync below still runs when
                // storage is unavailable.
                await JS.InvokeVoidAsync("appStorage.set", "ltl-tema-passe", _temaLigado ? "on" : "off");
            }
            catch (JSException) { }

            // Storage is written first, then AplicarAsync receives the JS runtime, cosmetics and
            // auth services and decides there what to apply.
            await TemaPasse.AplicarAsync(JS, Cosmeticos, Auth);
        }

        private async Task HandleEquip(string? frameKey)
        {
            // The old error is cleared and every frame button is disabled. The render is requested
            // at once, so the buttons are disabled before the call starts.
            _frameError = null;
            _frameBusy = true;
            StateHasChanged();
            // EquipAsync returns null on success or an error text, and passing null removes the
            // current frame. The cleared busy flag shows in the render that follows the handler's
            // completion.
            _frameError = await Frames.EquipAsync(Auth, frameKey);
            _frameBusy = false;
        }

        private void HandleAccountChange()
        {
            // Every account change replaces the name field with the current display name, so typed
            // but unsaved text is overwritten when the service raises OnChange.
            _nameInput = DisplayNameOrFallback;
            StateHasChanged();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            // Seeds the name field on the first render only if no account change has filled it
            // yet; a field that is already filled keeps HandleAccountChange's value.
            if (firstRender && string.IsNullOrEmpty(_nameInput))
            {
                _nameInput = DisplayNameOrFallback;
                StateHasChanged();
            }
        }

        private async Task HandleResgatar()
        {
            _codigoError = null;
            _codigoGanho = 0;

            // Blank or whitespace-only input is rejected here without calling the service.
            if (string.IsNullOrWhiteSpace(_codigoInput))
            {
                _codigoError = "Digite o código.";
                return;
            }

            // Busy is set before the await. Blazor renders when the handler first yields, so the
            // button shows "Aguarde…" during the call. The service answers with an error text or
            // null, plus the credits granted.
            _codigoBusy = true;
            (string? error, int ganho) = await Points.ResgatarCodigoAsync(Auth, _codigoInput.Trim());
            _codigoBusy = false;
            if (error is null)
            {
                _codigoGanho = ganho;
                // On success the field is cleared for the next code. On failure the text stays so
                // it can be corrected.
                _codigoInput = string.Empty;
            }
            else
            {
                _codigoError = error;
            }
        }

        private async Task HandleSaveName()
        {
            _nameError = null;
            _nameSaved = false;

            // Blank or whitespace-only names are rejected here without a service call.
            if (string.IsNullOrWhiteSpace(_nameInput))
            {
                _nameError = "Digite um nome.";
                return;
            }

            _nameBusy = true;
            // The trimmed name is sent, so "  abc  " is saved as "abc". The field keeps the
            // untrimmed text unless an account change event refreshes it.
            string? error = await Account.UpdateDisplayNameAsync(Auth, _nameInput.Trim());
            _nameBusy = false;

            if (error is null)
            {
                _nameSaved = true;
            }
            else
            {
                _nameError = error;
            }
        }

        /// <summary>
        /// Detaches the same three handlers attached in OnInitializedAsync, so the services stop
        /// holding references to this page once it is removed.
        /// </summary>
        public void Dispose()
        {
            Account.OnChange -= HandleAccountChange;
            Frames.OnChange -= StateHasChanged;
            Cosmeticos.OnChange -= RedesenharCosmeticos;
        }
    }
}
