using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using ZenneLor.Layout;
using ZenneLor.Pages;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// Shell jobs (MainLayout, Sidebar, Header, periodic refresh, presence, hourly credits) and the
// shell's own pages /ajuda-no-chat and /eventos.
public class ShellTests
{
    // Job: Shell (Sidebar): MainLayout renders the sidebar with a link to each route and the live count.
    [Fact]
    public async Task Sidebar_LinksDasRotasEContagemAoVivo()
    {
        using var app = await NoShell.NovoMembroAsync();
        var shell = NoShell.Abrir<Home>(app);
        var store = app.Servico<ChannelStore>();

        shell.WaitForAssertion(() => Assert.NotEqual("•", shell.Find(".sidebar__num").TextContent.Trim()), NoShell.Espera);
        Assert.True(store.LiveCount > 0);
        Assert.Equal(store.LiveCount.ToString(), shell.Find(".sidebar__num").TextContent.Trim());
        var rotas = shell.FindAll("nav.sidebar a").Select(a => a.GetAttribute("href")).ToList();
        Assert.Equal(["/", "/ajuda-no-chat", "/eventos", "/painel", "/tarefas", "/ranking", "/cassino", "/cassino/slots",
            "/cassino/crash", "/cassino/mines", "/cassino/roleta", "/loja", "/inventario", "/creditos", "/passe-de-batalha",
            "/indicacao", "/minha-conta", "/como-funciona", "/regras", "/configuracoes"], rotas);
        // The seeded chat event is running, so Eventos carries the live marker.
        shell.WaitForElement(".sidebar__ponto", NoShell.Espera);
    }

    // Job: Shell (Header): the online count shows only from 5 people, credits in pt-BR, the equipped
    // frame around the avatar, and the connect button raises OnConectar.
    [Fact]
    public void Header_OnlineSoAPartirDe5_CreditosMolduraEConectar()
    {
        using var app = new AppDeTeste();
        var conectar = 0;
        IRenderedComponent<Header> Cabecalho(int online, string? canal) => app.Render<Header>(p => p
            .Add(h => h.OnConectar, () => conectar++)
            .Add(h => h.OnlineCount, online).Add(h => h.OnlineCountLoaded, true)
            .Add(h => h.Points, 12345).Add(h => h.PointsLoaded, true)
            .Add(h => h.LinkedSlug, canal).Add(h => h.LinkedAvatarUrl, "https://static.example/a.png")
            .Add(h => h.EquippedFrame, "passe"));

        Assert.Empty(Cabecalho(4, "canal").FindAll(".header__online"));
        var cabecalho = Cabecalho(5, "canal");
        Assert.Equal("5", cabecalho.Find(".header__online-value").TextContent);
        Assert.Equal("12.345", cabecalho.Find(".header__points-value").TextContent);
        Assert.Equal("Campeão do Passe", cabecalho.Find(".profile-frame").GetAttribute("title"));
        Assert.Equal(FramesService.RingStyle("passe"), cabecalho.Find(".profile-frame").GetAttribute("style"));
        Cabecalho(5, null).Find("button.twitch-button").Click();
        Assert.Equal(1, conectar);
    }

    // Job: Shell (periodic refresh): pass 5, 10, ... reads the account group (check-in among it), and
    // only pass 30 also reads frames and cosmetics. The loop waits a minute between passes, so the
    // passes are run directly through MainLayout's own AtualizarAsync. A read that gets no answer
    // while loading (the balance here) does not stop the rest of the load.
    [Fact]
    public async Task AtualizacaoPeriodica_ContaACada5VoltasMoldurasACada30()
    {
        var rede = new RedeObservada();
        using var app = await NoShell.NovoMembroAsync(rede: rede);
        rede.SemResposta.Add("/rest/v1/user_points");
        var shell = app.Render<MainLayout>();
        shell.WaitForElement("nav.sidebar", NoShell.Espera);
        shell.WaitForAssertion(() => Assert.NotNull(app.Servico<TierService>().Impulso), NoShell.Espera);
        // Loading (once, even when the stored session is restored) has read everything.
        Assert.Single(rede.Tirar(), "/rest/v1/rpc/get_meus_cosmeticos");
        var atualizar = typeof(MainLayout).GetMethod("AtualizarAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

        var conta = new List<int>();
        var molduras = new List<int>();
        for (var volta = 1; volta <= 30; volta++)
        {
            await shell.InvokeAsync(() => (Task)atualizar.Invoke(shell.Instance, [false])!);
            var chamadas = rede.Tirar();
            if (chamadas.Contains("/rest/v1/rpc/get_checkin_status")) conta.Add(volta);
            if (chamadas.Contains("/rest/v1/rpc/get_my_frames") && chamadas.Contains("/rest/v1/rpc/get_meus_cosmeticos"))
                molduras.Add(volta);
        }
        Assert.Equal([5, 10, 15, 20, 25, 30], conta);
        Assert.Equal([30], molduras);
    }

    // Job: Shell (presence): the heartbeat marks this member online, and the count read back includes them.
    [Fact]
    public async Task Presenca_HeartbeatContaOMembroComoOnline()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var antes = (await NoShell.RpcAsync(app, "get_online_count", new { })).GetInt32();
        var presenca = app.Servico<PresenceService>();

        await presenca.InitializeAsync(app.Auth);

        Assert.True(presenca.HasLoaded);
        Assert.Equal(antes + 1, presenca.OnlineCount);
    }

    // Job: Shell (hourly credits): the Sidebar shows the minutes of the current hour from PointsService
    // and what the full hour pays: the plan's credits (ferro 10) plus the tier bonus (tier 2: +5).
    [Fact]
    public async Task CreditosPorHora_SidebarMostraMinutosEPlanoMaisBonusDoTier()
    {
        using var app = await NoShell.NovoMembroAsync();
        // Ten support accounts that follow the channel through a task make it tier 2.
        await NoShell.RpcAsync(app, "create_task", new { p_reward = 1, p_max_slots = 10, p_duration_hours = 1, p_task_type = "follow" });
        var tarefa = (await NoShell.RpcAsync(app, "get_tasks_dashboard", new { })).GetProperty("mine")[0].GetProperty("id").GetInt64();
        var codigo = (await NoShell.RpcAsync(app, "get_referral_dashboard", new { })).GetProperty("my_code").GetString();
        for (var i = 0; i < 10; i++)
        {
            using var seguidor = await NoShell.NovoMembroAsync(convite: codigo);
            await NoShell.RpcAsync(seguidor, "accept_task", new { p_task_id = tarefa });
        }

        var shell = NoShell.Abrir<Eventos>(app);

        shell.WaitForAssertion(() => Assert.Contains("+15 créditos", shell.Find(".sidebar__hora-dica").TextContent), NoShell.Espera);
        var minutos = (int)(app.Servico<PointsService>().WatchedSeconds % 3600 / 60);
        Assert.Equal($"{minutos}/60 min", shell.Find(".sidebar__hora-valor").TextContent);
    }

    // Job: /ajuda-no-chat (chat help): a message to the live on stage is sent (twitch_send_chat) and
    // then paid (claim_chat_help_twitch): double on the first help in a channel.
    [Fact]
    public async Task AjudaNoChat_MensagemEnviadaEPaga()
    {
        using var app = await NoShell.NovoMembroAsync();
        var pontos = app.Servico<PointsService>();
        var shell = NoShell.Abrir<AjudaNoChat>(app);
        shell.WaitForElement("form.estacao__forma", NoShell.Espera);
        shell.WaitForAssertion(() => Assert.True(pontos.HasLoaded), NoShell.Espera);
        var antes = pontos.Points;
        var canal = shell.Find(".estacao__nome-live").TextContent;

        shell.Find("input.estacao__campo").Input("Boa live, salve!");
        await shell.Find("form.estacao__forma").SubmitAsync();

        shell.WaitForAssertion(() => Assert.Equal($"Estreia no {canal}. +30 créditos, o dobro.",
            shell.Find(".estacao__aviso").TextContent), NoShell.Espera);
        Assert.Equal(antes + 30, pontos.Points);
    }

    // Chat help rules (ChatHelpService): send errors are found by substring in the table's order,
    // claim errors are prefixed "sent, but no credit", and a 404 on the claim means the backend
    // does not have chat help installed.
    [Fact]
    public async Task AjudaNoChat_ErrosDoServidorViramMensagens()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var ajuda = app.Servico<ChatHelpService>();
        var pontos = app.Servico<PointsService>();
        async Task<string?> Erro(ChatHelpService servico, string canal) => (await servico.HelpAsync(app.Auth, pontos, canal, "Boa live!")).Error;

        Assert.Equal("A sua conta de apoio perdeu a autorização. Conecte de novo em Configurações.", await Erro(ajuda, "canal_aurora"));
        await NoShell.RpcAsync(app, "twitch_apoio_exchange", new { code = Guid.NewGuid().ToString("N")[..8] });
        Assert.Equal("Esse canal não é parceiro do app.", await Erro(ajuda, "canal_inexistente"));
        // canal_cometa is live without a boost: the message goes out, the credit does not.
        Assert.Equal("Mensagem enviada, mas sem crédito: Esse canal não está ao vivo com impulso agora. A ajuda só vale em live impulsionada.",
            await Erro(ajuda, "canal_cometa"));

        var falso = new RespostaFixa(p => p.RequestUri!.AbsolutePath.EndsWith("twitch_send_chat")
            ? (HttpStatusCode.BadRequest, """{"message":"rate_limited","hint":"channel_not_found"}""")
            : (HttpStatusCode.NotFound, ""));
        Assert.Equal("Calma: são no máximo 6 mensagens por minuto. Espere um pouco.", await Erro(Servico(falso), "canal_aurora"));
        falso = new RespostaFixa(p => p.RequestUri!.AbsolutePath.EndsWith("twitch_send_chat") ? (HttpStatusCode.OK, "true") : (HttpStatusCode.NotFound, ""));
        Assert.Equal("Mensagem enviada, mas o banco ainda não paga por ajuda no chat. Rode docs/ajuda-no-chat.sql no Supabase.",
            await Erro(Servico(falso), "canal_aurora"));

        ChatHelpService Servico(HttpMessageHandler rede) =>
            new(new HttpClient(rede) { BaseAddress = new Uri(Backend.Url) }, app.Servico<KickChatService>());
    }

    // Job: /eventos: the running chat event shows with its word and the channel's chat; once the
    // member has taken part (word sent, then claimed), the page shows it confirmed.
    [Fact]
    public async Task Eventos_MostraOEventoEmAndamentoEAParticipacao()
    {
        using var app = await NoShell.NovoMembroAsync();
        var eventos = app.Servico<ChatEventService>();
        var shell = NoShell.Abrir<Eventos>(app);
        shell.WaitForElement(".invasion", NoShell.Espera);
        var evento = eventos.Running.Single();
        Assert.Equal(evento.Word, shell.Find(".invasion__word").TextContent);
        Assert.Contains($"/embed/{evento.KickSlug}/chat", shell.Find(".invasion__chat iframe").GetAttribute("src"));

        await shell.InvokeAsync(async () =>
        {
            Assert.Null(await app.Servico<ChatHelpService>().EnviarTwitchAsync(app.Auth, evento.KickSlug, evento.Word));
            Assert.Null(await eventos.ClaimAsync(app.Auth, evento, app.Servico<PointsService>()));
        });

        shell.WaitForAssertion(() => Assert.Contains("Participação confirmada", shell.Find(".invasion__done").TextContent), NoShell.Espera);
    }
}

/// <summary>
/// A signed-in member with both Twitch accounts (main and support) connected through the backend's
/// exchange RPCs, as the OAuth callback does, and the shell (MainLayout) open on a page.
/// </summary>
static class NoShell
{
    public static readonly TimeSpan Espera = TimeSpan.FromSeconds(15);

    /// <param name="rede">Handler put under the program's HttpClient (to watch the calls).</param>
    /// <param name="convite">Invite code to sign up with instead of the seeded one.</param>
    public static async Task<AppDeTeste> NovoMembroAsync(Dictionary<string, string?>? armazem = null, DelegatingHandler? rede = null, string? convite = null)
    {
        var app = new AppDeTeste(armazem);
        if (rede is not null)
        {
            rede.InnerHandler = new HttpClientHandler();
            app.Services.AddSingleton(new HttpClient(rede)
            {
                BaseAddress = new Uri(SupabaseConfig.Url),
                DefaultRequestHeaders = { { "apikey", SupabaseConfig.PublishableKey }, { "Authorization", "Bearer " + SupabaseConfig.PublishableKey } },
            });
        }
        if (convite is null) await app.NovaContaAsync();
        else Assert.Null(await app.Auth.SignUpAsync($"membro{Guid.NewGuid():N}@zennelor.test", "senha-forte-1", convite, null));
        await RpcAsync(app, "twitch_oauth_exchange", new { code = Guid.NewGuid().ToString("N")[..8] });
        await RpcAsync(app, "twitch_apoio_exchange", new { code = Guid.NewGuid().ToString("N")[..8] });
        return app;
    }

    public static IRenderedComponent<MainLayout> Abrir<TPagina>(AppDeTeste app) where TPagina : IComponent
    {
        var shell = app.Render<MainLayout>(p => p.Add<TPagina>(l => l.Body));
        shell.WaitForElement("nav.sidebar", Espera);
        return shell;
    }

    /// <summary>Calls an RPC with the member's token; fails the test on an error status.</summary>
    public static async Task<JsonElement> RpcAsync(AppDeTeste app, string nome, object corpo)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/" + nome) { Content = JsonContent.Create(corpo) };
        pedido.Headers.Authorization = new("Bearer", app.Auth.AccessToken);
        using var resposta = await app.Servico<HttpClient>().SendAsync(pedido);
        var texto = await resposta.Content.ReadAsStringAsync();
        Assert.True(resposta.IsSuccessStatusCode, nome + ": " + texto);
        return JsonDocument.Parse(texto).RootElement.Clone();
    }
}

/// <summary>
/// Passes requests on to the backend and keeps the paths called; the paths in Respostas it answers
/// itself (for what the stand-in cannot give).
/// </summary>
sealed class RedeObservada : DelegatingHandler
{
    readonly List<string> _chamadas = [];
    public Dictionary<string, string> Respostas { get; } = [];
    /// <summary>Paths whose requests get no answer, as with the network down.</summary>
    public HashSet<string> SemResposta { get; } = [];

    /// <summary>The paths called since the last call, in order.</summary>
    public List<string> Tirar()
    {
        lock (_chamadas) { var lista = _chamadas.ToList(); _chamadas.Clear(); return lista; }
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken cancelar)
    {
        var caminho = pedido.RequestUri!.AbsolutePath;
        lock (_chamadas) _chamadas.Add(caminho);
        if (SemResposta.Contains(caminho)) return Task.FromException<HttpResponseMessage>(new HttpRequestException("sem rede"));
        return Respostas.TryGetValue(caminho, out var corpo)
            ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") })
            : base.SendAsync(pedido, cancelar);
    }
}

/// <summary>Answers every request itself, for backend answers the stand-in does not give.</summary>
sealed class RespostaFixa(Func<HttpRequestMessage, (HttpStatusCode Status, string Corpo)> resposta) : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken cancelar)
    {
        var (status, corpo) = resposta(pedido);
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(corpo) });
    }
}
