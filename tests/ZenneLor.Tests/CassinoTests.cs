using System.Globalization;
using System.Net;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ZenneLor.Services;
using ZenneLor.Shared.Pages;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// Casino jobs (/cassino and its four games), through the library's pages against the backend stand-in.
public class CassinoTests
{
    static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>A fresh account (480 credits) with its balance loaded, as the shell loads it before any page.</summary>
    static async Task<AppDeTeste> AppComContaAsync()
    {
        var app = new AppDeTeste();
        await app.NovaContaAsync();
        await app.Servico<PointsService>().InitializeAsync(app.Auth);
        return app;
    }

    // Job: /cassino hub: the four games, today's slot rounds and the free wheel spin.
    [Fact]
    public async Task Cassino_MostraJogosRodadasDeHojeEGiroGratis()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var (jogada, erro) = await app.Servico<CasinoService>().PlaySlotsAsync(app.Auth, 10);
        Assert.Null(erro);
        await app.Servico<PointsService>().InitializeAsync(app.Auth);

        var hub = app.Render<Cassino>();

        Assert.Equal(["/cassino/slots", "/cassino/crash", "/cassino/mines", "/cassino/roleta"],
            hub.FindAll("a.game-card").Select(a => a.GetAttribute("href")));
        hub.WaitForAssertion(() =>
        {
            Assert.Contains("Hoje: 1 rodada(s)", hub.Find("a[href='/cassino/slots'] .game-card__tag").TextContent);
            Assert.Equal("Giro grátis liberado", hub.Find("a[href='/cassino/roleta'] .game-card__tag").TextContent);
        });
        Assert.Equal(jogada!.Balance.ToString("N0", PtBr), hub.Find(".header__points-value").TextContent);
    }

    // Job: slots (CassinoSlots): a spin with a bet shows the reels and the balance follows what they pay.
    [Fact]
    public async Task Slots_GiraComApostaMostraRolosEAcertaSaldo()
    {
        using var app = await AppComContaAsync();
        var pagina = app.Render<CassinoSlots>();

        await pagina.InvokeAsync(() => pagina.FindAll("button.casino-chip").First(b => b.TextContent == "10").Click());
        await pagina.InvokeAsync(() => pagina.Find("button.casino-play").Click());
        pagina.WaitForAssertion(() => Assert.NotNull(pagina.Find(".casino-result")), TimeSpan.FromSeconds(10));

        var rolos = pagina.FindAll(".slots__strip").Select(s => Assert.Single(s.QuerySelectorAll(".slots__symbol")).TextContent).ToList();
        Assert.Equal(3, rolos.Count);
        // Paytable: three alike pay the symbol's multiplier, a pair half the bet.
        var multi = new Dictionary<string, int> { ["🍀"] = 200, ["💎"] = 80, ["👑"] = 40, ["⭐"] = 20, ["🔔"] = 10, ["🍒"] = 8 };
        var premio = rolos.Distinct().Count() switch { 1 => 10 * multi[rolos[0]], 2 => 5, _ => 0 };
        Assert.Equal(premio > 0 ? $"+{premio:N0} créditos!" : "-10 créditos", pagina.Find(".casino-result").TextContent);
        pagina.WaitForAssertion(() => Assert.Equal(480 - 10 + premio, app.Servico<PointsService>().Points));
        Assert.Equal((480 - 10 + premio).ToString("N0", PtBr), pagina.Find(".header__points-value").TextContent);
    }

    // Job: crash (CassinoCrash): a bet placed during "apostas" is cashed out in flight, or lost when it explodes.
    [Fact]
    public async Task Crash_ApostaNaJanelaERetiraOuVeOResultado()
    {
        using var app = await AppComContaAsync();
        var pontos = app.Servico<PointsService>();
        var crash = app.Servico<CrashService>();
        var pagina = app.Render<CassinoCrash>();

        await pagina.InvokeAsync(() => pagina.Find("input[type=checkbox]").Change(false)); // no automatic cash-out: the button does it
        // The shared round may still be flying; wait for a betting window with at least 2 s left on its countdown.
        pagina.WaitForAssertion(() =>
        {
            Assert.False(pagina.Find("button.casino-play").HasAttribute("disabled"));
            Assert.True(double.Parse(pagina.Find(".crash-graph__multi").TextContent.TrimEnd('s'), PtBr) >= 2);
        }, TimeSpan.FromSeconds(90));
        Assert.Equal("Entrar · 50 créditos", pagina.Find("button.casino-play").TextContent);
        await pagina.InvokeAsync(() => pagina.Find("button.casino-play").Click());
        pagina.WaitForAssertion(() => Assert.Equal(430, pontos.Points));

        pagina.WaitForAssertion(() => Assert.True(pagina.FindAll(".crash-play--out").Count > 0 || crash.State!.Explodiu),
            TimeSpan.FromSeconds(90));
        if (pagina.FindAll(".crash-play--out").Count > 0) await pagina.InvokeAsync(() => pagina.Find(".crash-play--out").Click());

        pagina.WaitForAssertion(() => Assert.True(crash.State!.MyBet!.Settled), TimeSpan.FromSeconds(90));
        var aposta = crash.State!.MyBet!;
        pagina.WaitForAssertion(() => Assert.Equal(430 + aposta.Payout, pontos.Points));
        if (aposta.Won)
        {
            Assert.Equal((int)Math.Floor(50 * aposta.Multiplier!.Value), aposta.Payout);
            pagina.WaitForAssertion(() => Assert.Contains("+" + aposta.Payout.ToString("N0", PtBr), pagina.Find(".crash-graph__state").TextContent));
        }
        else
            pagina.WaitForAssertion(() => Assert.Equal("explodiu", pagina.Find(".crash-graph__state").TextContent));
    }

    // Rule: the automatic mode always bets with its cash-out target, even when "Retirar sozinho" was
    // unticked after "Entrar sozinho" was ticked.
    [Fact]
    public async Task Crash_AutomaticoApostaSempreComRetirada()
    {
        using var app = await AppComContaAsync();
        var crash = app.Servico<CrashService>();
        var pagina = app.Render<CassinoCrash>();

        await pagina.InvokeAsync(() => pagina.FindAll("input[type=checkbox]")[1].Change(true)); // Entrar sozinho
        await pagina.InvokeAsync(() => pagina.FindAll("input[type=checkbox]")[0].Change(false)); // Retirar sozinho
        await pagina.InvokeAsync(() => EntrarTests.Botao(pagina, "Ligar automático").Click());

        pagina.WaitForAssertion(() => Assert.NotNull(crash.State?.MyBet), TimeSpan.FromSeconds(90));
        Assert.Equal(2m, crash.State!.MyBet!.AutoCashout);
    }

    // Job: mines (CassinoMines): start a round, open a clean cell, cash out with the multiplier paid.
    [Fact]
    public async Task Mines_ComecaAbreCasaESai()
    {
        using var app = await AppComContaAsync();
        var pontos = app.Servico<PointsService>();
        var pagina = app.Render<CassinoMines>();
        await pagina.InvokeAsync(() => pagina.FindAll("button.casino-chip").First(b => b.TextContent == "10").Click());

        var rodadas = 0;
        do
        {
            // A bomb ends the round; a new one starts on another cell (3 bombs: 88% clean each time).
            await pagina.InvokeAsync(() => pagina.Find("button.casino-play").Click());
            rodadas++;
            pagina.WaitForAssertion(() => Assert.Equal(480 - 10 * rodadas, pontos.Points));
            await pagina.InvokeAsync(() => pagina.FindAll("button.mines-cell")[rodadas].Click());
            pagina.WaitForAssertion(() => Assert.Contains(rodadas, app.Servico<MinesService>().Round!.Revealed));
        } while (app.Servico<MinesService>().Round!.Hit && rodadas < 20);

        Assert.Contains("is-safe", pagina.FindAll("button.mines-cell")[rodadas].ClassName);
        Assert.Equal("Sair com 11 créditos", pagina.Find("button.crash-play--out").TextContent); // floor(10 × 1,10)
        await pagina.InvokeAsync(() => pagina.Find("button.crash-play--out").Click());
        pagina.WaitForAssertion(() => Assert.Equal("+11 créditos em 1,10x!", pagina.Find(".casino-result").TextContent));
        Assert.Equal(480 - 10 * rodadas + 11, pontos.Points);
    }

    // Job: roleta (CassinoRoleta): the free daily spin gives its prize; then a bought spin costs 50.
    [Fact]
    public async Task Roleta_GiroDoDiaDepoisGiroCompradoPor50()
    {
        using var app = await AppComContaAsync();
        var pontos = app.Servico<PointsService>();
        var pagina = app.Render<CassinoRoleta>();

        pagina.WaitForAssertion(() => Assert.Equal("Girar · giro do dia", pagina.Find("button.casino-play").TextContent));
        await pagina.InvokeAsync(() => pagina.Find("button.casino-play").Click());
        var ganho = PremioEmCreditos(pagina);
        Assert.Equal(480 + ganho, pontos.Points);
        pagina.WaitForAssertion(() => Assert.Equal("Você já usou o giro grátis de hoje · volte amanhã.", pagina.Find(".wheel-hoje").TextContent));

        var antes = pontos.Points;
        Assert.Equal("Comprar giro · 50 créditos", Assert.Single(pagina.FindAll("button.casino-play")).TextContent);
        await pagina.InvokeAsync(() => pagina.Find("button.casino-play").Click());
        Assert.Equal(antes - 50 + PremioEmCreditos(pagina), pontos.Points);
    }

    /// <summary>Waits for the spin's result line ("+N créditos", or an item sent to the inventory) and reads its credits.</summary>
    static int PremioEmCreditos(IRenderedComponent<CassinoRoleta> pagina)
    {
        pagina.WaitForAssertion(() => Assert.Empty(pagina.FindAll(".wheel__disc.is-spinning")), TimeSpan.FromSeconds(15));
        var texto = pagina.Find(".casino-result").TextContent;
        return texto.EndsWith(" créditos") ? int.Parse(texto[1..^" créditos".Length]) : 0;
    }

    // Rules: the games' server codes become messages; checked against the stand-in's own answers.
    [Fact]
    public async Task Jogos_CodigosDoServidorViramMensagens()
    {
        using var app = await AppComContaAsync();
        var (auth, casino, crash, mines, roleta) = (app.Auth, app.Servico<CasinoService>(), app.Servico<CrashService>(),
            app.Servico<MinesService>(), app.Servico<WheelService>());

        Assert.Equal("Aposta fora do limite (mínimo 10, máximo 1.000 créditos).", (await casino.PlaySlotsAsync(auth, 5)).Error);
        Assert.Equal("Você não tem créditos suficientes pra essa aposta.", (await casino.PlaySlotsAsync(auth, 1000)).Error);
        Assert.Equal("A retirada automática precisa ser entre 1,01x e 99x.", await crash.BetAsync(auth, 50, 100m));
        Assert.Equal("Você não tem aposta aberta.", await crash.CashoutAsync(auth));
        Assert.Equal("Essa rodada não existe mais.", await mines.RevealAsync(auth, 0));
        Assert.Equal("Número de bombas inválido.", await mines.StartAsync(auth, 10, 4));
        Assert.Null(await mines.StartAsync(auth, 10, 3));
        Assert.Equal("Abra pelo menos uma casa antes de sair.", await mines.CashoutAsync(auth));
        Assert.Equal("Essa casa não existe.", await mines.RevealAsync(auth, 25));
        Assert.Null((await roleta.SpinAsync(auth, false)).Error);
        Assert.Equal("Você já usou o giro grátis de hoje. Volte amanhã ou compre um giro.", (await roleta.SpinAsync(auth, false)).Error);
    }

    // Rules: a 404 means the game's SQL is not installed (its own setup message); an unknown code, or no
    // answer at all, gets the generic text.
    [Fact]
    public async Task Jogos_404PedeInstalarECodigoDesconhecidoEGenerico()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var auth = app.Auth;
        Task<string[]> Todos(HttpStatusCode status, string corpo) => Com(Responde(status, corpo));
        async Task<string[]> Com(HttpClient http)
        {
            return
            [
                (await new CasinoService(http).PlaySlotsAsync(auth, 10)).Error!,
                (await new CrashService(http).BetAsync(auth, 10, null))!,
                (await new MinesService(http).StartAsync(auth, 10, 3))!,
                (await new WheelService(http).SpinAsync(auth, true)).Error!,
            ];
        }

        Assert.Equal(
        [
            "O banco ainda não tem os jogos. Rode docs/cassino.sql no SQL Editor do Supabase.",
            "O banco ainda não tem o Crash. Rode docs/crash-24h.sql no SQL Editor do Supabase.",
            "O banco ainda não tem o Mines. Rode docs/mines.sql no SQL Editor do Supabase.",
            "O banco ainda não tem a roleta. Rode docs/roleta-premios.sql no SQL Editor do Supabase.",
        ], await Todos(HttpStatusCode.NotFound, """{"code":"PGRST202","message":"Could not find the function"}"""));
        Assert.Equal(
        [
            "Não deu pra jogar agora. Tenta de novo em instantes.",
            "Não deu pra jogar agora. Tenta de novo em instantes.",
            "Não deu pra jogar agora. Tenta de novo em instantes.",
            "Não deu pra girar agora. Tenta de novo em instantes.",
        ], await Todos(HttpStatusCode.BadRequest, """{"code":"P0001","message":"codigo_novo"}"""));
        Assert.Equal(await Todos(HttpStatusCode.BadRequest, "{}"), await Com(Backend.SemRede()));
    }

    // Rule: the mines pay table on the page is 0.97 × Π (25−i)/(25−m−i) over the cells opened, to two places.
    [Theory]
    [InlineData(3, 2, "1,26x")]
    [InlineData(5, 8, "8,33x")]
    [InlineData(10, 15, "3170697,20x")]
    public async Task Mines_TabelaSegueAFormula(int minas, int casas, string esperado)
    {
        using var app = new AppDeTeste();
        var pagina = app.Render<CassinoMines>();
        await pagina.InvokeAsync(() => pagina.FindAll("button.casino-chip").First(b => b.TextContent.Trim() == $"{minas} 💣").Click());

        var linha = pagina.FindAll(".paytable__row").Single(l => l.QuerySelector(".paytable__prize")!.TextContent.StartsWith($"{casas} "));
        Assert.Equal(esperado, linha.QuerySelector(".paytable__multi")!.TextContent);
    }

    // Rule: between server answers the crash page draws the multiplier on the curve 1.1^t from the last value.
    [Fact]
    public async Task Crash_MultiplicadorSobeComo1Virgula1NaPotenciaT()
    {
        using var app = new AppDeTeste();
        var respondido = DateTime.MinValue;
        // The stand-in answers everything but the state: one snapshot in flight at 2.00x, then errors.
        app.Services.AddSingleton(new HttpClient(new Desvio(r =>
        {
            if (r.RequestUri!.AbsolutePath != "/rest/v1/rpc/crash_state") return null;
            if (respondido != DateTime.MinValue) return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            respondido = DateTime.UtcNow;
            return Json("""{"round_id":7,"phase":"voando","multiplier":2.00,"crash_at":null,"bet_seconds":0,"end_seconds":0,"my_bet":null,"history":[],"balance":null}""");
        })) { BaseAddress = new Uri(Backend.Url) });
        await app.NovaContaAsync();

        var pagina = app.Render<CassinoCrash>();
        pagina.WaitForAssertion(() => Assert.NotEqual(DateTime.MinValue, respondido));
        await Task.Delay(5000);
        var visto = decimal.Parse(pagina.Find(".crash-graph__multi").TextContent.TrimEnd('x'), PtBr);
        var t = (DateTime.UtcNow - respondido).TotalSeconds;

        // The screen ticks every 50 ms; allow half a second of lag behind the clock.
        Assert.InRange((double)visto, 2 * Math.Pow(1.1, t - 0.5), 2 * Math.Pow(1.1, t) + 0.01);
    }

    static HttpClient Responde(HttpStatusCode status, string corpo) =>
        new(new Desvio(_ => new HttpResponseMessage(status) { Content = new StringContent(corpo) })) { BaseAddress = new Uri(Backend.Url) };

    static HttpResponseMessage Json(string corpo) =>
        new(HttpStatusCode.OK) { Content = new StringContent(corpo, System.Text.Encoding.UTF8, "application/json") };

    /// <summary>Answers the requests the function picks; the others go on to the backend stand-in.</summary>
    sealed class Desvio(Func<HttpRequestMessage, HttpResponseMessage?> desvio) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct) =>
            desvio(pedido) ?? await base.SendAsync(pedido, ct);
    }
}
