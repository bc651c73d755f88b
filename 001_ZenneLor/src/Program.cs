/*
 * Starts the desktop app: it runs Velopack's startup hook, delays autostart launches, allows only
 * one running instance, registers every service in the Photino Blazor container and opens the main
 * window. Startup order matters: the single-instance lock is taken before any service is built,
 * and the static hooks on SupabaseAuthService are assigned before Build. Tray, updates and the
 * show-window listener start only once the native window exists. A second launch signals the
 * running process through a named event instead of opening another window. Unhandled exceptions
 * are appended to a local log and reported, then either shown in a dialog or, for autostart runs,
 * answered with one delayed relaunch.
 */
using ZenneLor.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Photino.Blazor;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Velopack;

namespace ZenneLor;

internal class Program
{
    public const string SufixoDoTitulo = "";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string AppID);

    [STAThread]
    static void Main(string[] args)
    {
        // Runs first so Velopack can handle its install, update and uninstall hook invocations
        // before any window, lock or service exists; in those runs it may end the process here.
        VelopackApp.Build().Run();
        // LTL_SUPABASE_URL (with LTL_SUPABASE_KEY) points the app at another backend, such as a test
        // project or the local stand-in; SupabaseConfig refuses the production address there.
        if (Environment.GetEnvironmentVariable("LTL_SUPABASE_URL") is { Length: > 0 } urlDeTeste)
            SupabaseConfig.UsarProjetoDeTeste(urlDeTeste, Environment.GetEnvironmentVariable("LTL_SUPABASE_KEY") ?? "");
        // Autostart can launch the process from another working directory; pinning it to the
        // executable's folder keeps any relative file path resolving next to the binaries.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        // Autostart launches carry --com-windows and wait before doing anything else. The wait is
        // 10 s normally and 30 s for the relaunch after a crash (both --com-windows and
        // --nova-tentativa), which gives the failed process time to exit and free the
        // single-instance lock.
        if (args.Contains("--com-windows"))
        {
            Thread.Sleep(args.Contains(NovaTentativa)
                ? TimeSpan.FromSeconds(30)
                : TimeSpan.FromSeconds(10));
        }
        // Checked after the delay, so a delayed autostart run that finds another copy already open
        // simply exits.
        if (!UmSoProcesso(args)) return;
        // Identidade própria do aplicativo na barra de tarefas.
        if (OperatingSystem.IsWindows()) SetCurrentProcessExplicitAppUserModelID("ZenneLor.DesktopApp.v2");
        var builder = PhotinoBlazorAppBuilder.CreateDefault(args);
        RegistrarServicos(builder.Services);
        // App is the root component, rendered into the element with id app in the host page.
        builder.RootComponents.Add<App>("#app");
        var app = builder.Build();
        // Measured before the window exists so SetSize below can use it.
        var (janelaLargura, janelaAltura) = TamanhoInicialDaJanela();
        // Captured for the crash handler, which must choose between a message box and a silent
        // relaunch.
        var comWindows = args.Contains("--com-windows");
        if (OperatingSystem.IsWindows()) InicioComWindows.Atualizar();
        // SetUseOsDefaultSize(false) is what lets the computed size apply; file-system access, dev
        // tools and the context menu are switched off in the web view.
        app.MainWindow
            .SetTitle("ZenneLor")
            .SetIconFile(Path.Combine(AppContext.BaseDirectory, "app.ico"))
            .SetUseOsDefaultSize(false)
            .SetSize(janelaLargura, janelaAltura)
            .SetFileSystemAccessEnabled(false)
            .SetDevToolsEnabled(false)
            .SetContextMenuEnabled(false)
            .Center();
        // Tray, update checks and the show-window listener start here, once the native window
        // exists, because the tray and the listener act on that window.
        app.MainWindow.WindowCreated += (_, __) =>
        {
            // Reaplica o ícone da janela dois segundos depois de ela ser criada.
            _ = Task.Run(async () =>
            {
                await Task.Delay(2000);
                app.MainWindow.SetIconFile(Path.Combine(AppContext.BaseDirectory, "app.ico"));
            });
            app.Services.GetRequiredService<AtualizacaoService>().Iniciar();
            var bandeja = app.Services.GetRequiredService<BandejaService>();
            // Tray and the named event exist only on Windows; elsewhere X closes the window.
            if (!OperatingSystem.IsWindows()) return;
            bandeja.Iniciar(app.MainWindow, Path.Combine(AppContext.BaseDirectory, "app.ico"));
            // Started only after the tray, since each signal calls bandeja.Mostrar.
            OuvirPedidosParaAbrirAporPrimeiroPlano(bandeja);
        };
        // Same singleton the WindowCreated handler uses. The close button is routed to
        // AoClicarNoX, whose return value decides whether Photino closes the window.
        var bandeja = app.Services.GetRequiredService<BandejaService>();
        app.MainWindow.RegisterWindowClosingHandler((_, _) => OperatingSystem.IsWindows() && bandeja.AoClicarNoX());
        // Given the window before Run so the Kick OAuth flow can use it later.
        app.Services.GetRequiredService<KickOAuthService>().MainWindow = app.MainWindow;
        // Last-chance handler for exceptions no code caught: write the local log, report, then
        // either relaunch silently or show a message box.
        AppDomain.CurrentDomain.UnhandledException += (_, reportarErro) =>
        {
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenneLor", "erros.log");
            // Logging failures are swallowed so reporting and the relaunch still run.
            try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(log)!);
                    // Size cap: a log past 1,000,000 bytes, say 1.2 MB, is deleted and this entry
                    // starts a fresh file.
                    if (File.Exists(log) && new FileInfo(log).Length > 1_000_000)
                        File.Delete(log);
                    var versao = typeof(Program).Assembly.GetName().Version;
                    // Each entry is a header with local time and offset, assembly version and the
                    // command-line arguments, followed by the exception text and a blank line.
                    File.AppendAllText(log,
                        $"==== {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} · v{versao} · {string.Join(' ', Environment.GetCommandLineArgs().Skip(1))}{Environment.NewLine}" +
                        $"{reportarErro.ExceptionObject}{Environment.NewLine}{Environment.NewLine}");
                }
                catch { }
            // Atual may be null when no reporter exists yet; then nothing is sent.
            ErrosService.Atual?.RegistrarAntesDeFechar("App fechou com erro", reportarErro.ExceptionObject);
            // When no one is watching the window (an autostart run, or the window hidden in the
            // tray), no dialog is shown.
            if (comWindows || bandeja.Escondida)
            {
                // Only the first autostart run relaunches, passing --nova-tentativa; the
                // relaunched copy carries that flag, so a second crash ends without another try.
                // Trace: autostart crashes, a copy starts with both flags, waits 30 s, then takes
                // the lock.
                if (comWindows && !args.Contains(NovaTentativa))
                {
                    var aplicativo = Environment.ProcessPath;
                    if (aplicativo != null)
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(aplicativo,
                                "--com-windows " + NovaTentativa);
                        }
                        catch { }
                    }
                }
                return;
            }
            // Interactive runs show the full exception text in a dialog.
            app.MainWindow.ShowMessage("Erro inesperado", reportarErro.ExceptionObject.ToString());
        };
        // Blocks until the window closes; the mutex in _umaExecucaoSo stays held until then.
        app.Run();
    }

    /// <summary>
    /// Registers every service of the app in the container the window's components resolve from.
    /// </summary>
    internal static void RegistrarServicos(IServiceCollection servicos)
    {
        // Handed straight to ErrosService rather than taken from the container; unlike the
        // container's client it sets a 10 s timeout and no User-Agent.
        var httpClient = new HttpClient
        {
            BaseAddress = new Uri(SupabaseConfig.Url),
            Timeout = TimeSpan.FromSeconds(10)
        };
        httpClient.DefaultRequestHeaders.Add("apikey", SupabaseConfig.PublishableKey);
        httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + SupabaseConfig.PublishableKey);
        // Registered as a ready instance, so it exists before Build; its version string is the
        // assembly version cut to three parts, e.g. 2.4.1.
        servicos.AddSingleton(new ErrosService(httpClient, "app", typeof(Program).Assembly.GetName().Version?.ToString(3)));
        servicos.AddLogging(registro => registro.AddProvider(new ErrosLoggerProvider()));
        // Faulted tasks whose exceptions were never awaited or read reach this event when the
        // runtime finalizes them, and are passed to ErrosService.SeForDefeito.
        TaskScheduler.UnobservedTaskException += (_, erro) =>
            ErrosService.SeForDefeito("Tarefa sem tratamento", erro.Exception);
        // The factory runs once, on the first resolution. Its handler accepts gzip, deflate and
        // brotli responses. Every request carries the same apikey and bearer headers as the
        // reporter's client, plus a User-Agent such as ZenneLor-App/2.4.1 (Windows).
        servicos.AddSingleton<HttpClient>(_ =>
        {
            var httpHandler = new HttpClientHandler();
            httpHandler.AutomaticDecompression = DecompressionMethods.All;
            var cliente = new HttpClient(httpHandler)
            {
                BaseAddress = new Uri(SupabaseConfig.Url),
                DefaultRequestHeaders =
                {
                    { "apikey", SupabaseConfig.PublishableKey },
                    { "Authorization", "Bearer " + SupabaseConfig.PublishableKey }
                }
            };
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd(
                "ZenneLor-App/" + typeof(Program).Assembly.GetName().Version?.ToString(3) + " (Windows)");
            return cliente;
        });
        // Static settings on SupabaseAuthService are assigned before Build so every instance
        // created later sees them, including the session protect and open delegates below.
        SupabaseAuthService.NoApp = true;
        // ChannelStore and SupabaseAuthService are scoped, one instance per DI scope; every other
        // registration below is a single shared instance.
        servicos.AddScoped<ChannelStore>();
        servicos.AddScoped<SupabaseAuthService>();
        SupabaseAuthService.ProtegerSessao = SessaoProtegida.Proteger;
        SupabaseAuthService.AbrirSessao = SessaoProtegida.Abrir;
        servicos.AddSingleton<KickAuthService>();
        servicos.AddSingleton<DesktopKickLogin>();
        // Interface registrations forward to the concrete singleton, so IKickLogin and
        // DesktopKickLogin resolve to one object; a plain AddSingleton<IKickLogin,
        // DesktopKickLogin> would create a second, separate instance. The same holds for
        // IGoogleLogin, ITwitchConta and IKickOAuthEstado.
        servicos.AddSingleton<IKickLogin>(s => s.GetRequiredService<DesktopKickLogin>());
        servicos.AddSingleton<GoogleAuthService>();
        servicos.AddSingleton<IGoogleLogin>(s => s.GetRequiredService<GoogleAuthService>());
        servicos.AddSingleton<PointsService>();
        servicos.AddSingleton<ReferralService>();
        servicos.AddSingleton<AccountService>();
        servicos.AddSingleton<TasksService>();
        servicos.AddSingleton<PresenceService>();
        servicos.AddSingleton<RankingService>();
        servicos.AddSingleton<CheckinService>();
        servicos.AddSingleton<ChatEventService>();
        servicos.AddSingleton<KickChatService>();
        servicos.AddSingleton<KickOAuthService>();
        servicos.AddSingleton<TwitchOAuthService>();
        servicos.AddSingleton<ITwitchConta>(s => s.GetRequiredService<TwitchOAuthService>());
        servicos.AddSingleton<AtualizacaoService>();
        servicos.AddSingleton<BandejaService>();
        servicos.AddSingleton<IKickOAuthEstado>(s => s.GetRequiredService<KickOAuthService>());
        servicos.AddSingleton<IKickEntrar, DesktopKickEntrar>();
        servicos.AddSingleton<ITutorial, DesktopTutorial>();
        servicos.AddSingleton<ChatHelpService>();
        servicos.AddSingleton<CasinoService>();
        servicos.AddSingleton<WheelService>();
        servicos.AddSingleton<CrashService>();
        servicos.AddSingleton<MinesService>();
        servicos.AddSingleton<InventoryService>();
        servicos.AddSingleton<SubscriptionService>();
        servicos.AddSingleton<FramesService>();
        servicos.AddSingleton<CosmeticosService>();
        servicos.AddSingleton<TemporadasService>();
        servicos.AddSingleton<AvisosService>();
        servicos.AddSingleton<TierService>();
        servicos.AddSingleton<ContaService>();
        servicos.AddSingleton<BattlePassService>();
    }

    /// <summary>
    /// Marks the single relaunch after an autostart crash; it also selects the 30 s delay in Main.
    /// </summary>
    private const string NovaTentativa = "--nova-tentativa";

    /// <summary>
    /// Dois terços da largura e 80% da altura da área útil da tela, dentro
    /// de limites; sem a área útil, um tamanho fixo.
    /// </summary>
    private static (int largura, int altura) TamanhoInicialDaJanela()
    {
        RetanguloDeTela area = default;
        // SPI_GETWORKAREA fills the rectangle with the work area (the screen minus the taskbar);
        // if the call fails, 1280×800 is used.
        if (!OperatingSystem.IsWindows() || !SystemParametersInfo(SPI_GETWORKAREA, 0, ref area, 0))
            return (1280, 800);
        // Example: a 1920×1040 work area gives 1286×832. A 1366×728 one gives 915×582, clamped up
        // to 1100×720. A 2560×1400 one gives 1715×1120, clamped down to 1600×1000.
        int largura = Math.Clamp((int)((area.Right - area.Left) * 0.67), 1100, 1600);
        int altura = Math.Clamp((int)((area.Bottom - area.Top) * 0.80), 720, 1000);
        return (largura, altura);
    }

    /// <summary>
    /// Field order matches the Win32 RECT layout that SystemParametersInfo writes into.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RetanguloDeTela
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint acao, uint parametro, ref RetanguloDeTela resultado, uint memoria);

    private const uint SPI_GETWORKAREA = 48;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr janela, uint afinidade);

    /// <summary>
    /// Returns true only for the process that created the named mutex, which owns it from the
    /// start. A later autostart copy exits silently; a later manual launch asks the running copy to
    /// come forward and explains this in a message box.
    /// </summary>
    internal static bool UmSoProcesso(string[] args)
    {
        // With initiallyOwned true, created comes back false when another process already made the
        // name, and this handle then gets no ownership.
        _umaExecucaoSo = new Mutex(true, NomeDaTrava, out bool criada);
        if (criada)
            return true;
        if (args.Contains("--com-windows"))
            return false;
        if (OperatingSystem.IsWindows()) PedirParaAppExistenteAparecer();
        MessageBox.Show(
            "O ZenneLor já está aberto. A janela dele foi trazida para a frente (ou procure o ícone perto do relógio).",
            "ZenneLor",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        return false;
    }

    /// <summary>
    /// Trava de instância única; fica viva enquanto o aplicativo estiver aberto.
    /// </summary>
    private static Mutex? _umaExecucaoSo;
    /// <summary>
    /// The Local\ prefix scopes the name to the current Windows session, so another logged-on user
    /// can run their own copy.
    /// </summary>
    private const string NomeDaTrava = "Local\\ZenneLor.UmAppSo";

    /// <summary>
    /// Quando o app já está aberto e alguém tenta abrir de novo, o segundo
    /// processo pede para o que está no ar aparecer na frente.
    /// </summary>
    private static void PedirParaAppExistenteAparecer()
    {
        try
        {
            // If the running copy has not created the event yet (it does so only after its window
            // appears), OpenExisting throws and the request is dropped; the message box still
            // appears.
            using var aviso = EventWaitHandle.OpenExisting(NomeDoAviso);
            aviso.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    private const string NomeDoAviso = "Local\\ZenneLor.MostrarJanela";

    private static void OuvirPedidosParaAbrirAporPrimeiroPlano(BandejaService bandeja)
    {
        // Auto-reset: each Set from a second launch wakes this thread once and rearms the event,
        // so every attempt produces one Mostrar call. It is a background thread, so it never keeps
        // the process alive. Its wait has no timeout, so the loop runs for the life of the
        // process.
        var aviso = new EventWaitHandle(false, EventResetMode.AutoReset, NomeDoAviso);
        var escutador = new Thread(() =>
        {
            while (aviso.WaitOne())
                bandeja.Mostrar();
        })
        { IsBackground = true, Name = "Pedido de mostrar a janela" };
        escutador.Start();
    }
}
