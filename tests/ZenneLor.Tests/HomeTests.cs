using System.Globalization;
using Bunit;
using ZenneLor.Models;
using ZenneLor.Pages;
using ZenneLor.Services;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// Jobs of the home page `/` (A/Pages/Home.razor) inside the shell, and the rules they rest on
// (CheckinService, ChannelStore, ChatEventService).
public class HomeTests
{
    static readonly CultureInfo PtBr = new("pt-BR");

    // Job: / Home (check-in): "Check-in +5" on the first day calls CheckinService, and the balance in
    // the header rises by the day's reward.
    [Fact]
    public async Task Checkin_BotaoCreditaORendimentoDoDia()
    {
        using var app = await NoShell.NovoMembroAsync();
        var pontos = app.Servico<PointsService>();
        var shell = NoShell.Abrir<Home>(app);
        shell.WaitForAssertion(() => Assert.Equal(pontos.Points.ToString("N0", PtBr), shell.Find(".header__points-value").TextContent), NoShell.Espera);
        var antes = pontos.Points;
        var botao = shell.WaitForElement("button.hero__botao:not(.hero__botao--principal)", NoShell.Espera);
        Assert.Equal("Check-in +5", botao.TextContent);

        botao.Click();

        shell.WaitForAssertion(() =>
        {
            Assert.Equal((antes + 5).ToString("N0", PtBr), shell.Find(".header__points-value").TextContent);
            Assert.Single(shell.FindAll("button.hero__botao"));
        }, NoShell.Espera);
    }

    // Job: / Home (boost): "Impulsionar minha live" opens the site's panel in the browser.
    [Fact]
    public async Task Impulsionar_AbreOPainelDoSiteNoNavegador()
    {
        using var app = await NoShell.NovoMembroAsync();
        var shell = NoShell.Abrir<Home>(app);
        var antes = Abertas("/painel");

        shell.Find("button.hero__botao--principal").Click();

        await AguardarAsync(() => Abertas("/painel") > antes);
    }

    // Job: / Home (start panel): the ranking numbers in PainelInicio open the site's ranking.
    [Fact]
    public async Task PainelInicio_NumerosDoRankingAbremORankingDoSite()
    {
        using var app = await NoShell.NovoMembroAsync();
        var shell = NoShell.Abrir<Home>(app);
        var antes = Abertas("/ranking");

        shell.FindAll("button.hero__num")[0].Click();
        shell.FindAll("button.hero__num")[1].Click();

        await AguardarAsync(() => Abertas("/ranking") == antes + 2);
    }

    // Job: / Home (live grid with mute and promote): with 1 live playing, the grid holds one LiveCard
    // and the rest wait under "Mais ao vivo"; the card's button toggles ChannelStore's mute, and a
    // waiting live clicked is promoted into the grid.
    [Fact]
    public async Task GradeAoVivo_SilenciarEPromover()
    {
        using var app = await NoShell.NovoMembroAsync(new() { ["multistream:lives"] = "1" });
        var store = app.Servico<ChannelStore>();
        var shell = NoShell.Abrir<Home>(app);
        // Waits for the server's audience order (the first request the page makes), which reorders the grid.
        shell.WaitForAssertion(() =>
        {
            Assert.NotEmpty(store.Designados);
            Assert.Equal(store.LiveChannels[0].Slug, shell.Find(".livecard__slug").TextContent);
        }, NoShell.Espera);
        var tocando = store.LiveChannels[0];
        Assert.True(tocando.IsMuted);

        await shell.Find(".livecard__action").ClickAsync(new());

        Assert.False(tocando.IsMuted);
        Assert.Equal("Silenciar", shell.Find(".livecard__action").GetAttribute("title"));
        Assert.Contains("muted=false", shell.Find(".livecard iframe").GetAttribute("src"));

        var esperando = shell.Find(".stream-card__slug").TextContent;
        await shell.Find("button.stream-card").ClickAsync(new());

        Assert.Equal(esperando, store.LiveChannels[0].Slug);
        Assert.Equal(esperando, shell.Find(".livecard__slug").TextContent);
    }

    // Job: / Home (event banners, participate): the running event's banner sends the word to the
    // channel's chat and, once it is sent, claims the reward.
    [Fact]
    public async Task BannerDoEvento_ParticiparMandaAPalavraEDepoisRecebe()
    {
        using var app = await NoShell.NovoMembroAsync();
        var pontos = app.Servico<PointsService>();
        var shell = NoShell.Abrir<Home>(app);
        var botao = shell.WaitForElement(".invasion__button", NoShell.Espera);
        shell.WaitForAssertion(() => Assert.True(pontos.HasLoaded), NoShell.Espera);
        var evento = app.Servico<ChatEventService>().Running.Single();
        var antes = pontos.Points;

        botao.Click();

        shell.WaitForAssertion(() => Assert.Equal($"✓ Participação confirmada · +{evento.Reward} créditos",
            shell.Find(".invasion__done").TextContent), NoShell.Espera);
        Assert.Equal(antes + evento.Reward, pontos.Points);
    }

    // Check-in rules: the reward is 5 × the streak day, capped from day 30; a second check-in on the
    // same day is refused with its own message, and so is one with the server unreachable.
    [Fact]
    public async Task Checkin_RendimentoPorDiaESegundoCheckinNoDia()
    {
        Assert.Equal([5, 10, 150, 150], new[] { 1, 2, 30, 31 }.Select(CheckinService.CreditsForDay));
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var checkin = app.Servico<CheckinService>();
        var pontos = app.Servico<PointsService>();
        await checkin.InitializeAsync(app.Auth);

        Assert.Null(await checkin.CheckInAsync(app.Auth, pontos));
        Assert.Equal(CheckinService.CreditsForDay(1), checkin.LastCredits);
        Assert.Equal("Você já fez o check-in de hoje.", await checkin.CheckInAsync(app.Auth, pontos));
        Assert.Equal("Não deu pra confirmar agora. Tenta de novo em instantes.",
            await new CheckinService(Backend.SemRede()).CheckInAsync(app.Auth, pontos));
    }

    // ChannelStore rules: only channels live AND boosted are in the feed (the seed has one live
    // without boost and one boosted offline), the stored lives are clamped to 1..20, and the old
    // performance key (25..100 %) becomes lives.
    [Theory]
    [InlineData("multistream:lives", "50", 20)]
    [InlineData("multistream:lives", "0", 1)]
    [InlineData("multistream:performance", "75", 3)]
    public async Task ChannelStore_FeedSoAoVivoComImpulsoELivesGuardadas(string chave, string valor, int lives)
    {
        using var app = new AppDeTeste(new() { [chave] = valor });
        var store = app.Servico<ChannelStore>();

        await store.InitializeAsync();
        await AguardarAsync(() => store.HasCheckedLiveStatus);

        Assert.Equal(lives, store.Lives);
        Assert.Contains(store.Channels, c => c.IsLive && !c.IsBoosted);
        Assert.Contains(store.Channels, c => !c.IsLive && c.IsBoosted);
        Assert.Equal(store.Channels.Where(c => c.IsLive && c.IsBoosted).Select(c => c.Id), store.LiveChannels.Select(c => c.Id));
        Assert.NotEmpty(store.LiveChannels);
    }

    // Chat event claim rules (ChatEventService): without the word sent there is no reward, a second
    // claim is refused, and an unknown event is reported as gone.
    [Fact]
    public async Task EventoDeChat_ErrosDoResgate()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        await NoShell.RpcAsync(app, "twitch_apoio_exchange", new { code = Guid.NewGuid().ToString("N")[..8] });
        var eventos = app.Servico<ChatEventService>();
        var pontos = app.Servico<PointsService>();
        await eventos.RefreshAsync(app.Auth);
        var evento = eventos.Running.Single();

        Assert.Equal("Envie a palavra pelo botão da invasão. Mensagem escrita direto na Twitch não conta.",
            await eventos.ClaimAsync(app.Auth, evento, pontos));
        Assert.Null(await app.Servico<ChatHelpService>().EnviarTwitchAsync(app.Auth, evento.KickSlug, evento.Word));
        Assert.Null(await eventos.ClaimAsync(app.Auth, evento, pontos));
        Assert.Equal("Você já recebeu os créditos desse evento.", await eventos.ClaimAsync(app.Auth, evento, pontos));
        Assert.Equal("Esse evento não existe mais.", await eventos.ClaimAsync(app.Auth, evento with { Id = -1 }, pontos));
    }

    /// <summary>How many times the browser stand-in was asked to open this page of the site.</summary>
    static int Abertas(string caminho) => File.Exists(Backend.LogDoNavegador)
        ? File.ReadLines(Backend.LogDoNavegador).Count(l => l.EndsWith(" " + Site.Endereco + caminho))
        : 0;

    static async Task AguardarAsync(Func<bool> condicao)
    {
        for (var i = 0; !condicao(); i++)
        {
            Assert.True(i < 100, "tempo esgotado");
            await Task.Delay(100);
        }
    }
}
