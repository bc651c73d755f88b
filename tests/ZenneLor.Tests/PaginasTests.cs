using System.Net;
using Bunit;
using Microsoft.AspNetCore.Components;
using ZenneLor.Services;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// Library pages (B/Shared/Pages) opened through the program's Router (App) inside MainLayout, which
// loads the services they wait on, and the rules of the services they rest on.
public class PaginasTests
{
    // Job: /painel (boost): one hour costs 60 credits; with the live closed it is kept as saved minutes.
    [Fact]
    public async Task Painel_ImpulsoGasta60EGuardaAHoraComALiveFechada()
    {
        using var app = await NoShell.NovoMembroAsync();
        var tela = Rota.Abrir(app, "/painel");

        tela.WaitForElement(".painel-boost-card button.credits-card__submit", NoShell.Espera).Click();

        tela.WaitForAssertion(() => Assert.Contains("Impulso guardado: 1h.", tela.Markup), NoShell.Espera);
        Assert.Contains("+1h de impulso!", tela.Markup);
        Assert.Contains(tela.FindAll(".painel-stats .credits-stat__value"), v => v.TextContent == "420");
    }

    // Job: /creditos: a gift code redeemed in Minha conta shows in the balance and the statement.
    [Fact]
    public async Task Creditos_CodigoDePresenteEntraNoSaldoENoExtrato()
    {
        using var app = await NoShell.NovoMembroAsync();
        var tela = Rota.Abrir(app, "/minha-conta");
        tela.WaitForElement(".account-name-form", NoShell.Espera);
        tela.FindAll("form.account-name-form")[1].QuerySelector("input")!.Input(" presente100 ");
        await tela.FindAll("form.account-name-form")[1].SubmitAsync();
        tela.WaitForAssertion(() => Assert.Contains("Código resgatado! +100 créditos.", tela.Markup), NoShell.Espera);

        await tela.InvokeAsync(() => app.Servico<NavigationManager>().NavigateTo("/creditos"));

        Assert.Equal("580", tela.WaitForElement(".credits-balance__value", NoShell.Espera).TextContent);
        var linha = tela.FindAll(".credits-table tbody tr")[0];
        Assert.Contains("Código resgatado", linha.TextContent);
        Assert.Contains("+100", linha.TextContent);
    }

    // Job: /creditos (boost): the member's Twitch channel is boosted for the chosen hours at 60 credits
    // an hour (kept as saved time while the live is closed); with too few credits the program's message shows.
    [Fact]
    public async Task Creditos_ImpulsionaOCanalDaTwitchERecusaSemCreditos()
    {
        using var app = await NoShell.NovoMembroAsync();
        var tela = Rota.Abrir(app, "/creditos");

        tela.WaitForElement(".boost-options", NoShell.Espera);
        tela.FindAll("button.boost-option")[2].Click();
        tela.Find("button.credits-card__submit").Click();

        tela.WaitForAssertion(() => Assert.Contains("Canal impulsionado por 6h!", tela.Markup), NoShell.Espera);
        Assert.Equal("120", tela.Find(".credits-balance__value").TextContent);
        Assert.Equal(360, (await app.Servico<PointsService>().MeuImpulsoAsync(app.Auth))!.GuardadoMinutos);
        tela.Find("button.credits-card__submit").Click();
        tela.WaitForAssertion(() => Assert.Equal("Você não tem créditos suficientes.", tela.Find(".auth-form__error").TextContent), NoShell.Espera);
    }

    // Job: /minha-conta (display name change).
    [Fact]
    public async Task MinhaConta_TrocaONomeDeExibicao()
    {
        using var app = await NoShell.NovoMembroAsync();
        var tela = Rota.Abrir(app, "/minha-conta");

        tela.WaitForElement("input[maxlength='40']", NoShell.Espera).Input("  Trevo da Sorte  ");
        await tela.Find("form.account-name-form").SubmitAsync();

        tela.WaitForAssertion(() => Assert.Contains("Nome atualizado!", tela.Markup), NoShell.Espera);
        Assert.StartsWith("Trevo da Sorte", tela.Find(".account-name").TextContent);
        Assert.Equal("Trevo da Sorte", app.Servico<AccountService>().Summary!.DisplayName);
    }

    // Job: /indicacao: my code is shown, and a new account that signs up with it joins my list.
    [Fact]
    public async Task Indicacao_MostraOCodigoEQuemEntrouComEle()
    {
        using var app = await NoShell.NovoMembroAsync();
        var tela = Rota.Abrir(app, "/indicacao");
        var codigo = tela.WaitForElement(".referral-hero__code", NoShell.Espera).TextContent;
        Assert.Equal(app.Servico<ReferralService>().MyCode, codigo);

        using var indicado = new AppDeTeste();
        var email = await indicado.NovaContaAsync(codigo);
        // What the layout's periodic refresh does.
        await tela.InvokeAsync(() => app.Servico<ReferralService>().InitializeAsync(app.Auth));

        tela.WaitForAssertion(() => Assert.Contains(email.Split('@')[0], tela.Find(".referral-page").TextContent), NoShell.Espera);
    }

    // Job: /ranking: the referral season counts the member who referred someone this month.
    [Fact]
    public async Task Ranking_AbaIndicacaoMostraQuemIndicouNoMes()
    {
        using var app = await NoShell.NovoMembroAsync();
        using (var indicado = new AppDeTeste()) await indicado.NovaContaAsync(await Rota.MeuCodigoAsync(app));
        var tela = Rota.Abrir(app, "/ranking");

        tela.WaitForElement(".rk-stats", NoShell.Espera);
        tela.FindAll("button.rk-tab")[1].Click();

        tela.WaitForAssertion(() => Assert.Equal("1", tela.Find(".rk-row.is-me .rk-row__pts strong").TextContent), NoShell.Espera);
    }

    // Jobs: /regras, /como-funciona, and /leiloes (redirects to /).
    [Theory]
    [InlineData("/regras", ".app .rule-card", "/regras")]
    [InlineData("/como-funciona", ".app .step-card", "/como-funciona")]
    [InlineData("/leiloes", ".app .hero", "/")]
    public async Task Paginas_AbremPeloRouterDoPrograma(string rota, string seletor, string rotaFinal)
    {
        using var app = await NoShell.NovoMembroAsync();

        var tela = Rota.Abrir(app, rota);

        tela.WaitForElement(seletor, NoShell.Espera);
        var nav = app.Servico<NavigationManager>();
        Assert.Equal(nav.BaseUri.TrimEnd('/') + rotaFinal, nav.Uri);
        if (rota == "/regras") Assert.Equal(20, tela.FindAll(".rule-card").Count);
    }

    // PointsService: boost codes -> messages (no channel, invalid hours, balance too low).
    [Fact]
    public async Task Impulso_CodigosDoServidorViramMensagens()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var pontos = app.Servico<PointsService>();

        Assert.Equal("Conecte sua Twitch antes de impulsionar.", await pontos.BoostAsync(app.Auth, 1));
        await NoShell.RpcAsync(app, "twitch_oauth_exchange", new { code = Guid.NewGuid().ToString("N")[..8] });
        Assert.Equal("Escolha entre 1 e 24 horas.", await pontos.BoostAsync(app.Auth, 25));
        Assert.Equal("Você não tem créditos suficientes.", await pontos.BoostAsync(app.Auth, 9));
    }

    // PointsService: gift-code codes -> messages, including an error sent inside a 2xx answer.
    [Fact]
    public async Task ResgatarCodigo_ErrosPorStatusEDentroDeUmaResposta2xx()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var pontos = app.Servico<PointsService>();

        Assert.Equal(("Código não encontrado. Confira se digitou certo.", 0), await pontos.ResgatarCodigoAsync(app.Auth, "NAOEXISTE"));
        Assert.Equal((null, 100), await pontos.ResgatarCodigoAsync(app.Auth, "PRESENTE100"));
        Assert.Equal(("Você já resgatou esse código.", 0), await pontos.ResgatarCodigoAsync(app.Auth, "PRESENTE100"));

        var corpo = """{"erro":"code_used_up"}""";
        var resposta2xx = new PointsService(Rota.Cliente(new RespostaFixa(_ => (HttpStatusCode.OK, corpo))));
        Assert.Equal(("Esse código já foi usado por todo mundo que podia.", 0), await resposta2xx.ResgatarCodigoAsync(app.Auth, "X"));
        corpo = """{"erro":"codigo_novo"}""";
        Assert.Equal(("Não deu pra resgatar agora.", 0), await resposta2xx.ResgatarCodigoAsync(app.Auth, "X"));
    }

    // AccountService: a display name over 40 characters is refused and the old one stays.
    [Fact]
    public async Task NomeDeExibicao_MaisDe40CaracteresERecusado()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var conta = app.Servico<AccountService>();
        Assert.Null(await conta.UpdateDisplayNameAsync(app.Auth, new string('a', 40)));

        Assert.Equal("Nome inválido • use até 40 caracteres.", await conta.UpdateDisplayNameAsync(app.Auth, new string('b', 41)));
        Assert.Equal(new string('a', 40), conta.Summary!.DisplayName);
    }

    // ReferralService: a refresh the server fails keeps the code and the list already shown.
    [Fact]
    public async Task Indicacao_AtualizacaoQueFalhaMantemOPainel()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var (status, corpo) = (HttpStatusCode.OK, """
            {"my_code":"A1B2C3","entered_code":null,"referred":[{"slug":"amiga","referred_at":"2026-01-02T10:00:00Z",
             "hours":3.5,"joined_credited":true,"hours_credited":false,"purchase_credited":false}]}
            """);
        var indicacao = new ReferralService(Rota.Cliente(new RespostaFixa(_ => (status, corpo))));
        await indicacao.InitializeAsync(app.Auth);

        status = HttpStatusCode.ServiceUnavailable;
        await indicacao.InitializeAsync(app.Auth);

        Assert.Equal("A1B2C3", indicacao.MyCode);
        Assert.Equal("amiga", Assert.Single(indicacao.Referred).Slug);
    }

    // TemporadasService: the rankings reload only when the UTC-3 date changes or 24 h pass, and an
    // answer without the support ranking does not start the wait.
    [Fact]
    public async Task Temporadas_RecarregaSoNaViradaDoDiaEmBrasiliaOuDepoisDe24h()
    {
        var agora = DateTimeOffset.UtcNow;
        var meiaNoiteBr = new DateTimeOffset(agora.ToOffset(TimeSpan.FromHours(-3)).Date, TimeSpan.FromHours(-3)).ToUniversalTime();
        Assert.True(TemporadasService.PrecisaRecarregar(null));
        // Together these two tell the UTC-3 date from the UTC date at any hour.
        Assert.False(TemporadasService.PrecisaRecarregar(meiaNoiteBr));
        Assert.True(TemporadasService.PrecisaRecarregar(meiaNoiteBr.AddSeconds(-1)));
        Assert.True(TemporadasService.PrecisaRecarregar(agora.AddHours(-24)));

        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var rede = new RedeObservada { InnerHandler = new HttpClientHandler() };
        rede.Respostas["/rest/v1/rpc/get_ranking_apoio"] = "null";
        var temporadas = new TemporadasService(Rota.Cliente(rede));
        await temporadas.RefreshAsync(app.Auth);
        rede.Respostas.Clear();
        await temporadas.RefreshAsync(app.Auth);
        await temporadas.RefreshAsync(app.Auth);

        // Two reads of the five RPCs; the third call is served from the cache.
        Assert.Equal(10, rede.Tirar().Count);
        Assert.NotNull(temporadas.Apoio);
    }
}

/// <summary>Opening a route through the program's own Router, as the window does.</summary>
static class Rota
{
    public static IRenderedComponent<App> Abrir(AppDeTeste app, string rota)
    {
        app.Servico<NavigationManager>().NavigateTo(rota);
        var tela = app.Render<App>();
        tela.WaitForElement("nav.sidebar", NoShell.Espera);
        return tela;
    }

    public static async Task<string> MeuCodigoAsync(AppDeTeste app) =>
        (await NoShell.RpcAsync(app, "get_referral_dashboard", new { })).GetProperty("my_code").GetString()!;

    /// <summary>An HttpClient for a service built in the test, over the given handler.</summary>
    public static HttpClient Cliente(HttpMessageHandler rede) => new(rede) { BaseAddress = new Uri(Backend.Url) };
}
