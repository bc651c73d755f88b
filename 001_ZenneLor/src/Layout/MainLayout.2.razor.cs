/*
 * Gates the app behind a fixed chain of checks and, once every check passes, hosts the routed page
 * inside a shell with a sidebar and a blocking update overlay. BuildRenderTree picks exactly one
 * screen per render: loading, sign-in, invite code, paused account, Kick authorization, Kick
 * linking, or the shell. OnInitialized subscribes to many service change events so that any
 * service update re-renders the layout, and Dispose removes the same handlers. After the first
 * render the session is initialized, and LoadAppDataAsync loads every service in sequence before
 * starting a one-minute background loop. Tray hide and reopen events mute the channels and pause
 * or resume polling.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Stays false until Auth.InitializeAsync finishes in the first OnAfterRenderAsync, so the
    /// loading state shows instead of reading Auth.IsAuthenticated before the session exists.
    /// </summary>
    private bool _authReady;
    /// <summary>
    /// Keeps HandleAuthChange from starting LoadAppDataAsync again while the user stays signed in.
    /// It is cleared on sign-out so that the next sign-in loads everything again.
    /// </summary>
    private bool _appDataStarted;
    /// <summary>
    /// Holds the message returned by RedeemPendingInviteCodeAsync. When it is null, the error
    /// paragraph under the invite input is not rendered.
    /// </summary>
    private string? _inviteError;
    private bool _inviteBusy;
    private string? _kickOAuthError;
    /// <summary>
    /// True between the click on the update button and the restart call, which disables the button
    /// and swaps its label.
    /// </summary>
    private bool _atualizando;
    /// <summary>
    /// Holds the last LinkedSlug seen by HandleKickAuthChange. Store is reinitialized only when the
    /// slug differs from this value.
    /// </summary>
    private string? _slugVinculado;
    /// <summary>
    /// True while a link attempt runs. Combined with a null LinkedSlug, it shows the loading state
    /// instead of the link-failed card, so the failure screen does not flash during a retry.
    /// </summary>
    private bool _linking;
    /// <summary>
    /// Stops the periodic refresh loop. A new source replaces it each time
    /// ComecarAtualizacaoPeriodica runs, and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _atualizacaoCts;
    /// <summary>
    /// Every 5th refresh round runs the medium set in AtualizarAsync. With the one-minute interval,
    /// this is roughly every five minutes.
    /// </summary>
    private const int VoltasDoQueMudaComUso = 5;
    /// <summary>
    /// Every 30th round is forced to the full set, roughly every half hour. Because 30 is a
    /// multiple of 5, these rounds also satisfy the medium check.
    /// </summary>
    private const int VoltasDoQueMudaPouco = 30;
    /// <summary>
    /// Counts every AtualizarAsync call, including the full refresh run on reopen, so a reopen
    /// shifts the cadence of later rounds.
    /// </summary>
    private int _voltasDeAtualizacao;

    /// <summary>
    /// Wait before each loop round. The delay restarts only after the round's work finishes, so the
    /// real period is one minute plus the refresh time.
    /// </summary>
    private static readonly TimeSpan IntervaloDeAtualizacao = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The layout reads its state from these injected services and passes Auth into their async
    /// calls.
    /// </summary>
    [Inject]
    private KickOAuthService KickOAuth { get; set; } = default!;

    [Inject]
    private TierService Tiers { get; set; } = default!;

    [Inject]
    private AvisosService Avisos { get; set; } = default!;

    [Inject]
    private SubscriptionService Subs { get; set; } = default!;

    [Inject]
    private InventoryService Inventory { get; set; } = default!;

    [Inject]
    private ChatEventService Events { get; set; } = default!;

    [Inject]
    private BattlePassService BattlePass { get; set; } = default!;

    [Inject]
    private ContaService Conta { get; set; } = default!;

    [Inject]
    private CosmeticosService Cosmeticos { get; set; } = default!;

    [Inject]
    private FramesService Frames { get; set; } = default!;

    [Inject]
    private CheckinService Checkin { get; set; } = default!;

    [Inject]
    private RankingService Ranking { get; set; } = default!;

    [Inject]
    private PresenceService Presence { get; set; } = default!;

    [Inject]
    private TasksService Tasks { get; set; } = default!;

    [Inject]
    private AccountService Account { get; set; } = default!;

    [Inject]
    private ReferralService Referral { get; set; } = default!;

    [Inject]
    private PointsService Points { get; set; } = default!;

    [Inject]
    private IKickLogin KickLogin { get; set; } = default!;

    [Inject]
    private KickAuthService KickAuth { get; set; } = default!;

    [Inject]
    private ChannelStore Store { get; set; } = default!;

    [Inject]
    private BandejaService Bandeja { get; set; } = default!;

    [Inject]
    private AtualizacaoService Atualizacao { get; set; } = default!;

    [Inject]
    private SupabaseAuthService Auth { get; set; } = default!;

    /// <summary>
    /// The else-if chain is ordered: each branch is reached only when every earlier check has
    /// passed. For example, Conta.Pausada is read only after the invite has been redeemed, and the
    /// shell renders only once a Kick slug is linked.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // TemaPasse is rendered before the gate, so it is present on every screen, including the
        // loading ones.
        __builder.OpenComponent<ZenneLor.Shared.Components.TemaPasse>(0);
        __builder.CloseComponent();

        if (!_authReady)
        {
            __builder.AddMarkupContent(1, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
        }
        else if (!Auth.IsAuthenticated)
        {
            __builder.OpenComponent<ZenneLor.Shared.Components.AuthScreen>(2);
            __builder.CloseComponent();
        }
        else if (!Auth.HasCheckedInviteStatus)
        {
            __builder.AddMarkupContent(3, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
        }
        else if (!Auth.HasRedeemedInvite)
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "auth-screen");
            __builder.AddMarkupContent(6, "<img class=\"auth-screen__logo\" src=\"images/logo.png\" alt aria-hidden=\"true\">\n        ");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "auth-card");
            __builder.AddMarkupContent(9, "<span class=\"header__mark\" aria-hidden=\"true\"></span>\n            ");
            __builder.AddMarkupContent(10, "<h1 class=\"auth-card__title\">Código de indicação</h1>\n            ");
            __builder.AddMarkupContent(11, "<p class=\"auth-card__subtitle\">De parceiros, para parceiros.</p>\n            ");
            __builder.AddMarkupContent(12, "<p class=\"empty-state__hint\" style=\"margin: 0 0 var(--space-5);\">\n                O ZenneLor é só pra indicados • insira o código de quem te indicou.\n            </p>\n            ");
            __builder.OpenElement(13, "form");
            __builder.AddAttribute(14, "class", "auth-form");
            // The submit runs HandleRedeemInvite, and the preventDefault attribute that follows
            // stops the browser's own form submission.
            __builder.AddAttribute(15, "onsubmit", EventCallback.Factory.Create<System.EventArgs>(this, new Func<Task>(HandleRedeemInvite)));
            WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder, 16, "onsubmit", true);
            __builder.OpenElement(17, "label");
            __builder.AddAttribute(18, "class", "auth-form__label");
            __builder.AddMarkupContent(19, "\n                    Código de indicação\n                    ");
            __builder.OpenElement(20, "input");
            __builder.AddAttribute(21, "class", "auth-form__input");
            __builder.AddAttribute(22, "type", "text");
            __builder.AddAttribute(23, "required");
            __builder.AddAttribute(24, "value", _inviteCode);
            // Updates _inviteCode on each keystroke. A null value becomes an empty string, so the
            // Trim call in HandleRedeemInvite always has a string to work on.
            __builder.AddAttribute(25, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => _inviteCode = e.Value?.ToString() ?? string.Empty));
            __builder.CloseElement();
            __builder.CloseElement();
            if (_inviteError is not null)
            {
                __builder.OpenElement(26, "p");
                __builder.AddAttribute(27, "class", "auth-form__error");
                __builder.AddContent(28, _inviteError);
                __builder.CloseElement();
            }
            __builder.OpenElement(29, "button");
            __builder.AddAttribute(30, "type", "submit");
            __builder.AddAttribute(31, "class", "kick-button auth-form__submit");
            // Binding disabled to _inviteBusy stops a second submit while a redemption is still
            // pending.
            __builder.AddAttribute(32, "disabled", _inviteBusy);
            __builder.AddContent(33, _inviteBusy ? "Aguarde…" : "Confirmar");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\n            ");
            __builder.OpenElement(35, "button");
            __builder.AddAttribute(36, "type", "button");
            __builder.AddAttribute(37, "class", "auth-forgot__back");
            __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(HandleSignOut)));
            __builder.AddMarkupContent(39, "\n                Sair\n            ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (Conta.Pausada)
        {
            __builder.OpenComponent<ZenneLor.Shared.Components.ContaPausada>(40);
            __builder.CloseComponent();
        }
        else if (!KickOAuth.HasChecked)
        {
            __builder.AddMarkupContent(41, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
        }
        else if (!KickOAuth.IsConnected)
        {
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "auth-screen");
            __builder.AddMarkupContent(44, "<img class=\"auth-screen__logo\" src=\"images/logo.png\" alt aria-hidden=\"true\">\n        ");
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "auth-card");
            __builder.AddMarkupContent(47, "<span class=\"header__mark\" aria-hidden=\"true\"></span>\n            ");
            __builder.AddMarkupContent(48, "<h1 class=\"auth-card__title\">Autorize na Kick</h1>\n            ");
            __builder.AddMarkupContent(49, "<p class=\"auth-card__subtitle\">De parceiros, para parceiros.</p>\n            ");
            __builder.AddMarkupContent(50, "<p class=\"empty-state__hint\" style=\"margin: 0 0 var(--space-5);\">\n                O ZenneLor precisa da sua permissão na Kick pra saber qual é\n                a sua conta e pra você ajudar no chat dos parceiros. É a tela\n                oficial deles • o app nunca vê sua senha, e você só faz isso uma vez.\n            </p>\n            ");
            __builder.OpenElement(51, "button");
            __builder.AddAttribute(52, "type", "button");
            __builder.AddAttribute(53, "class", "kick-button auth-form__submit");
            // KickOAuth.Busy disables the button and changes its label while the authorization
            // flow is pending.
            __builder.AddAttribute(54, "disabled", KickOAuth.Busy);
            __builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(HandleKickAuthorize)));
            __builder.AddContent(56, KickOAuth.Busy ? "Aguardando autorização…" : "Autorizar na Kick");
            __builder.CloseElement();
            if (_kickOAuthError is not null)
            {
                __builder.OpenElement(57, "p");
                __builder.AddAttribute(58, "class", "auth-form__error");
                __builder.AddContent(59, _kickOAuthError);
                __builder.CloseElement();
            }
            __builder.OpenElement(60, "button");
            __builder.AddAttribute(61, "type", "button");
            __builder.AddAttribute(62, "class", "auth-forgot__back");
            __builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(HandleSignOut)));
            __builder.AddMarkupContent(64, "\n                Sair\n            ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (!KickAuth.HasCheckedLink || (KickAuth.LinkedSlug is null && _linking))
        {
            __builder.AddMarkupContent(65, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
        }
        else if (KickAuth.LinkedSlug is null)
        {
            __builder.OpenElement(66, "div");
            __builder.AddAttribute(67, "class", "auth-screen");
            __builder.AddMarkupContent(68, "<img class=\"auth-screen__logo\" src=\"images/logo.png\" alt aria-hidden=\"true\">\n        ");
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "auth-card");
            __builder.AddMarkupContent(71, "<span class=\"header__mark\" aria-hidden=\"true\"></span>\n            ");
            __builder.AddMarkupContent(72, "<h1 class=\"auth-card__title\">Vincule sua Kick</h1>\n            ");
            __builder.AddMarkupContent(73, "<p class=\"auth-card__subtitle\">De parceiros, para parceiros.</p>\n            ");
            __builder.AddMarkupContent(74, "<p class=\"empty-state__hint\" style=\"margin: 0 0 var(--space-5);\">\n                Não deu pra vincular a conta da Kick que você autorizou.\n            </p>");
            // The link error comes from KickAuth itself, not from a local field, so a retry that
            // fails updates it through KickAuth.OnChange.
            if (KickAuth.LinkError is not null)
            {
                __builder.OpenElement(75, "p");
                __builder.AddAttribute(76, "class", "auth-form__error");
                __builder.AddContent(77, KickAuth.LinkError);
                __builder.CloseElement();
            }
            __builder.OpenElement(78, "button");
            __builder.AddAttribute(79, "type", "button");
            __builder.AddAttribute(80, "class", "kick-button auth-form__submit");
            __builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(HandleRetryLink)));
            __builder.AddMarkupContent(82, "\n                Tentar de novo\n            ");
            __builder.CloseElement();
            __builder.AddMarkupContent(83, "\n            ");
            __builder.OpenElement(84, "button");
            __builder.AddAttribute(85, "type", "button");
            __builder.AddAttribute(86, "class", "auth-forgot__back");
            __builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(HandleSignOut)));
            __builder.AddMarkupContent(88, "\n                Sair\n            ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(89, "div");
            __builder.AddAttribute(90, "class", "shell shell--sem-ranking");
            __builder.OpenComponent<ZenneLor.Components.Sidebar>(91);
            __builder.AddComponentParameter(92, "ChannelCount", (object?)RuntimeHelpers.TypeCheck(Store.LiveCount));
            // The sidebar counts as loaded only when the store has loaded both its channel list
            // and their live status.
            __builder.AddComponentParameter(93, "HasLoaded", (object?)RuntimeHelpers.TypeCheck(Store.HasLoaded && Store.HasCheckedLiveStatus));
            __builder.AddComponentParameter(94, "HasLiveEvent", (object?)RuntimeHelpers.TypeCheck(Events.HasRunning));
            RenderTreeBuilder renderTreeBuilder = __builder;
            int seq = 95;
            string attributeName = "MinutosNaHora";
            int? value;
            // Passes null until Points has loaded. Otherwise it passes the minutes within the
            // current hour of watch time: for WatchedSeconds 7385, 7385 % 3600 = 185, 185 / 60 =
            // 3.08, and the int cast truncates this to 3.
            if (!Points.HasLoaded)
            {
                value = null;
            }
            else
            {
                value = (int)(Points.WatchedSeconds % 3600m / 60m);
            }
            renderTreeBuilder.AddComponentParameter(seq, attributeName, (object?)RuntimeHelpers.TypeCheck(value));
            // Credits per hour are the plan rate from TierService.CreditosPorHora plus the tier
            // bonus. Subs.Current can be null, in which case a null plan is passed, and a missing
            // Tiers.Meu adds 0.
            __builder.AddComponentParameter(96, "CreditosPorHora", (object?)RuntimeHelpers.TypeCheck(ZenneLor.Services.TierService.CreditosPorHora(Subs.Current?.Plan) + (Tiers.Meu?.Bonus ?? 0)));
            __builder.CloseComponent();
            __builder.AddMarkupContent(97, "\n\n        ");
            __builder.OpenElement(98, "div");
            __builder.AddAttribute(99, "class", "shell__content");
            __builder.AddMarkupContent(100, "<img class=\"app-watermark\" src=\"images/logo.png\" alt aria-hidden=\"true\">\n            ");
            __builder.OpenElement(101, "div");
            __builder.AddAttribute(102, "class", "app");
            __builder.AddContent(103, Body);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Atualizacao.Pronta is read once into a local. When it is non-null, the overlay
            // renders after the shell and stays up, because its only control is the restart
            // button.
            string? pronta = Atualizacao.Pronta;
            if (pronta is not null)
            {
                __builder.OpenElement(104, "div");
                __builder.AddAttribute(105, "class", "trava-atualizar");
                __builder.AddAttribute(106, "role", "alertdialog");
                __builder.AddAttribute(107, "aria-modal", "true");
                __builder.AddAttribute(108, "aria-labelledby", "trava-atualizar-titulo");
                __builder.OpenElement(109, "div");
                __builder.AddAttribute(110, "class", "trava-atualizar__caixa");
                __builder.AddMarkupContent(111, "<img class=\"trava-atualizar__logo\" src=\"images/logo.png\" alt>\n                ");
                __builder.AddMarkupContent(112, "<h2 id=\"trava-atualizar-titulo\">Atualize o ZenneLor</h2>\n                ");
                __builder.OpenElement(113, "p");
                __builder.AddMarkupContent(114, "A versão ");
                __builder.OpenElement(115, "strong");
                __builder.AddContent(116, pronta);
                __builder.CloseElement();
                __builder.AddMarkupContent(117, " já foi baixada. Para continuar usando o app, atualize agora. Leva só alguns segundos.");
                __builder.CloseElement();
                __builder.AddMarkupContent(118, "\n                ");
                __builder.OpenElement(119, "button");
                __builder.AddAttribute(120, "type", "button");
                __builder.AddAttribute(121, "class", "trava-atualizar__botao");
                __builder.AddAttribute(122, "disabled", _atualizando);
                __builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(AtualizarAgora)));
                __builder.AddContent(124, _atualizando ? "Atualizando…" : "Atualizar agora");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
    }

    protected override void OnInitialized()
    {
        // The token is set as a lambda, so ErrosService reads the access token current at each
        // call rather than a value captured once here.
        ErrosService? atual = ErrosService.Atual;
        if (atual is not null)
        {
            atual.Token = () => Auth.AccessToken;
        }

        // Handlers that wrap their work in InvokeAsync can safely be raised from any thread.
        // Handlers wired directly to StateHasChanged run on whatever thread raises the event.
        Auth.OnChange += HandleAuthChange;
        Atualizacao.OnChange += HandleUpdateChange;
        Bandeja.Escondendo += AoEsconder;
        Bandeja.Reaberto += AoReabrir;
        Store.OnChange += RedesenharCanais;
        KickAuth.OnChange += HandleKickAuthChange;
        Points.OnChange += StateHasChanged;
        Referral.OnChange += StateHasChanged;
        Account.OnChange += StateHasChanged;
        Tasks.OnChange += StateHasChanged;
        Presence.OnChange += StateHasChanged;
        Ranking.OnChange += StateHasChanged;
        Checkin.OnChange += StateHasChanged;
        Frames.OnChange += StateHasChanged;
        Conta.OnChange += RedesenharConta;
        BattlePass.OnChange += StateHasChanged;
        Events.OnChange += HandleEventsChange;
        Inventory.OnChange += StateHasChanged;
        Subs.OnChange += StateHasChanged;
        KickOAuth.OnChange += StateHasChanged;
    }

    /// <summary>
    /// Runs only on the first render. Session setup happens after the loading screen has painted,
    /// and StateHasChanged is needed because finishing OnAfterRenderAsync does not re-render on its
    /// own.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        await Auth.InitializeAsync();
        _authReady = true;
        StateHasChanged();

        if (Auth.IsAuthenticated)
        {
            await LoadAppDataAsync();
        }
    }

    private void HandleUpdateChange()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Re-renders so the button shows its busy label, waits 300 ms so that label can be drawn, then
    /// asks Atualizacao to restart.
    /// </summary>
    private async Task AtualizarAgora()
    {
        _atualizando = true;
        StateHasChanged();

        await Task.Delay(300);
        Atualizacao.ReiniciarAgora();
        _atualizando = false;
    }

    /// <summary>
    /// Mutes channel sound and pauses Points and Events polling. The periodic loop separately skips
    /// its rounds while Bandeja.Escondida is true.
    /// </summary>
    private void AoEsconder()
    {
        _ = InvokeAsync(() =>
        {
            Store.SilenciarParaSegundoPlano();
            PausarConsultas(true);
        });
    }

    /// <summary>
    /// Restores sound and resumes polling. If a user is signed in, it refreshes points and events
    /// right away and then runs a full refresh. Each step goes through TentarAsync, so one failure
    /// does not stop the others.
    /// </summary>
    private void AoReabrir()
    {
        _ = InvokeAsync(async () =>
        {
            Store.RestaurarSomAoReabrir();
            PausarConsultas(false);

            if (Auth.CurrentUser is not null)
            {
                await TentarAsync(() => Points.AtualizarAgoraAsync(Auth));
                await TentarAsync(() => Events.RefreshAsync(Auth));
                await AtualizarTudoAsync();
            }

            StateHasChanged();
        });
    }

    /// <summary>
    /// Only Points and Events take the hidden flag. Every other service is throttled solely by the
    /// loop's check on Bandeja.Escondida.
    /// </summary>
    private void PausarConsultas(bool escondido)
    {
        Points.Escondido = escondido;
        Events.Escondido = escondido;
    }

    private void RedesenharCanais()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void RedesenharConta()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only the re-render is marshalled through InvokeAsync; the rest runs on the thread that
    /// raised the event. On sign-in, the app data loads once. On sign-out, the guard flag and
    /// Conta's state are cleared so the next user starts fresh.
    /// </summary>
    private void HandleAuthChange()
    {
        _ = InvokeAsync(StateHasChanged);
        if (Auth.IsAuthenticated)
        {
            if (!_appDataStarted)
            {
                _ = LoadAppDataAsync();
            }
        }
        else
        {
            _appDataStarted = false;
            Conta.Limpar();
        }
    }

    /// <summary>
    /// Re-renders on every KickAuth change but reinitializes Store only when the linked slug
    /// actually changes, including a change back to null. Because _slugVinculado starts as null,
    /// the first non-null slug always triggers Store.InitializeAsync.
    /// </summary>
    private void HandleKickAuthChange()
    {
        _ = InvokeAsync(async () =>
        {
            StateHasChanged();

            if (KickAuth.LinkedSlug == _slugVinculado)
            {
                return;
            }

            _slugVinculado = KickAuth.LinkedSlug;
            await Store.InitializeAsync();
        });
    }

    private void HandleEventsChange()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// ConnectAsync returns an error message, or null on success, and that value is shown under the
    /// button. The call after it links the account only if the connection succeeded and no slug is
    /// linked yet.
    /// </summary>
    private async Task HandleKickAuthorize()
    {
        _kickOAuthError = await KickOAuth.ConnectAsync(Auth);
        StateHasChanged();
        await VincularSeFaltarAsync();
    }

    /// <summary>
    /// Setting _linking keeps the loading screen up during the attempt. The attempt's outcome
    /// appears through KickAuth's LinkedSlug and LinkError.
    /// </summary>
    private async Task HandleRetryLink()
    {
        _linking = true;
        StateHasChanged();
        await KickAuth.LinkFromAuthorizationAsync(Auth);
        _linking = false;
    }

    /// <summary>
    /// Does nothing unless Kick is connected and no slug is linked. It is called after
    /// authorization and during the initial load.
    /// </summary>
    private async Task VincularSeFaltarAsync()
    {
        if (!KickOAuth.IsConnected || KickAuth.LinkedSlug is not null)
        {
            return;
        }

        _linking = true;
        StateHasChanged();
        await KickAuth.LinkFromAuthorizationAsync(Auth);
        _linking = false;
    }

    /// <summary>
    /// The resulting auth change reaches HandleAuthChange, which resets the loaded state and sends
    /// the gate back to the sign-in screen.
    /// </summary>
    private async Task HandleSignOut()
    {
        await Auth.SignOutAsync(null);
    }

    private string _inviteCode = string.Empty;

    /// <summary>
    /// Clears the previous error before trying again and sends the trimmed code. The returned
    /// string is the new error, or null on success.
    /// </summary>
    private async Task HandleRedeemInvite()
    {
        _inviteError = null;
        _inviteBusy = true;
        StateHasChanged();
        _inviteError = await Auth.RedeemPendingInviteCodeAsync(_inviteCode.Trim());
        _inviteBusy = false;
    }

    /// <summary>
    /// The first five steps fill the flags the gate checks in order: invite status, Kick OAuth
    /// status, linked profile, a link attempt if one is missing, then the channel store. An
    /// exception from any await here skips every later step, including the start of the periodic
    /// loop.
    /// </summary>
    private async Task LoadAppDataAsync()
    {
        _appDataStarted = true;
        await Auth.CheckInviteStatusAsync();
        await KickOAuth.RefreshStatusAsync(Auth);
        await KickAuth.LoadLinkedProfileAsync(Auth);
        await VincularSeFaltarAsync();
        await Store.InitializeAsync();

        // If the window is already in the tray by the time the store has initialized, the store
        // gets the same muting and pausing that AoEsconder applies.
        if (Bandeja.Escondida)
        {
            Store.SilenciarParaSegundoPlano();
            PausarConsultas(true);
        }

        await Conta.VerificarAsync(Auth);
        await Points.InitializeAsync(Auth);
        await Referral.InitializeAsync(Auth);
        await Account.InitializeAsync(Auth);
        await Tasks.InitializeAsync(Auth);
        await Presence.InitializeAsync(Auth);
        await Ranking.InitializeAsync(Auth);
        await Checkin.InitializeAsync(Auth);
        await Frames.InitializeAsync(Auth);
        await Cosmeticos.RefreshAsync(Auth);
        await Events.InitializeAsync(Auth);
        await Inventory.RefreshAsync(Auth);
        await Subs.InitializeAsync(Auth);
        await Avisos.RefreshAsync(Auth);
        await Tiers.RefreshAsync(Auth);
        ComecarAtualizacaoPeriodica();
    }

    /// <summary>
    /// Cancels any earlier loop before starting a new one, so signing in again does not leave two
    /// loops running.
    /// </summary>
    private void ComecarAtualizacaoPeriodica()
    {
        _atualizacaoCts?.Cancel();
        _atualizacaoCts = new CancellationTokenSource();
        CancellationToken token = _atualizacaoCts.Token;

        // The token is also passed to Task.Run, so a cancellation that arrives before the task is
        // scheduled means the loop never starts.
        _ = Task.Run(async () =>
        {
            do
            {
                try
                {
                    // On cancellation, Task.Delay throws TaskCanceledException, which ends the
                    // loop.
                    await Task.Delay(IntervaloDeAtualizacao, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                // Catches a cancellation that arrives just after the delay completes, before any
                // refresh starts.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                // Rounds are skipped while signed out or hidden, but the loop keeps waiting, so
                // refreshing resumes without a restart.
                if (Auth.CurrentUser is not null && !Bandeja.Escondida)
                {
                    // AtualizarAsync runs through InvokeAsync on the renderer's context, so the
                    // increment of _voltasDeAtualizacao does not race the reopen handler's call.
                    await InvokeAsync(() => AtualizarAsync(false));

                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    await InvokeAsync(StateHasChanged);
                }
            }
            while (!token.IsCancellationRequested);
        }, token);
    }

    /// <summary>
    /// A full refresh, used on reopen. It still increments the round counter.
    /// </summary>
    private Task AtualizarTudoAsync() => AtualizarAsync(true);

    /// <summary>
    /// Chooses a tier from the round count. Round 7 with tudo false: 7 % 30 and 7 % 5 are both
    /// nonzero, so it is a light round. Round 10 runs the medium set and returns. Round 30, or any
    /// call with tudo true, also runs the last four refreshes.
    /// </summary>
    private async Task AtualizarAsync(bool tudo)
    {
        int voltaAtual = ++_voltasDeAtualizacao;
        tudo |= voltaAtual % VoltasDoQueMudaPouco == 0;

        // In a light round, subscription and inventory are refreshed only while Subs.Order is
        // non-null; otherwise the round does nothing.
        if (!tudo && voltaAtual % VoltasDoQueMudaComUso != 0)
        {
            if (Subs.Order is not null)
            {
                await TentarAsync(() => Subs.RefreshAsync(Auth));
                await TentarAsync(() => Inventory.RefreshAsync(Auth));
            }
            return;
        }

        await TentarAsync(() => Conta.VerificarAsync(Auth));
        await TentarAsync(() => Checkin.InitializeAsync(Auth));
        await TentarAsync(() => Tasks.InitializeAsync(Auth));
        await TentarAsync(() => Inventory.RefreshAsync(Auth));
        await TentarAsync(() => Subs.RefreshAsync(Auth));
        await TentarAsync(() => Avisos.RefreshAsync(Auth));
        await TentarAsync(() => Tiers.RefreshAsync(Auth));
        await TentarAsync(() => Ranking.RefreshAsync(Auth));

        if (!tudo)
        {
            return;
        }

        await TentarAsync(() => Frames.RefreshAsync(Auth));
        await TentarAsync(() => Cosmeticos.RefreshAsync(Auth));
        await TentarAsync(() => Account.InitializeAsync(Auth));
        await TentarAsync(() => Referral.InitializeAsync(Auth));
    }

    /// <summary>
    /// Catches every exception, cancellations included, and reports it to ErrosService.SeForDefeito
    /// with a fixed label, so one failing service does not stop the rest of the sequence.
    /// </summary>
    private static async Task TentarAsync(Func<Task> acao)
    {
        try
        {
            await acao();
        }
        catch (Exception ex)
        {
            ErrosService.SeForDefeito("Atualização de fundo", ex);
        }
    }

    /// <summary>
    /// Removes every handler added in OnInitialized, so the services no longer call into this
    /// component after it is gone. It then cancels the loop and nulls the source so later cancel
    /// calls do nothing.
    /// </summary>
    public void Dispose()
    {
        Auth.OnChange -= HandleAuthChange;
        Store.OnChange -= RedesenharCanais;
        KickAuth.OnChange -= HandleKickAuthChange;
        Points.OnChange -= StateHasChanged;
        Referral.OnChange -= StateHasChanged;
        Account.OnChange -= StateHasChanged;
        Tasks.OnChange -= StateHasChanged;
        Presence.OnChange -= StateHasChanged;
        Ranking.OnChange -= StateHasChanged;
        Checkin.OnChange -= StateHasChanged;
        Frames.OnChange -= StateHasChanged;
        Conta.OnChange -= RedesenharConta;
        BattlePass.OnChange -= StateHasChanged;
        Events.OnChange -= HandleEventsChange;
        Atualizacao.OnChange -= HandleUpdateChange;
        Bandeja.Escondendo -= AoEsconder;
        Bandeja.Reaberto -= AoReabrir;
        Inventory.OnChange -= StateHasChanged;
        Subs.OnChange -= StateHasChanged;
        KickOAuth.OnChange -= StateHasChanged;
        _atualizacaoCts?.Cancel();
        _atualizacaoCts?.Dispose();
        _atualizacaoCts = null;
    }
}
