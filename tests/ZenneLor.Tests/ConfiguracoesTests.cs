using System.Net;
using Bunit;
using Microsoft.AspNetCore.Components;
using ZenneLor.Pages;
using ZenneLor.Services;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// Jobs of /configuracoes (A/Pages/Configuracoes.razor.cs) inside the shell.
public class ConfiguracoesTests
{
    // Job: /configuracoes (language): SeletorIdioma switches to English and hands it to ltlI18n.
    // Autostart and the usage meter are Windows-only: here the page renders with them off and idle.
    [Fact]
    public async Task Idioma_TrocaParaIngles_ESemAsOpcoesDoWindows()
    {
        using var app = await NoShell.NovoMembroAsync();
        var shell = NoShell.Abrir<Configuracoes>(app);
        Assert.Equal("false", shell.Find("button[aria-label='Iniciar com o Windows']").GetAttribute("aria-checked"));
        Assert.All(shell.FindAll(".config__medidor strong"), s => Assert.Equal("…", s.TextContent));

        await shell.Find(".idioma__botao").ClickAsync(new());
        await shell.FindAll("button.idioma__opcao")[1].ClickAsync(new());

        Assert.Equal("English", shell.Find(".idioma__nome").TextContent);
        Assert.Contains("ltlI18n.set", app.Js.Chamadas);
    }

    // Job: /configuracoes (pass theme): a member who owns the pass theme sees it on; the switch saves
    // "off" and TemaPasse takes the theme off, and back on. The stand-in cannot grant the theme (it
    // comes with the paid pass), so its list of the member's cosmetics is answered here.
    [Fact]
    public async Task TemaDoPasse_ChaveGuardaAEscolhaEAplicaOTema()
    {
        var rede = new RedeObservada { Respostas = { ["/rest/v1/rpc/get_meus_cosmeticos"] = """["tema_passe"]""" } };
        using var app = await NoShell.NovoMembroAsync(rede: rede);
        var shell = NoShell.Abrir<Configuracoes>(app);
        var chave = shell.WaitForElement("button[aria-label='Usar o tema do Passe']", NoShell.Espera);
        shell.WaitForAssertion(() => Assert.Equal("1", app.Js.Armazem.GetValueOrDefault("ltl-tema-ativo")), NoShell.Espera);
        Assert.Equal("true", chave.GetAttribute("aria-checked"));

        await chave.ClickAsync(new());
        Assert.Equal("false", shell.Find("button[aria-label='Usar o tema do Passe']").GetAttribute("aria-checked"));
        Assert.Equal("off", app.Js.Armazem["ltl-tema-passe"]);
        Assert.Equal("0", app.Js.Armazem["ltl-tema-ativo"]);

        await shell.Find("button[aria-label='Usar o tema do Passe']").ClickAsync(new());
        Assert.Equal("on", app.Js.Armazem["ltl-tema-passe"]);
        Assert.Equal("1", app.Js.Armazem["ltl-tema-ativo"]);
    }

    // Job: /configuracoes (lives slider): releasing the slider sets ChannelStore's lives, which is
    // kept in appStorage and read back after a restart.
    [Fact]
    public async Task Lives_ControleDefineEGuardaParaAProximaAbertura()
    {
        using var app = await NoShell.NovoMembroAsync();
        var shell = NoShell.Abrir<Configuracoes>(app);

        await shell.Find("input.config__barra").ChangeAsync(new ChangeEventArgs { Value = "7" });

        Assert.Equal("7", shell.Find(".config__numero").TextContent);
        Assert.Equal(7, app.Servico<ChannelStore>().Lives);
        using var reaberto = new AppDeTeste(app.Js.Armazem);
        await reaberto.Servico<ChannelStore>().InitializeAsync();
        Assert.Equal(7, reaberto.Servico<ChannelStore>().Lives);
    }

    // Job: /configuracoes (sign out): "Sair da conta" returns the shell to the sign-in screen, and the
    // next start does not restore the session.
    [Fact]
    public async Task SairDaConta_VoltaAoLoginENaoVoltaAoReabrir()
    {
        using var app = await NoShell.NovoMembroAsync();
        var shell = NoShell.Abrir<Configuracoes>(app);

        await shell.Find("button.config__sair").ClickAsync(new());

        shell.WaitForElement("button.auth-tab", NoShell.Espera);
        Assert.False(app.Auth.IsAuthenticated);
        using var reaberto = new AppDeTeste(app.Js.Armazem);
        await reaberto.Auth.InitializeAsync();
        Assert.False(reaberto.Auth.IsAuthenticated);
    }

    // Job: /configuracoes (Twitch accounts): ContasTwitch shows the main channel and the support account.
    [Fact]
    public async Task ContasTwitch_MostraAPrincipalEADeApoio()
    {
        using var app = await NoShell.NovoMembroAsync();
        var twitch = app.Servico<ITwitchConta>();
        var shell = NoShell.Abrir<Configuracoes>(app);

        var nomes = shell.FindAll(".apoio-conta__nome").Select(n => n.TextContent).ToList();
        Assert.Equal(["@" + twitch.Login, "@" + twitch.Apoio!.Login], nomes);
        Assert.Equal("Trocar conta de apoio", shell.Find(".config__card button.twitch-button").TextContent);
    }

    // Job: /configuracoes (sessions list and revoke): AcessosConta lists this device and another one
    // signed in to the same account (get_meus_acessos); disconnecting the other (encerrar_acesso)
    // drops it from the list and its token stops working.
    [Fact]
    public async Task Acessos_ListaEDesconectaOutroAparelho()
    {
        using var app = await NoShell.NovoMembroAsync();
        using var outro = new AppDeTeste();
        Assert.Null(await outro.Auth.SignInAsync(app.Auth.CurrentUser!.Email, "senha-forte-1"));
        var shell = NoShell.Abrir<Configuracoes>(app);
        shell.WaitForAssertion(() => Assert.Equal(2, shell.FindAll(".acessos__item").Count), NoShell.Espera);
        Assert.Single(shell.FindAll(".acessos__item.is-atual .acessos__este"));

        await shell.Find("button.acessos__sair").ClickAsync(new());

        shell.WaitForAssertion(() => Assert.Single(shell.FindAll(".acessos__item")), NoShell.Espera);
        using var pedido = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/has_redeemed_invite") { Content = new StringContent("{}") };
        pedido.Headers.Authorization = new("Bearer", outro.Auth.AccessToken);
        using var resposta = await outro.Servico<HttpClient>().SendAsync(pedido);
        Assert.Equal(HttpStatusCode.Unauthorized, resposta.StatusCode);
    }
}
