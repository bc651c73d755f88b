using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ZenneLor.Layout;
using ZenneLor.Services;
using ZenneLor.Tests.Apoio;
using static ZenneLor.Tests.EntrarTests;

namespace ZenneLor.Tests;

// Gates of the shell, in the order A/Layout/MainLayout.razor.cs renders them, with a page as Body.
public class PortaoTests
{
    static readonly TimeSpan Espera = TimeSpan.FromSeconds(15);

    internal static IRenderedComponent<MainLayout> Layout(AppDeTeste app) =>
        app.Render<MainLayout>(p => p.Add(l => l.Body, "<p id=\"pagina\">Página</p>"));

    static string Titulo(IRenderedComponent<MainLayout> tela) => tela.Find("h1").TextContent.Trim();

    // Job: invite code gate: an account made by Twitch sign-in has no invite and sees the form; the seed code passes.
    [Fact]
    public async Task PortaoDoConvite_ContaDaTwitch_ResgataCodigo()
    {
        using var app = new AppDeTeste();
        await app.Servico<ITwitchConta>().EntrarAsync(app.Auth);
        var tela = Layout(app);
        tela.WaitForAssertion(() => Assert.Equal("Código de indicação", Titulo(tela)), Espera);
        await tela.InvokeAsync(() => tela.Find("input.auth-form__input").Input(" " + Seed.Convite + " "));
        await tela.InvokeAsync(() => tela.Find("form").Submit());
        tela.WaitForAssertion(() => Assert.Equal("Agora, a sua conta de apoio", Titulo(tela)), Espera);
    }

    // Job: paused account (ContaPausada): the reactivation request goes out with the account's e-mail, and
    // once the server says the account is active the next gate shows. The stand-in pauses an account only
    // after 7 idle days, so here the test answers registrar_atividade and pedir_reativacao.
    [Fact]
    public async Task ContaPausada_PedeReativacaoEVolta()
    {
        var pausada = true;
        string? email = null;
        var servidor = new Servidor((caminho, _) =>
        {
            if (caminho.EndsWith("/registrar_atividade") && pausada)
                return Servidor.Resposta(200, $$"""{"inativo":true,"email":"{{email}}"}""");
            if (!caminho.EndsWith("/pedir_reativacao")) return null;
            pausada = false;
            return Servidor.Resposta(200, "null");
        });
        using var app = new AppDeTeste();
        app.Services.AddSingleton(servidor.Cliente());
        email = await app.NovaContaAsync();

        var tela = Layout(app);
        tela.WaitForAssertion(() => Assert.Equal("Sua conta está pausada", Titulo(tela)), Espera);
        Assert.Equal(email, tela.Find("input[type=email]").GetAttribute("value"));
        await tela.InvokeAsync(() => tela.Find("form").Submit());
        tela.WaitForAssertion(() => Assert.Contains("Enviamos um link para " + email, tela.Find(".conta-pausada__ok").TextContent), Espera);
        Assert.Contains(servidor.Vistos, v => v.StartsWith("/rest/v1/rpc/pedir_reativacao 200") && v.Contains(email));
        await tela.InvokeAsync(() => Botao(tela, "Já confirmei pelo e-mail").Click());
        tela.WaitForAssertion(() => Assert.Equal("Conecte sua Twitch", Titulo(tela)), Espera);
    }

    // Job: connect Twitch gate: "Conectar a Twitch" runs ITwitchConta.ConnectAsync through the browser; the
    // next screen shows the connected account.
    [Fact]
    public async Task ConecteSuaTwitch_ConectaEMostraAConta()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var tela = Layout(app);
        tela.WaitForAssertion(() => Assert.Equal("Conecte sua Twitch", Titulo(tela)), Espera);
        await tela.InvokeAsync(() => Botao(tela, "Conectar a Twitch").Click());
        tela.WaitForAssertion(() => Assert.Equal("Agora, a sua conta de apoio", Titulo(tela)), Espera);
        var login = app.Servico<ITwitchConta>().Login;
        Assert.StartsWith("tw_", login);
        Assert.Equal("@" + login, tela.Find(".apoio-conta--ok .apoio-conta__nome").TextContent);
    }

    // Job: connect support account (ConectarApoioTwitch -> ConnectApoioAsync): then the page opens in the shell.
    [Fact]
    public async Task ContaDeApoio_ConectaEAbreAPagina()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        Assert.Null(await app.Servico<ITwitchConta>().ConnectAsync(app.Auth));
        var tela = Layout(app);
        tela.WaitForAssertion(() => Assert.Equal("Agora, a sua conta de apoio", Titulo(tela)), Espera);
        await tela.InvokeAsync(() => Botao(tela, "Conectar conta de apoio").Click());
        tela.WaitForAssertion(() => Assert.Equal("Página", tela.Find("#pagina").TextContent), Espera);
        Assert.True(app.Servico<ITwitchConta>().ApoioConectada);
    }
}
