using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Velopack;
using ZenneLor.Services;
using ZenneLor.Tests.Apoio;
using static ZenneLor.Tests.EntrarTests;

namespace ZenneLor.Tests;

// Start jobs (A/Program.cs and what the window starts), and the stored session they rest on.
public class InicioTests
{
    const string ChaveDaSessao = "multistream:auth-session";

    // Job: single instance: with the lock taken, a second start with --com-windows (autostart) quits quietly.
    [Fact]
    public void UmSoProcesso_SegundaChamadaComWindows_Sai()
    {
        Program.UmSoProcesso(["--com-windows"]);
        Assert.False(Program.UmSoProcesso(["--com-windows"]));
    }

    // Job: error log and report: the crash handler's RegistrarAntesDeFechar and an error logged through the
    // program's ILogger reach the backend's registrar_erro; the same error goes once, a network drop not at all.
    [Fact]
    public void Erros_ChegamAoRegistrarErro()
    {
        using var app = new AppDeTeste();
        var servidor = new Servidor();
        // The program's reporter keeps its own HttpClient; this one (the newest, so ErrosService.Atual)
        // talks to the same stand-in through the recording handler.
        _ = new ErrosService(servidor.Cliente(), "app", "9.9.9");
        // Other tests' apps may still report their own leftovers here, so only these places are counted.
        int Enviados(string onde, string mensagem) =>
            servidor.Vistos.Count(v => v.StartsWith("/rest/v1/rpc/registrar_erro 200") && v.Contains($"\"p_onde\":\"{onde}\",\"p_mensagem\":\"{mensagem}"));

        ErrosService.Atual!.RegistrarAntesDeFechar("App fechou com erro", new InvalidOperationException("quebrou"));
        Assert.Equal(1, Enviados("App fechou com erro", "InvalidOperationException: quebrou"));
        ErrosService.Atual.RegistrarAntesDeFechar("App fechou com erro", new InvalidOperationException("quebrou"));
        ErrosService.SeForDefeito("Atualização de fundo", new HttpRequestException("sem rede"));
        Assert.Equal(1, Enviados("App fechou com erro", "InvalidOperationException: quebrou"));

        app.Servico<ILoggerFactory>().CreateLogger("ZenneLor.Pages.Home").LogError(new FormatException("data torta"), "falhou");
        for (var i = 0; i < 100 && Enviados("Home", "FormatException: data torta") == 0; i++) Thread.Sleep(50);
        Assert.Equal(1, Enviados("Home", "FormatException: data torta"));
        Assert.Equal(0, Enviados("Atualização de fundo", "HttpRequestException: sem rede"));
    }

    // Job: update overlay: MainLayout covers the app only when AtualizacaoService.Pronta names a downloaded
    // version. A copy not installed by Velopack (as here) finds nothing to check, so the shell shows without it.
    [Fact]
    public async Task Atualizacao_NaoInstalado_SemTrava()
    {
        VelopackApp.Build().Run();
        using var app = new AppDeTeste();
        var atualizacao = app.Servico<AtualizacaoService>();
        atualizacao.Iniciar();
        await app.NovaContaAsync();
        var twitch = app.Servico<ITwitchConta>();
        Assert.Null(await twitch.ConnectAsync(app.Auth));
        Assert.Null(await twitch.ConnectApoioAsync(app.Auth));

        var tela = PortaoTests.Layout(app);
        tela.WaitForAssertion(() => tela.Find("#pagina"), TimeSpan.FromSeconds(15));
        Assert.Null(atualizacao.Pronta);
        Assert.Empty(tela.FindAll(".trava-atualizar"));
        atualizacao.ReiniciarAgora();
    }

    // The session survives a restart (same web view storage): stored sealed by SessaoProtegida, opened and
    // refreshed when MainLayout starts, which then loads the account once.
    [Fact]
    public async Task Sessao_SobreviveAoReinicio()
    {
        var armazem = new Dictionary<string, string?>();
        string id;
        using (var antes = new AppDeTeste(armazem))
        {
            await antes.NovaContaAsync();
            id = antes.Auth.CurrentUser!.Id;
        }
        Assert.DoesNotContain("RefreshToken", armazem[ChaveDaSessao]);

        using var depois = new AppDeTeste(armazem);
        var servidor = new Servidor();
        depois.Services.AddSingleton(servidor.Cliente());
        var tela = PortaoTests.Layout(depois);
        tela.WaitForAssertion(() => Assert.Contains("Conecte sua Twitch", tela.Markup), TimeSpan.FromSeconds(15));
        Assert.Equal(id, depois.Auth.CurrentUser!.Id);
        for (var i = 0; i < 100 && !servidor.Vistos.Any(v => v.StartsWith("/rest/v1/rpc/meu_tier ")); i++) Thread.Sleep(50);
        Assert.Single(servidor.Vistos, v => v.StartsWith("/rest/v1/rpc/has_redeemed_invite "));
    }

    // A stored session that is not JSON once opened is dropped; one whose refresh the server refuses leaves a guest;
    // with the server unreachable or timing out the start goes on as a guest and keeps the session for the next one.
    [Fact]
    public async Task Sessao_GuardadaInvalida_FicaVisitante()
    {
        var armazem = new Dictionary<string, string?> { [ChaveDaSessao] = "{corrompida" };
        using (var app = new AppDeTeste(armazem))
        {
            await app.Auth.InitializeAsync();
            Assert.False(app.Auth.IsAuthenticated);
        }
        Assert.Equal("", armazem[ChaveDaSessao]);

        armazem[ChaveDaSessao] = SessaoProtegida.Proteger("""{"RefreshToken":"desconhecido"}""");
        using (var app = new AppDeTeste(armazem))
        {
            await app.Auth.InitializeAsync();
            Assert.False(app.Auth.IsAuthenticated);
        }

        var guardada = armazem[ChaveDaSessao] = SessaoProtegida.Proteger("""{"RefreshToken":"guardado"}""");
        foreach (var http in new[] { Backend.SemRede(), new Servidor((_, _) => throw new TaskCanceledException()).Cliente() })
        {
            var auth = new SupabaseAuthService(http, new JsDoApp(armazem));
            await auth.InitializeAsync();
            Assert.False(auth.IsAuthenticated);
            Assert.Equal(guardada, armazem[ChaveDaSessao]);
        }
    }
}
