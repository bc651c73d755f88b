/*
 * Signs in with Google through the auth server using PKCE and a local loopback callback.
 * AbrirLogin fires the attempt without awaiting it. EntrarAsync clears LoginError, raises
 * OnChange, and afterwards stores the result of TentarAsync, where null means success. TentarAsync
 * opens a local listener, opens the browser at the authorize URL, and waits up to five minutes for
 * the callback code. It then exchanges the code and verifier for tokens and hands them to
 * SupabaseAuthService. Failures come back as user-facing messages instead of exceptions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ZenneLor.Services;

/// <summary>Login OAuth Google pra app desktop — fluxo PKCE com callback em loopback HTTP +
/// Supabase, provider=google.</summary>
[SupportedOSPlatform("windows")]
public class GoogleAuthService : IGoogleLogin
{
    public string? LoginError { get; private set; }

    public event Action? OnChange;

    /// <summary>
    /// If another program holds this port, Start fails and the user gets a message instead.
    /// </summary>
    private const int CallbackPort = 8571; // porta própria, sem colisão com o Kick OAuth
    private const string CallbackPath = "/google";
    private static string RedirectUri => $"http://localhost:{CallbackPort}{CallbackPath}";

    private readonly HttpClient _http;

    public GoogleAuthService(HttpClient http) => _http = http;

    public void AbrirLogin(SupabaseAuthService auth) => _ = EntrarAsync(auth);

    private async Task EntrarAsync(SupabaseAuthService auth)
    {
        LoginError = null;
        OnChange?.Invoke();
        try { LoginError = await TentarAsync(auth); }
        catch (Exception) { LoginError = "Não deu pra entrar com o Google. Tente de novo."; }
        OnChange?.Invoke();
    }

    private async Task<string?> TentarAsync(SupabaseAuthService auth)
    {
        // The verifier never leaves the app until the code exchange. Only its SHA-256, in
        // base64url, goes into the authorize URL, so the code cannot be exchanged without the
        // verifier.
        var verificador = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verificador)));
        var listener = new HttpListener();
        try
        {
            listener.Prefixes.Add($"http://localhost:{CallbackPort}/");
            try { listener.Start(); }
            catch (HttpListenerException)
            {
                return $"Não consegui abrir a porta {CallbackPort} nesta máquina. Feche outras tentativas de login e tente de novo.";
            }

            // Estado aleatório no path do callback: só a volta deste login é aceita.
            var estado = Base64Url(RandomNumberGenerator.GetBytes(32));
            // Listening begins before the browser opens, so a fast callback is not missed.
            var espera = AguardarCodigoAsync(listener, estado);

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                $"{SupabaseConfig.Url}/auth/v1/authorize?provider=google" +
                $"&redirect_to={Uri.EscapeDataString(RedirectUri + "/" + estado)}" +
                $"&code_challenge={challenge}&code_challenge_method=s256")
            { UseShellExecute = true });

            // On timeout the pending wait is abandoned, and disposing the listener in finally
            // stops it.
            if (await Task.WhenAny(espera, Task.Delay(TimeSpan.FromMinutes(5))) != espera)
                return "Login cancelado (tempo esgotado).";

            var (code, erro) = await espera;
            if (erro != null) return erro;
            try
            {
                // The relative path needs the injected HttpClient to have the auth server as its
                // base address.
                using var res = await _http.PostAsJsonAsync(
                    "/auth/v1/token?grant_type=pkce",
                    new { auth_code = code, code_verifier = verificador });
                var sessao = res.IsSuccessStatusCode
                    ? await res.Content.ReadFromJsonAsync<Sessao>()
                    : null;
                if (sessao?.AccessToken == null) return "Não deu pra entrar com o Google. Tente de novo.";

                // The session service's reply becomes LoginError unchanged.
                return await auth.ApplyExternalTokensAsync(sessao.AccessToken, sessao.RefreshToken);
            }
            catch (HttpRequestException)
            {
                return "Sem conexão. Tente de novo.";
            }
        }
        finally
        {
            listener?.Close();
        }
    }

    private static async Task<(string? Code, string? Erro)> AguardarCodigoAsync(HttpListener listener, string estado)
    {
        // O listener atende qualquer path: ignora o que não for o callback com o estado certo.
        HttpListenerContext ctx;
        // Requests to other paths get a short page, and the loop keeps waiting for the right one.
        while (true)
        {
            ctx = await listener.GetContextAsync();
            // Compares in constant time against /google/ followed by the state, after trimming a
            // trailing slash. For example, /google/abc/ becomes /google/abc.
            if (CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(ctx.Request.Url!.AbsolutePath.TrimEnd('/')),
                Encoding.ASCII.GetBytes(CallbackPath + "/" + estado)))
                break;
            await KickOAuthService.ResponderAsync(ctx, "Pode fechar esta janela.");
        }
        var code = ctx.Request.QueryString["code"];
        // A matching callback that arrives without a code still ends the wait, but returns an
        // error message.
        if (string.IsNullOrEmpty(code))
        {
            await KickOAuthService.ResponderAsync(ctx, "Login não concluído. Pode fechar esta janela.");
            return (null, "Não deu pra entrar com o Google. Tente de novo.");
        }
        await KickOAuthService.ResponderAsync(ctx, "Pronto! Pode fechar esta janela e voltar ao ZenneLor.");
        return (code, null);
    }

    /// <summary>
    /// Turns standard base64 into the URL-safe form by dropping padding, turning + into - and /
    /// into _. Example: 32 random bytes give 44 characters with one '=', so 43 remain.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private record Sessao(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken);
}
