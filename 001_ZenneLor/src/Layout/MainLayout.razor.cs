/*
 * Chooses one screen per render from a fixed chain of gates: loading until sign-in is restored,
 * sign-in, referral code, paused account, Twitch connection, support link, and finally the sidebar
 * with the routed page and an update lock on top. The order of the checks in BuildRenderTree is
 * the order a new user moves through, and each gate returns early so only one screen is built.
 * Service change events, subscribed in OnInitialized and removed in Dispose, trigger re-renders as
 * those flags change. After sign-in, LoadAppDataAsync loads every service in sequence and then
 * starts a one-minute loop that refreshes groups of services on different cadences, pausing while
 * the window is in the tray.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZenneLor.Components;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Layout;

/// <summary>
/// Layout principal (shell): as telas de entrada e, depois delas, a sidebar de
/// canais com o app no meio.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private ZenneLor.Services.ChatEventService Events { get; set; } = default!;
    [Inject] private ITwitchConta Twitch { get; set; } = default!;
    [Inject] private TierService Tiers { get; set; } = default!;
    [Inject] private AvisosService Avisos { get; set; } = default!;
    [Inject] private SubscriptionService Subs { get; set; } = default!;
    [Inject] private BattlePassService BattlePass { get; set; } = default!;
    [Inject] private ContaService Conta { get; set; } = default!;
    [Inject] private CosmeticosService Cosmeticos { get; set; } = default!;
    [Inject] private FramesService Frames { get; set; } = default!;
    [Inject] private CheckinService Checkin { get; set; } = default!;
    [Inject] private PresenceService Presence { get; set; } = default!;
    [Inject] private PointsService Points { get; set; } = default!;
    // Loaded here because /indicacao, /minha-conta, /painel and /passe-de-batalha wait on them.
    [Inject] private ReferralService Referral { get; set; } = default!;
    [Inject] private AccountService Account { get; set; } = default!;
    [Inject] private ChannelStore Store { get; set; } = default!;
    [Inject] private BandejaService Bandeja { get; set; } = default!;
    [Inject] private AtualizacaoService Atualizacao { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;

    /// <summary>
    /// False until Auth.InitializeAsync finishes in the first OnAfterRenderAsync, so the very first
    /// render always shows the loading markup.
    /// </summary>
    private bool _authReady;
    /// <summary>
    /// Set when LoadAppDataAsync starts and cleared on sign-out, so auth change events during one
    /// session do not start a second load.
    /// </summary>
    private bool _appDataStarted;
    /// <summary>
    /// Bound one way through oninput; it is trimmed only when submitted.
    /// </summary>
    private string _inviteCode = string.Empty;
    /// <summary>
    /// Text returned by RedeemPendingInviteCodeAsync; null hides the error paragraph.
    /// </summary>
    private string? _inviteError;
    private bool _inviteBusy;
    /// <summary>
    /// Text returned by Twitch.ConnectAsync; null hides the error paragraph under the connect
    /// button.
    /// </summary>
    private string? _twitchErro;

    /// <summary>
    /// Marca que o reinicio pra aplicar a atualizacao ja foi pedido: o botao da
    /// trava fica desligado e mostra "Atualizando…".
    /// </summary>
    private bool _atualizando;

    /// <summary>
    /// Shared by the three waiting states: auth not restored, invite status unknown, and Twitch
    /// status unknown.
    /// </summary>
    private const string CarregandoMarkup =
        "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>";

    /// <summary>
    /// Sequence numbers are fixed per call site and never reused across branches, which Blazor's
    /// diff relies on; keep them constant when editing and give new nodes new numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Fora dos ifs: o tema vale pra todas as telas.
        __builder.OpenComponent<TemaPasse>(0);
        __builder.CloseComponent();

        // Every gate below returns early, so only TemaPasse plus one screen is ever emitted.
        if (!_authReady)
        {
            __builder.AddMarkupContent(1, CarregandoMarkup);
            return;
        }

        // Sem login, a tela de login ocupa a janela.
        if (!Auth.IsAuthenticated)
        {
            __builder.OpenComponent<AuthScreen>(2);
            __builder.CloseComponent();
            return;
        }

        // Logada, mas ainda sem saber se a conta ja resgatou um codigo.
        if (!Auth.HasCheckedInviteStatus)
        {
            __builder.AddMarkupContent(3, CarregandoMarkup);
            return;
        }

        // Sem codigo de indicacao resgatado: o app pede o codigo antes de abrir.
        if (!Auth.HasRedeemedInvite)
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "auth-screen");
            __builder.AddMarkupContent(6, "<img class=\"auth-screen__logo\" src=\"images/logo.png\" alt aria-hidden=\"true\">\n        ");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "auth-card");
            __builder.AddMarkupContent(9,
                "<span class=\"header__mark\" aria-hidden=\"true\"></span>\n            " +
                "<h1 class=\"auth-card__title\">Código de indicação</h1>\n            " +
                "<p class=\"auth-card__subtitle\">De parceiros, para parceiros.</p>\n            " +
                "<p class=\"empty-state__hint\" style=\"margin: 0 0 var(--space-5);\">\n                O ZenneLor é só pra indicados • insira o código de quem te indicou.\n            </p>\n            ");

            __builder.OpenElement(10, "form");
            __builder.AddAttribute(11, "class", "auth-form");
            // Bound to the form rather than the button so pressing Enter in the input also
            // redeems.
            __builder.AddAttribute(12, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleRedeemInvite));
            // Stops the browser's native form submit, which would otherwise navigate the page away
            // from the Blazor app.
            __builder.AddEventPreventDefaultAttribute(13, "onsubmit", true);

            __builder.OpenElement(14, "label");
            __builder.AddAttribute(15, "class", "auth-form__label");
            __builder.AddMarkupContent(16, "\n                    Código de indicação\n                    ");
            __builder.OpenElement(17, "input");
            __builder.AddAttribute(18, "class", "auth-form__input");
            __builder.AddAttribute(19, "type", "text");
            // Name-only attribute; the browser refuses an empty field, but a code of only spaces
            // still reaches HandleRedeemInvite and is trimmed to an empty string.
            __builder.AddAttribute(20, "required");
            __builder.AddAttribute(21, "value", _inviteCode);
            __builder.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => { _inviteCode = e.Value?.ToString() ?? string.Empty; }));
            __builder.CloseElement();
            __builder.CloseElement();

            if (_inviteError is not null)
            {
                __builder.OpenElement(23, "p");
                __builder.AddAttribute(24, "class", "auth-form__error");
                __builder.AddContent(25, _inviteError);
                __builder.CloseElement();
            }

            __builder.OpenElement(26, "button");
            __builder.AddAttribute(27, "type", "submit");
            __builder.AddAttribute(28, "class", "kick-button auth-form__submit");
            // Blazor leaves out a false boolean attribute, so the button is disabled only while a
            // redemption is in flight.
            __builder.AddAttribute(29, "disabled", _inviteBusy);
            __builder.AddContent(30, _inviteBusy ? "Aguarde…" : "Confirmar");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(31, "\n            ");
            __builder.OpenElement(32, "button");
            __builder.AddAttribute(33, "type", "button");
            __builder.AddAttribute(34, "class", "auth-forgot__back");
            __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSignOut));
            __builder.AddMarkupContent(36, "\n                Sair\n            ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }

        // Conta pausada: tela de bloqueio, antes de qualquer app.
        if (Conta.Pausada)
        {
            __builder.OpenComponent<ContaPausada>(37);
            __builder.CloseComponent();
            return;
        }

        // Status da Twitch ainda nao confirmado pelo backend.
        if (!Twitch.HasChecked)
        {
            __builder.AddMarkupContent(38, CarregandoMarkup);
            return;
        }

        // Sem o canal da Twitch conectado, o app nao abre. A autorizacao e feita
        // uma vez, no navegador.
        if (!Twitch.IsConnected)
        {
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "auth-screen");
            __builder.AddMarkupContent(41, "<img class=\"auth-screen__logo\" src=\"images/logo.png\" alt aria-hidden=\"true\">\n        ");
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "auth-card");
            __builder.AddMarkupContent(44,
                "<span class=\"header__mark\" aria-hidden=\"true\"></span>\n            " +
                "<h1 class=\"auth-card__title\">Conecte sua Twitch</h1>\n            " +
                "<p class=\"auth-card__subtitle\">De parceiros, para parceiros.</p>\n            " +
                "<p class=\"empty-state__hint\" style=\"margin: 0 0 var(--space-5);\">\n                O ZenneLor precisa saber qual é o seu canal da Twitch. A\n                autorização abre no seu navegador, na página oficial da Twitch •\n                o app nunca vê sua senha, e você só faz isso uma vez.\n            </p>\n            ");

            __builder.OpenElement(45, "button");
            __builder.AddAttribute(46, "type", "button");
            __builder.AddAttribute(47, "class", "kick-button twitch-button auth-form__submit");
            __builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleTwitchAuthorize));
            // The button stays clickable while Busy, which is how the hint below lets the user
            // start the authorization again.
            __builder.AddContent(49, Twitch.Busy ? "Aguardando autorização no navegador…" : "Conectar a Twitch");
            __builder.CloseElement();

            if (Twitch.Busy)
            {
                __builder.AddMarkupContent(50, "<p class=\"empty-state__hint\" style=\"margin-top: var(--space-2);\">Não abriu ou travou? Clique de novo pra recomeçar.</p>");
            }

            if (_twitchErro is not null)
            {
                __builder.OpenElement(51, "p");
                __builder.AddAttribute(52, "class", "auth-form__error");
                __builder.AddContent(53, _twitchErro);
                __builder.CloseElement();
            }

            __builder.OpenElement(54, "button");
            __builder.AddAttribute(55, "type", "button");
            __builder.AddAttribute(56, "class", "auth-forgot__back");
            __builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSignOut));
            __builder.AddMarkupContent(58, "\n                Sair\n            ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }

        // Canal da Twitch conectado, mas falta conectar o apoio.
        if (!Twitch.ApoioConectada)
        {
            // The support-link screen gets its own sign-out callback; connecting is handled inside
            // that component, and this layout only reacts when Twitch.ApoioConectada changes
            // through RedesenharConta.
            __builder.OpenComponent<ConectarApoioTwitch>(59);
            __builder.AddComponentParameter(60, "OnSair", EventCallback.Factory.Create(this, HandleSignOut));
            __builder.CloseComponent();
            return;
        }

        __builder.OpenElement(61, "div");
        __builder.AddAttribute(62, "class", "shell shell--sem-ranking");

        __builder.OpenComponent<Sidebar>(63);
        __builder.AddComponentParameter(64, "ChannelCount", Store.LiveCount);
        // The sidebar treats channels as loaded only when both the channel list and the
        // live-status check are done, so a count of zero before the status check is not shown as
        // final.
        __builder.AddComponentParameter(65, "HasLoaded", Store.HasLoaded && Store.HasCheckedLiveStatus);
        __builder.AddComponentParameter(66, "HasLiveEvent", Events.HasRunning);
        // Minutes into the current hour of watch time, using decimal math and truncating: 7530
        // seconds gives 7530 % 3600 = 330, and 330 / 60 = 5.5, shown as 5. Null until Points has
        // loaded.
        __builder.AddComponentParameter(67, "MinutosNaHora",
            Points.HasLoaded ? (int)(Points.WatchedSeconds % 3600m / 60m) : (int?)null);
        // The plan's hourly credits plus the tier bonus; a missing subscription passes a null
        // plan, and a missing tier adds 0. For example, a plan worth 10 with a bonus of 2 shows
        // 12.
        __builder.AddComponentParameter(68, "CreditosPorHora",
            ZenneLor.Services.TierService.CreditosPorHora(Subs.Current?.Plan) + (Tiers.Meu?.Bonus ?? 0));
        __builder.CloseComponent();

        __builder.AddMarkupContent(69, "\n\n        ");
        __builder.OpenElement(70, "div");
        __builder.AddAttribute(71, "class", "shell__content");
        __builder.AddMarkupContent(72, "<img class=\"app-watermark\" src=\"images/logo.png\" alt aria-hidden=\"true\">\n            ");
        __builder.OpenElement(73, "div");
        __builder.AddAttribute(74, "class", "app");
        // Body is the routed page; it is rendered only after every gate above has passed.
        __builder.AddContent(75, Body);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Com uma versao ja baixada, a trava de atualizacao cobre o app e nao
        // tem como ser fechada.
        if (Atualizacao.Pronta is { } versao)
        {
            __builder.OpenElement(76, "div");
            __builder.AddAttribute(77, "class", "trava-atualizar");
            __builder.AddAttribute(78, "role", "alertdialog");
            __builder.AddAttribute(79, "aria-modal", "true");
            __builder.AddAttribute(80, "aria-labelledby", "trava-atualizar-titulo");
            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "trava-atualizar__caixa");
            __builder.AddMarkupContent(83,
                "<img class=\"trava-atualizar__logo\" src=\"images/logo.png\" alt>\n                " +
                "<h2 id=\"trava-atualizar-titulo\">Atualize o ZenneLor</h2>\n                ");
            __builder.OpenElement(84, "p");
            __builder.AddMarkupContent(85, "A versão ");
            __builder.OpenElement(86, "strong");
            __builder.AddContent(87, versao);
            __builder.CloseElement();
            __builder.AddMarkupContent(88, " já foi baixada. Para continuar usando o app, atualize agora. Leva só alguns segundos.");
            __builder.CloseElement();
            __builder.AddMarkupContent(89, "\n                ");
            __builder.OpenElement(90, "button");
            __builder.AddAttribute(91, "type", "button");
            __builder.AddAttribute(92, "class", "trava-atualizar__botao");
            // Set by AtualizarAgora so a second click cannot queue another restart.
            __builder.AddAttribute(93, "disabled", _atualizando);
            __builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AtualizarAgora));
            __builder.AddContent(95, _atualizando ? "Atualizando…" : "Atualizar agora");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        // O reporter de erros passa a mandar o token da sessao atual.
        var reporter = ErrosService.Atual;
        // A lambda is stored rather than the token itself, so each report reads the session token
        // current at that moment, including after a later sign-in.
        if (reporter is not null) reporter.Token = () => Auth.AccessToken;

        // Each handler added here has a matching removal in Dispose with the same delegate; a new
        // subscription needs both, or the service keeps a reference to a disposed layout.
        Auth.OnChange += HandleAuthChange;
        Atualizacao.OnChange += HandleUpdateChange;
        Bandeja.Escondendo += AoEsconder;
        Bandeja.Reaberto += AoReabrir;
        Store.OnChange += RedesenharCanais;
        Points.OnChange += StateHasChanged;
        Presence.OnChange += StateHasChanged;
        Checkin.OnChange += StateHasChanged;
        Frames.OnChange += StateHasChanged;
        Conta.OnChange += RedesenharConta;
        BattlePass.OnChange += StateHasChanged;
        Subs.OnChange += StateHasChanged;
        Tiers.OnChange += StateHasChanged;
        Events.OnChange += HandleEventsChange;
        Twitch.OnChange += RedesenharConta;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Auth restore and data loading run once, after the first render has put the loading
        // screen on screen.
        if (!firstRender) return;

        await Auth.InitializeAsync();
        _authReady = true;
        // Without this explicit render, the loading markup would stay until some service event
        // happened to fire.
        StateHasChanged();

        // A restored session raises Auth.OnChange, and HandleAuthChange has already started loading;
        // with none, loading waits for HandleAuthChange after the user signs in.
        if (Auth.IsAuthenticated && !_appDataStarted)
            await LoadAppDataAsync();
    }

    private void HandleUpdateChange() =>
        // O OnChange do servico e sincrono e pode vir de fora do contexto de
        // renderizacao do Blazor -- InvokeAsync garante que a tela seja redesenhada.
        InvokeAsync(StateHasChanged);

    /// <summary>
    /// Reinicia o app pra aplicar a versao ja baixada.
    /// </summary>
    private async Task AtualizarAgora()
    {
        _atualizando = true;
        // Renders the disabled button before the delay, because this handler does not yield until
        // then.
        StateHasChanged();

        // Da tempo da tela mostrar o botao desligado antes do reinicio.
        await Task.Delay(300);
        // Hands control to the update service; everything after this line runs only if the process
        // is still alive.
        Atualizacao.ReiniciarAgora();
        _atualizando = false;
    }

    /// <summary>
    /// O app foi pra bandeja: silencia os canais e pausa as consultas.
    /// </summary>
    private void AoEsconder() =>
        InvokeAsync(() =>
        {
            // Marshalled through InvokeAsync because the tray raises these events outside Blazor's
            // dispatcher, and the store and service state is also touched by UI handlers.
            Store.SilenciarParaSegundoPlano();
            PausarConsultas(escondido: true);
        });

    /// <summary>
    /// Devolve o app da bandeja: restaura o som, retoma as consultas e, com
    /// usuario logado, atualiza pontos, eventos e o resto dos dados.
    /// </summary>
    private void AoReabrir() =>
        InvokeAsync(async () =>
        {
            Store.RestaurarSomAoReabrir();
            PausarConsultas(escondido: false);

            // Points and events are refreshed first, then AtualizarTudoAsync runs the full cycle,
            // frames and cosmetics included. Each step is wrapped so one failure does not stop the
            // rest.
            if (Auth.CurrentUser is not null)
            {
                await TentarAsync(() => Points.AtualizarAgoraAsync(Auth));
                await TentarAsync(() => Events.RefreshAsync(Auth));
                await AtualizarTudoAsync();
            }

            // Re-renders even when no user is signed in, so the restored sound state shows at
            // once.
            StateHasChanged();
        });

    /// <summary>
    /// Avisa os servicos de pontos e de eventos se o app esta escondido.
    /// </summary>
    private void PausarConsultas(bool escondido)
    {
        // Only these two services get the flag; the periodic loop handles hiding on its own by
        // skipping minutes while Bandeja.Escondida is true.
        Points.Escondido = escondido;
        Events.Escondido = escondido;
    }

    private void HandleEventsChange() =>
        // Pode vir de fora do contexto do Blazor.
        InvokeAsync(StateHasChanged);

    private void RedesenharCanais() =>
        // Vem de fora do contexto do Blazor.
        InvokeAsync(StateHasChanged);

    private void RedesenharConta() =>
        // O OnChange do ContaService e Twitch pode vim de fora do contexto do Blazor.
        InvokeAsync(StateHasChanged);

    private void HandleAuthChange()
    {
        // Esse OnChange pode vim de fora do contexto do Blazor; InvokeAsync
        // garante a repintura na hora.
        InvokeAsync(StateHasChanged);

        // The render chain already reacts through the line above; this branch only starts or
        // clears account data.
        if (Auth.IsAuthenticated)
        {
            // Sem await de proposito: o login nao espera todas as consultas
            // terminarem. _appDataStarted evita disparar o carregamento duas vezes.
            if (!_appDataStarted) _ = LoadAppDataAsync();
        }
        else
        {
            // Ao sair, limpa os dados da conta anterior.
            _appDataStarted = false;
            // Clearing Conta and Twitch makes the next user start again from the unchecked loading
            // gates instead of seeing the previous account's paused or connected state.
            Conta.Limpar();
            Twitch.Limpar();
        }
    }

    private async Task HandleSignOut()
    {
        // No local state is reset here; the sign-out arrives back through Auth.OnChange and
        // HandleAuthChange.
        await Auth.SignOutAsync();
    }

    /// <summary>
    /// Abre a autorizacao da Twitch no navegador via <see cref="ITwitchConta"/>.
    /// </summary>
    private async Task HandleTwitchAuthorize()
    {
        // Clearing before the await matters: Blazor renders when the handler first yields, so the
        // old error disappears while the browser authorization is pending.
        _twitchErro = null;
        _twitchErro = await Twitch.ConnectAsync(Auth);
        StateHasChanged();
    }

    private async Task HandleRedeemInvite()
    {
        _inviteError = null;
        _inviteBusy = true;
        // Shows "Aguarde…" and the disabled button at once; the render after completion comes from
        // the EventCallback when the task ends.
        StateHasChanged();
        // A null result clears the error; any string is shown under the input.
        _inviteError = await Auth.RedeemPendingInviteCodeAsync(_inviteCode.Trim());
        _inviteBusy = false;
    }

    private async Task LoadAppDataAsync()
    {
        _appDataStarted = true;

        // Primeiro o status do codigo e da Twitch, depois os canais.
        await TentarAsync(() => Auth.CheckInviteStatusAsync());
        await TentarAsync(() => Twitch.RefreshStatusAsync(Auth));

        // Channels load before the tray check below, so a window that started hidden mutes
        // channels that already exist.
        await TentarAsync(() => Store.InitializeAsync());

        // Se o app ja abriu escondido na bandeja, os canais ficam mudos e as
        // consultas pausadas.
        if (Bandeja.Escondida)
        {
            Store.SilenciarParaSegundoPlano();
            PausarConsultas(escondido: true);
        }

        // Each read is wrapped in TentarAsync, so a call that throws (no network) stops only itself;
        // the rest still loads and the periodic refresh below still starts.
        await TentarAsync(() => Conta.VerificarAsync(Auth));
        await TentarAsync(() => Points.InitializeAsync(Auth));
        await TentarAsync(() => Referral.InitializeAsync(Auth));
        await TentarAsync(() => Account.InitializeAsync(Auth));
        await TentarAsync(() => Presence.InitializeAsync(Auth));
        await TentarAsync(() => Checkin.InitializeAsync(Auth));
        await TentarAsync(() => Frames.InitializeAsync(Auth));
        await TentarAsync(() => Cosmeticos.RefreshAsync(Auth));
        await TentarAsync(() => Subs.InitializeAsync(Auth));
        await TentarAsync(() => Events.InitializeAsync(Auth));
        await TentarAsync(() => Avisos.RefreshAsync(Auth));
        await TentarAsync(() => Tiers.RefreshAsync(Auth));

        // Started last, so the first periodic pass comes one interval after loading has finished.
        ComecarAtualizacaoPeriodica();
    }

    /// <summary>
    /// Every 5th pass refreshes the account group (account, check-in, subscription, notices,
    /// tiers).
    /// </summary>
    private const int VoltasDoQueMudaComUso = 5;
    /// <summary>
    /// Every 30th pass also refreshes frames and cosmetics.
    /// </summary>
    private const int VoltasDoQueMudaPouco = 30;
    /// <summary>
    /// Counts passes that actually ran; skipped minutes (no user, window hidden) do not advance it,
    /// and full refreshes after reopening from the tray advance it too.
    /// </summary>
    private int _voltasDeAtualizacao;

    /// <summary>
    /// Uma volta de atualizacao de fundo por minuto.
    /// </summary>
    private static readonly TimeSpan IntervaloDeAtualizacao = TimeSpan.FromMinutes(1);

    private CancellationTokenSource? _atualizacaoCts;

    private void ComecarAtualizacaoPeriodica()
    {
        // Cancels a loop left from an earlier load, so signing in again does not leave two loops
        // running.
        _atualizacaoCts?.Cancel();
        _atualizacaoCts = new CancellationTokenSource();
        var token = _atualizacaoCts.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try { await Task.Delay(IntervaloDeAtualizacao, token); }
                catch (TaskCanceledException) { return; }
                if (token.IsCancellationRequested) return;
                // Skipped minutes still wait the full interval before the next check; reopening
                // from the tray refreshes at once through AoReabrir instead.
                if (Auth.CurrentUser is null || Bandeja.Escondida) continue;

                // Runs on the component's dispatcher, like UI handlers, so the pass counter and
                // service calls are not touched from the pool thread at the same time as event
                // handlers.
                await InvokeAsync(() => AtualizarAsync(false));
                if (token.IsCancellationRequested) return;
                // Not skipped after a refresh that failed, since TentarAsync has already swallowed
                // the error.
                await InvokeAsync(StateHasChanged);
            }
        }, token);
    }

    private Task AtualizarTudoAsync() => AtualizarAsync(true);

    /// <summary>
    /// tudo: le tambem frames e cosmeticos. Sem isso, a cada 5 voltas le conta,
    /// checkin, assinatura, avisos e tiers, e a cada 30 voltas le tudo.
    /// </summary>
    private async Task AtualizarAsync(bool tudo)
    {
        // The counter goes up before the modulo checks, so the first pass is 1. Passes 1 to 4 take
        // the short path, pass 5 refreshes the account group, and pass 30 makes tudo true and
        // refreshes everything; 30 is also a multiple of 5, so no pass refreshes twice.
        tudo |= ++_voltasDeAtualizacao % VoltasDoQueMudaPouco == 0;

        if (!tudo && _voltasDeAtualizacao % VoltasDoQueMudaComUso != 0)
        {
            // Nas outras voltas, so a assinatura, e so com pedido em aberto.
            if (Subs.Order is not null) await TentarAsync(() => Subs.RefreshAsync(Auth));
            return;
        }

        await TentarAsync(() => Conta.VerificarAsync(Auth));
        await TentarAsync(() => Account.InitializeAsync(Auth));
        await TentarAsync(() => Referral.InitializeAsync(Auth));
        await TentarAsync(() => Checkin.InitializeAsync(Auth));
        await TentarAsync(() => Subs.RefreshAsync(Auth));
        await TentarAsync(() => Avisos.RefreshAsync(Auth));
        await TentarAsync(() => Tiers.RefreshAsync(Auth));

        // Ends a 5-pass refresh here; frames and cosmetics are read only on full passes.
        if (!tudo) return;

        await TentarAsync(() => Frames.RefreshAsync(Auth));
        await TentarAsync(() => Cosmeticos.RefreshAsync(Auth));
    }

    /// <summary>Uma leitura que falha (rede, banco) so trava ela mesma -- o resto segue.</summary>
    private static async Task TentarAsync(Func<Task> acao)
    {
        try
        {
            // Every exception is caught, including cancellations, and passed on with a fixed
            // label, so this method never throws to its caller.
            await acao();
        }
        catch (Exception erro)
        {
            ErrosService.SeForDefeito("Atualização de fundo", erro);
        }
    }

    public void Dispose()
    {
        Auth.OnChange -= HandleAuthChange;
        Store.OnChange -= RedesenharCanais;
        Points.OnChange -= StateHasChanged;
        Events.OnChange -= HandleEventsChange;
        Presence.OnChange -= StateHasChanged;
        Checkin.OnChange -= StateHasChanged;
        Frames.OnChange -= StateHasChanged;
        Conta.OnChange -= RedesenharConta;
        BattlePass.OnChange -= StateHasChanged;
        Atualizacao.OnChange -= HandleUpdateChange;
        Bandeja.Escondendo -= AoEsconder;
        Bandeja.Reaberto -= AoReabrir;
        Subs.OnChange -= StateHasChanged;
        Tiers.OnChange -= StateHasChanged;
        Twitch.OnChange -= RedesenharConta;
        // Cancelling wakes a loop waiting in Task.Delay at once; a pass already running inside
        // InvokeAsync finishes before the loop sees the token.
        _atualizacaoCts?.Cancel();
        _atualizacaoCts?.Dispose();
        _atualizacaoCts = null;
    }
}
