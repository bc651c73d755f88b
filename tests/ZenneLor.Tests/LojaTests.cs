using System.Globalization;
using System.Net;
using Bunit;
using ZenneLor.Models;
using ZenneLor.Services;
using ZenneLor.Shared.Pages;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// Shop, inventory and battle pass jobs, through the library's pages against the backend stand-in.
// Orders stay unpaid: the stand-in never approves one.
public class LojaTests
{
    static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Signs in the seeded member "tw_veterana" (stubs/Supabase/seed.json: 170 watched hours, level 86, a Twitch
    /// login) through the Twitch sign-in, whose login is "tw_" + the code's first 8 letters.
    /// </summary>
    static async Task<AppDeTeste> AppDaVeteranaAsync()
    {
        var app = new AppDeTeste();
        Assert.Null(await app.Auth.SignInWithTwitchCodeAsync("veterana", "http://127.0.0.1/callback"));
        await app.Servico<PointsService>().InitializeAsync(app.Auth);
        return app;
    }

    // Job: /loja (PIX checkout): choosing a plan makes a pending order with a PIX code whose CRC checks
    // out; the order stays pending and the plan unpaid; cancel drops it.
    [Fact]
    public async Task Loja_PlanoGeraPixPendenteComCrcValidoECancela()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var subs = app.Servico<SubscriptionService>();
        var loja = app.Render<Loja>();

        loja.WaitForAssertion(() => Assert.NotNull(subs.Current));
        await loja.InvokeAsync(() => loja.FindAll(".plan-card").Single(c => c.QuerySelector(".plan-card__title")!.TextContent == "Prata")
            .QuerySelector("button.plan-card__button")!.Click());
        loja.WaitForAssertion(() => Assert.NotNull(loja.Find("code.pix-card__copy-value")));

        var pedido = subs.Order!;
        Assert.Equal(("prata", "pending"), (pedido.Plan, pedido.Status));
        Assert.Equal("R$ " + pedido.Amount.ToString("F2", PtBr), loja.Find(".pix-card__value").TextContent);
        var codigo = loja.Find("code.pix-card__copy-value").TextContent;
        Assert.StartsWith("000201", codigo);
        Assert.Contains("54" + pedido.Amount.ToString("F2", CultureInfo.InvariantCulture).Length.ToString("D2")
            + pedido.Amount.ToString("F2", CultureInfo.InvariantCulture), codigo);
        Assert.Equal("6304", codigo[^8..^4]);
        Assert.Equal(Crc16(codigo[..^4]).ToString("X4"), codigo[^4..]);

        await loja.InvokeAsync(() => subs.RefreshAsync(app.Auth));
        Assert.Equal(("ferro", "pending"), (subs.Current!.Plan, subs.Order!.Status));

        await loja.InvokeAsync(() => loja.Find("button.pix-card__cancel").Click());
        loja.WaitForAssertion(() => Assert.Empty(loja.FindAll(".pix-card, .pix-pill")));
        await loja.InvokeAsync(() => subs.RefreshAsync(app.Auth));
        Assert.Null(subs.Order);
    }

    /// <summary>CRC16-CCITT (polynomial 0x1021, start 0xFFFF), the checksum the PIX code ends with.</summary>
    static int Crc16(string texto)
    {
        var crc = 0xFFFF;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(texto))
        {
            crc ^= b << 8;
            for (var i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return crc;
    }

    // Job: /inventario: a boost item won on the battle pass shows, and using it turns it into a used one.
    [Fact]
    public async Task Inventario_MostraItemDoPasseEUsaImpulso()
    {
        using var app = await AppDaVeteranaAsync();
        Assert.Null(await app.Servico<BattlePassService>().ClaimAsync(app.Auth, 80)); // free tier 80: 1 h of boost
        var pagina = app.Render<Inventario>();

        var cartao = () => pagina.FindAll(".inv-card--boost_hours").Single();
        pagina.WaitForAssertion(() => Assert.Equal("1h de impulso grátis", cartao().QuerySelector(".inv-card__title")!.TextContent));
        Assert.Equal("Passe de Batalha", cartao().QuerySelector(".inv-card__meta")!.TextContent);
        await pagina.InvokeAsync(() => cartao().QuerySelector("button.inv-card__button")!.Click());

        pagina.WaitForAssertion(() => Assert.Empty(pagina.FindAll(".inv-card--boost_hours")));
        Assert.Empty(pagina.FindAll(".auth-form__error"));
        Assert.Contains(pagina.FindAll(".inv-past__row"), l => l.TextContent.Contains("1h de impulso grátis") && l.TextContent.Contains("usado"));
        // With no live channel the hour waits as saved boost time.
        Assert.Equal(60, (await app.Servico<PointsService>().MeuImpulsoAsync(app.Auth))!.GuardadoMinutos);
    }

    // Job: /inventario: using a free-task item completes the best-paid task open to the member, pays its
    // reward and spends one of the item's tasks.
    [Fact]
    public async Task Inventario_TarefaGratisConcluiUmaTarefaEPaga()
    {
        using var criador = new AppDeTeste();
        await criador.NovaContaAsync();
        await NoShell.RpcAsync(criador, "twitch_oauth_exchange", new { code = Guid.NewGuid().ToString("N")[..8] });
        Assert.Null(await criador.Servico<TasksService>().CreateAsync(criador.Auth, 480, 1, 1, TaskRequirement.Follow));
        using var app = await AppDaVeteranaAsync();
        Assert.Null(await app.Servico<BattlePassService>().ClaimAsync(app.Auth, 45)); // free tier 45: 2 free tasks
        var antes = app.Servico<PointsService>().Points;
        var pagina = app.Render<Inventario>();

        var titulo = () => pagina.Find(".inv-card--free_task .inv-card__title").TextContent;
        pagina.WaitForAssertion(() => Assert.Equal("2 tarefas grátis", titulo()));
        await pagina.InvokeAsync(() => pagina.Find(".inv-card--free_task button.inv-card__button").Click());

        pagina.WaitForAssertion(() => Assert.Equal("1 tarefa grátis", titulo()));
        Assert.Empty(pagina.FindAll(".auth-form__error"));
        Assert.Equal(antes + 480, app.Servico<PointsService>().Points);
    }

    // Job: /passe-de-batalha: the level comes from the watched hours; claiming a free tier raises the
    // balance; the premium track stays locked while the premium order is unpaid.
    [Fact]
    public async Task Passe_NivelDasHorasResgateGratisEPremiumTrancado()
    {
        using var app = await AppDaVeteranaAsync();
        await app.Servico<AccountService>().InitializeAsync(app.Auth);
        var pontos = app.Servico<PointsService>();
        var passe = app.Servico<BattlePassService>();
        var pagina = app.Render<PasseDeBatalha>();
        pagina.WaitForAssertion(() => Assert.True(passe.HasLoaded));

        var valores = pagina.FindAll(".credits-stat__value").Select(v => v.TextContent).ToList();
        Assert.Equal("86/100", valores[0]); // 170 h / 2 h per level + 1
        Assert.Equal("2h", valores[1]);     // level 87 at 172 h

        var antes = pontos.Points;
        await pagina.InvokeAsync(() => pagina.FindAll(".passe-tier").Single(t => t.QuerySelector(".passe-tier__node")!.TextContent == "85")
            .QuerySelector("button.passe-tier__claim-btn")!.Click());
        pagina.WaitForAssertion(() => Assert.Equal("Resgatado! Nível 85 agora é seu.", pagina.Find(".loja-toast").TextContent));
        Assert.Equal(antes + 95, pontos.Points); // 10 + 85 credits (and a coupon)

        // Buying premium only opens a PIX order; closing it leaves the premium track locked.
        await pagina.InvokeAsync(() => pagina.Find("button.passe-hero__button").Click());
        pagina.WaitForAssertion(() => Assert.Equal("Passe de Batalha Premium", pagina.Find(".pix-card__eyebrow").TextContent));
        Assert.Equal("pending", app.Servico<SubscriptionService>().Order!.Status);
        await pagina.InvokeAsync(() => pagina.Find("button.pix-card__later").Click());
        pagina.WaitForAssertion(() => Assert.NotNull(pagina.Find(".pix-pill")));
        Assert.False(passe.HasPremium);
        Assert.Equal("✦ Premium", pagina.Find(".passe-track-header__pill--premium").TextContent);
        Assert.Empty(pagina.FindAll("button.passe-tier__claim-btn--premium"));
        Assert.NotNull(await pagina.InvokeAsync(() => passe.ClaimPremiumAsync(app.Auth, 85)));
    }

    // Rules: SubscriptionService maps the server's codes to messages (checked against the stand-in where it
    // gives them), a 404 means the subscriptions SQL is not installed, and unknown codes get the generic text.
    [Fact]
    public async Task Assinatura_CodigosViramMensagense404PedeInstalar()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var subs = app.Servico<SubscriptionService>();
        Assert.Equal("Esse plano não existe mais.", await subs.CreateOrderAsync(app.Auth, "bronze"));
        Assert.Equal("Esse cupom não vale mais (já foi usado ou venceu).", await subs.CreateOrderAsync(app.Auth, "prata", 999_999));

        Task<string?> Com(HttpStatusCode status, string corpo) =>
            new SubscriptionService(new HttpClient(new Fixo(status, corpo)) { BaseAddress = new Uri(Backend.Url) })
                .CreateOrderAsync(app.Auth, "prata");
        Assert.Equal("Você já tem uma assinatura ativa.", await Com(HttpStatusCode.BadRequest, """{"code":"P0001","message":"ja_assina"}"""));
        Assert.Equal("Você já tem o Passe de Batalha Premium.", await Com(HttpStatusCode.BadRequest, """{"code":"P0001","message":"ja_tem_passe"}"""));
        Assert.Equal("Não deu pra concluir agora. Tenta de novo em instantes.", await Com(HttpStatusCode.BadRequest, """{"code":"P0001","message":"codigo_novo"}"""));
        Assert.Equal("O banco ainda não tem as assinaturas. Rode docs/assinatura-pix-manual.sql no Supabase.",
            await Com(HttpStatusCode.NotFound, """{"code":"PGRST202","message":"Could not find the function"}"""));
    }

    // Rules: an inventory item is expired from the exact expiry instant, available only unused and unexpired,
    // and an unknown kind is titled by its raw kind.
    [Fact]
    public void ItemDoInventario_VencimentoDisponivelETitulo()
    {
        var agora = DateTimeOffset.UtcNow;
        InventoryItem Item(string kind = "boost_hours", DateTimeOffset? vence = null, DateTimeOffset? usado = null) =>
            new(1, kind, 2, "wheel", agora, vence, usado);

        Assert.True(Item(vence: agora).Vencido);
        Assert.False(Item(vence: agora).Disponivel);
        Assert.False(Item(vence: agora.AddMinutes(1)).Vencido);
        Assert.True(Item(vence: agora.AddMinutes(1)).Disponivel);
        Assert.True(Item().Disponivel);
        Assert.False(Item(usado: agora).Disponivel);
        Assert.Equal("caixa_misteriosa", Item("caixa_misteriosa").Titulo);
        Assert.Equal("2 tarefas grátis", Item("free_task").Titulo);
    }

    sealed class Fixo(HttpStatusCode status, string corpo) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(corpo) });
    }
}
