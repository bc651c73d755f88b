using System.Net;
using System.Text;
using AngleSharp.Dom;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// Sign-in jobs, through AuthScreen and SupabaseAuthService against the backend stand-in.
public class EntrarTests
{
    static readonly TimeSpan Navegador = TimeSpan.FromSeconds(15);

    internal static IElement Botao<T>(IRenderedComponent<T> tela, string texto) where T : Microsoft.AspNetCore.Components.IComponent =>
        tela.FindAll("button").First(b => b.TextContent.Contains(texto));

    // Sign-up (invite): the form creates the account with the invite code and signs it in.
    [Fact]
    public async Task CriarConta_PeloFormulario_EntraComConvite()
    {
        using var app = new AppDeTeste();
        var tela = app.Render<AuthScreen>();
        tela.FindAll("button.auth-tab")[1].Click();
        tela.Find("input[type=email]").Input($"novo{Guid.NewGuid():N}@zennelor.test");
        tela.Find("input[type=password]").Input("senha-forte-1");
        tela.Find("input.auth-form__input:not([type=email]):not([type=password])").Input(Seed.Convite);
        await tela.Find("form").SubmitAsync();
        tela.WaitForAssertion(() => Assert.True(app.Auth.IsAuthenticated));
        await app.Auth.CheckInviteStatusAsync();
        Assert.True(app.Auth.HasRedeemedInvite);
    }

    // Job: e-mail sign-in ("Entrar" tab); a wrong password shows the server's "msg".
    [Fact]
    public async Task Entrar_PeloFormulario_ComEmailESenha()
    {
        string email;
        using (var antes = new AppDeTeste())
        {
            email = await antes.NovaContaAsync();
            await antes.Auth.SignOutAsync();
        }
        using var app = new AppDeTeste();
        var tela = app.Render<AuthScreen>();
        tela.Find("input[type=email]").Input(email);
        tela.Find("input[type=password]").Input("senha-errada");
        await tela.Find("form").SubmitAsync();
        tela.WaitForAssertion(() => Assert.Equal("Invalid login credentials", tela.Find("p.auth-form__error").TextContent));
        tela.Find("input[type=password]").Input("senha-forte-1");
        await tela.Find("form").SubmitAsync();
        tela.WaitForAssertion(() => Assert.True(app.Auth.IsAuthenticated));
        Assert.Equal(email, app.Auth.CurrentUser!.Email);
    }

    // With the server unreachable, signing in shows "Sem conexão" and the form can be sent again.
    [Fact]
    public async Task Entrar_SemConexao_MostraMensagem()
    {
        using var app = new AppDeTeste();
        app.Services.AddSingleton(Backend.SemRede());
        var tela = app.Render<AuthScreen>();
        tela.Find("input[type=email]").Input("alguem@zennelor.test");
        tela.Find("input[type=password]").Input("senha-forte-1");
        await tela.Find("form").SubmitAsync();
        tela.WaitForAssertion(() => Assert.Equal("Sem conexão. Tente de novo.", tela.Find("p.auth-form__error").TextContent));
        Assert.False(tela.Find("button[type=submit]").HasAttribute("disabled"));
    }

    // Job: sign-up with a member's referral code (referredByCode): the member's dashboard lists the new account.
    [Fact]
    public async Task CriarConta_ComCodigoDeMembro_RegistraIndicacao()
    {
        using var membro = new AppDeTeste();
        await membro.NovaContaAsync();
        var painel = membro.Servico<ReferralService>();
        await painel.InitializeAsync(membro.Auth);

        using var novo = new AppDeTeste();
        await novo.NovaContaAsync(indicadoPor: painel.MyCode);

        await painel.InitializeAsync(membro.Auth);
        Assert.Single(painel.Referred);
        var doNovo = novo.Servico<ReferralService>();
        await doNovo.InitializeAsync(novo.Auth);
        Assert.Equal(painel.MyCode, doNovo.EnteredCode);
    }

    // Job: password reset: "Esqueceu a senha?" opens its own form with the e-mail typed, which sends the link.
    [Fact]
    public async Task EsqueceuASenha_EnviaLink()
    {
        using var app = new AppDeTeste();
        var tela = app.Render<AuthScreen>();
        tela.Find("input[type=email]").Input("alguem@zennelor.test");
        Botao(tela, "Esqueceu a senha?").Click();
        Assert.Equal("alguem@zennelor.test", tela.Find("input[type=email]").GetAttribute("value"));
        await tela.Find("form").SubmitAsync();
        tela.WaitForAssertion(() => Assert.Contains("Link enviado!", tela.Find("p.auth-form__success").TextContent));
    }

    // Job: "Entrar com a Twitch": browser stand-in -> loopback 8571 -> twitch-entrar; signed in, channel connected.
    [Fact]
    public void EntrarComATwitch_PeloNavegador()
    {
        using var app = new AppDeTeste();
        var twitch = app.Servico<ITwitchConta>();
        var tela = app.Render<AuthScreen>();
        Botao(tela, "Entrar com a Twitch").Click();
        tela.WaitForAssertion(() => Assert.True(twitch.IsConnected && !twitch.Busy), Navegador);
        Assert.Null(twitch.LoginError);
        Assert.True(app.Auth.IsAuthenticated);
        Assert.StartsWith("tw_", twitch.Login);
    }

    // Job: Kick sign-in: IKickEntrar (DesktopKickEntrar) -> browser stand-in -> kick-entrar.
    [Fact]
    public void EntrarPelaKick_PeloNavegador()
    {
        using var app = new AppDeTeste();
        var kick = app.Servico<IKickOAuthEstado>();
        var tela = app.Render<AuthScreen>();
        Botao(tela, "Entre pela Kick uma última vez").Click();
        tela.WaitForAssertion(() => Assert.True(kick.Status?.Connected == true && !kick.Busy), Navegador);
        Assert.Null(app.Servico<IKickEntrar>().LoginError);
        Assert.True(app.Auth.IsAuthenticated);
    }

    // Job: Google sign-in: IGoogleLogin (GoogleAuthService) -> backend /auth/v1/authorize -> pkce grant.
    [Fact]
    public void EntrarComOGoogle_PeloNavegador()
    {
        using var app = new AppDeTeste();
        var tela = app.Render<AuthScreen>();
        Botao(tela, "Entrar com o Google").Click();
        tela.WaitForAssertion(() => Assert.True(app.Auth.IsAuthenticated), Navegador);
        Assert.Null(app.Servico<IGoogleLogin>().LoginError);
        Assert.EndsWith("@google.invalid", app.Auth.CurrentUser!.Email);
    }

    // Job: tutorial: the button calls ITutorial (DesktopTutorial -> Site.Abrir), which opens the browser.
    [Fact]
    public void Tutorial_AbreNoNavegador()
    {
        var url = Site.Endereco + "/tutorial";
        int Vezes() => File.Exists(Backend.LogDoNavegador) ? File.ReadLines(Backend.LogDoNavegador).Count(l => l.EndsWith(" " + url)) : 0;
        using var app = new AppDeTeste();
        var tela = app.Render<AuthScreen>();
        var antes = Vezes();
        Botao(tela, "Ver o tutorial").Click();
        for (var i = 0; i < 150 && Vezes() == antes; i++) Thread.Sleep(100);
        Assert.Equal(antes + 1, Vezes());
    }

    // SupabaseAuthService error text: "msg" (above, from the stand-in), then "error_description",
    // "message" (a null "msg" is skipped), else the status; "Email not confirmed" is translated.
    [Theory]
    [InlineData(400, """{"error_description":"Conta bloqueada"}""", "Conta bloqueada")]
    [InlineData(422, """{"msg":null,"message":"Limite"}""", "Limite")]
    [InlineData(502, "<html>gateway</html>", "Erro (502).")]
    [InlineData(400, """{"msg":"Email not confirmed"}""", "Você ainda não confirmou seu email.")]
    public async Task Entrar_ErroDoServidor_ViraTexto(int status, string corpo, string esperado)
    {
        var auth = new SupabaseAuthService(new Servidor((_, _) => Servidor.Resposta(status, corpo)).Cliente(), new JsDoApp());
        Assert.StartsWith(esperado, await auth.SignInAsync("alguem@zennelor.test", "senha-forte-1"));
    }

    // An unknown invite code is refused before sign-up: no account is made with that e-mail.
    [Fact]
    public async Task CriarConta_ConviteInvalido_RecusadoAntesDoCadastro()
    {
        using var app = new AppDeTeste();
        var email = $"novo{Guid.NewGuid():N}@zennelor.test";
        Assert.Equal("Código de indicação inválido. Confira com quem te indicou.",
            await app.Auth.SignUpAsync(email, "senha-forte-1", "NAOEXISTE", null));
        Assert.False(app.Auth.IsAuthenticated);
        Assert.Null(await app.Auth.SignUpAsync(email, "senha-forte-1", Seed.Convite, null));
    }

    // SignInWithTwitchCodeAsync: 404 = function not deployed; 409 split by conta_de_apoio; other failures refused.
    [Theory]
    [InlineData(404, "", "O login com a Twitch ainda não foi ativado no servidor.")]
    [InlineData(409, """{"error":"conta_de_apoio"}""", "Esta conta da Twitch é uma conta de apoio. Para entrar, use a sua conta principal da Twitch.")]
    [InlineData(409, """{"error":"outro_cadastro"}""", "Esta conta da Twitch está em conflito com outro cadastro. Fale com o suporte do ZenneLor.")]
    [InlineData(400, """{"error":"missing_code"}""", "A Twitch recusou o login. Tente de novo.")]
    public async Task EntrarComCodigoDaTwitch_RespostasDoServidor(int status, string corpo, string esperado)
    {
        var auth = new SupabaseAuthService(new Servidor((_, _) => Servidor.Resposta(status, corpo)).Cliente(), new JsDoApp());
        Assert.Equal(esperado, await auth.SignInWithTwitchCodeAsync("codigo", "http://localhost:8571/callback"));
        Assert.False(auth.IsAuthenticated);
    }

    // TwitchOAuthService errors from the Twitch functions: TwitchErros codes mapped, an unknown code
    // shown as sent, 404 = not installed, no client id = no_app_credentials.
    [Theory]
    [InlineData("cid", 400, """{"message":"twitch_rejected"}""", "A Twitch recusou a autorização. Tenta de novo.")]
    [InlineData("cid", 400, """{"message":"twitch_em_outra_conta"}""", "twitch_em_outra_conta")]
    [InlineData("cid", 404, "", "O servidor ainda não tem a Twitch. Rode docs/twitch-base.sql no Supabase.")]
    [InlineData("cid", 500, "falhou", "Não deu pra concluir agora. Tenta de novo em instantes.")]
    [InlineData("", 200, "{}", "O app da Twitch ainda não foi cadastrado no servidor.")]
    public async Task ConectarTwitch_ErrosDoServidor(string clientId, int status, string corpo, string esperado)
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var twitch = new TwitchOAuthService(new Servidor((caminho, _) =>
            caminho.EndsWith("/twitch_client_id") ? Servidor.Resposta(200, $"\"{clientId}\"")
            : caminho.EndsWith("/twitch_oauth_exchange") ? Servidor.Resposta(status, corpo) : null).Cliente());
        Assert.Equal(esperado, await twitch.ConnectAsync(app.Auth));
        Assert.False(twitch.IsConnected);
    }

    /// <summary>
    /// The stand-in behind a handler that answers the requests the test picks (by path and body)
    /// and passes the rest on; it notes every request as "path status body".
    /// </summary>
    internal sealed class Servidor(Func<string, string, HttpResponseMessage?>? responder = null) : DelegatingHandler(new HttpClientHandler())
    {
        private readonly List<string> _vistos = [];
        public List<string> Vistos { get { lock (_vistos) return [.. _vistos]; } }

        public HttpClient Cliente() => new(this)
        {
            BaseAddress = new Uri(Backend.Url),
            DefaultRequestHeaders = { { "apikey", SupabaseConfig.PublishableKey } },
        };

        public static HttpResponseMessage Resposta(int status, string corpo) =>
            new((HttpStatusCode)status) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken cancelar)
        {
            var caminho = pedido.RequestUri!.AbsolutePath;
            var corpo = pedido.Content is null ? "" : await pedido.Content.ReadAsStringAsync(cancelar);
            var resposta = responder?.Invoke(caminho, corpo) ?? await base.SendAsync(pedido, cancelar);
            lock (_vistos) _vistos.Add($"{caminho} {(int)resposta.StatusCode} {corpo}");
            return resposta;
        }
    }
}
