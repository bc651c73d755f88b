/*
 * Runs a PKCE browser sign-in with Kick and hands the result to the backend. PedirCodigoAsync
 * opens a loopback HttpListener, opens the consent page in the browser and waits up to three
 * minutes for a callback whose state matches. ConnectAsync, ConnectApoioAsync and EntrarAsync each
 * pass the returned code and verifier to a different backend step: an RPC exchange for the main
 * link, KickApoioApi for the helper account, or a sign-in through SupabaseAuthService. The shared
 * Busy flag lets only one of these flows run at a time, and every state change raises OnChange so
 * watchers can re-read Status, Apoio, LastError and Busy.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Photino.NET;

namespace ZenneLor.Services;

[SupportedOSPlatform("windows")]
public class KickOAuthService : IKickOAuthEstado
{
    /// <summary>
    /// The listener prefix and RedirectUri both come from this port, and the backend exchange is
    /// sent the same RedirectUri that the authorize URL used.
    /// </summary>
    private const int CallbackPort = 8571;
    private const string CallbackPath = "/callback";
    private const string Scopes = "user:read channel:read chat:write";

    private readonly HttpClient _http;

    private static string RedirectUri
        => $"http://localhost:{CallbackPort}{CallbackPath}";

    public KickAuthorization? Status { get; private set; }
    public string? LastError { get; private set; }
    public bool Busy { get; private set; }
    public bool HasChecked { get; private set; }
    public bool IsConnected => Status?.Connected == true;
    public event Action? OnChange;
    public PhotinoWindow? MainWindow { get; set; }

    public KickOAuthService(HttpClient http) => _http = http;

    /// <summary>
    /// Flips only a connected Status, so calling it again raises no extra OnChange; the rest of the
    /// record is kept through the with-copy.
    /// </summary>
    public void MarcarDesconectado()
    {
        if (Status?.Connected != true) return;
        Status = Status with { Connected = false };
        OnChange?.Invoke();
    }

    /// <summary>
    /// When CallAsync fails, Status keeps its old value but HasChecked still becomes true, so
    /// callers can tell that a check was attempted.
    /// </summary>
    public async Task RefreshStatusAsync(SupabaseAuthService auth)
    {
        var (json, _) = await CallAsync(auth, "kick_oauth_status", new { });
        if (json is { } el)
            Status = JsonSerializer.Deserialize<KickAuthorization>(el);
        HasChecked = true;
        OnChange?.Invoke();
    }

    public async Task<string?> ConnectAsync(SupabaseAuthService auth)
    {
        // A second call while any flow is running returns null at once, without opening another
        // listener or browser tab.
        if (Busy) return null;
        Busy = true;
        LastError = null;
        OnChange?.Invoke();
        try
        {
            var (code, verifier, erro) = await PedirCodigoAsync();
            if (erro is not null) return erro;

            // The backend receives the verifier and the exact redirect URI, so it can complete the
            // PKCE exchange for this code.
            var (json, trocaErro) = await CallAsync(auth, "kick_oauth_exchange", new
            {
                code,
                verifier,
                redirect_uri = RedirectUri
            });
            if (trocaErro is not null) { LastError = trocaErro; return trocaErro; }

            // A successful call that returns no JSON clears Status instead of keeping the old
            // link.
            Status = json is { } el
                ? JsonSerializer.Deserialize<KickAuthorization>(el)
                : null;
            OnChange?.Invoke();
            return null;
        }
        finally
        {
            Busy = false;
            OnChange?.Invoke();
        }
    }

    public KickAuthorization? Apoio { get; private set; }

    public async Task RefreshApoioAsync(SupabaseAuthService auth)
    {
        var apoio = await KickApoioApi.StatusAsync(_http, auth);
        // A null result from StatusAsync keeps the previous Apoio instead of wiping it.
        Apoio = apoio ?? Apoio;
        OnChange?.Invoke();
    }

    public async Task<string?> ConnectApoioAsync(SupabaseAuthService auth)
    {
        if (Busy) return null;
        Busy = true;
        OnChange?.Invoke();
        try
        {
            var (code, verifier, erro) = await PedirCodigoAsync();
            if (erro is not null) return erro;

            // The helper account is exchanged as conta 1 through KickApoioApi, not through
            // CallAsync, so LastError is not touched on this path.
            var trocaErro = await KickApoioApi.TrocarCodigoAsync(
                _http, auth, code!, verifier!, RedirectUri, appId: 1);
            if (trocaErro is not null) return trocaErro;

            await RefreshApoioAsync(auth);
            return null;
        }
        finally
        {
            Busy = false;
            OnChange?.Invoke();
        }
    }

    public async Task<string?> RemoverApoioAsync(SupabaseAuthService auth)
    {
        var erro = await KickApoioApi.RemoverAsync(_http, auth);
        if (erro is null) await RefreshApoioAsync(auth);
        return erro;
    }

    public async Task<string?> EntrarAsync(SupabaseAuthService auth)
    {
        if (Busy) return null;
        Busy = true;
        LastError = null;
        OnChange?.Invoke();
        try
        {
            var (code, verifier, erro) = await PedirCodigoAsync();
            if (erro is not null) return erro;

            // Here the code signs the user in as conta 1, and the link status is then refreshed
            // under the new session.
            var saidaErro = await auth.SignInWithKickCodeAsync(
                code!, verifier!, RedirectUri, appId: 1);
            if (saidaErro is not null) return saidaErro;

            await RefreshStatusAsync(auth);
            return null;
        }
        finally
        {
            Busy = false;
            OnChange?.Invoke();
        }
    }

    private async Task<(string? code, string? verifier, string? error)> PedirCodigoAsync()
    {
        // The state is a second random value made the same way as the verifier. It is sent to Kick
        // and must come back unchanged in the callback.
        var verifier = GerarVerifier();
        var challenge = GerarChallenge(verifier);
        var state = GerarVerifier();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{CallbackPort}/");
        // If the port is already taken, Start throws and the flow ends before any browser tab
        // opens.
        try { listener.Start(); }
        catch (HttpListenerException)
        { return (null, verifier, $"Não consegui abrir a porta {CallbackPort} nesta máquina."); }
        // The wait starts before the consent page opens, so a fast redirect cannot reach the port
        // before the listener accepts it.
        var esperaCodigo = AguardarCodigoAsync(listener, state);

        AbrirConsentimento(challenge, state);

        var tempo = Task.Delay(TimeSpan.FromMinutes(3));
        // After three minutes the method returns a timeout message. The using block then disposes
        // the listener, which stops the pending wait.
        if (await Task.WhenAny(esperaCodigo, tempo) != esperaCodigo)
            return (null, verifier, "Autorização cancelada (tempo esgotado).");

        var (code, erroKick) = await esperaCodigo;
        return (code, verifier, erroKick);
    }

    private void AbrirConsentimento(string challenge, string state)
    {
        // The challenge and state are base64url text, so they go into the query unescaped. The
        // other values are escaped.
        var url = "https://id.kick.com/oauth/authorize" +
                  "?response_type=code" +
                  $"&client_id={Uri.EscapeDataString("YOUR_KICK_CLIENT_ID")}" +
                  $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}" +
                  $"&scope={Uri.EscapeDataString(Scopes)}" +
                  $"&code_challenge={challenge}" +
                  "&code_challenge_method=S256" +
                  $"&state={state}";
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private static async Task<(string? code, string? error)> AguardarCodigoAsync(
        HttpListener listener, string state)
    {
        HttpListenerContext ctx;
        string? codigo;
        string? erroKick;
        while (true)
        {
            ctx = await listener.GetContextAsync();
            // Requests to any other path, such as a browser's extra fetches, get a short page and
            // the loop keeps waiting.
            if (!ctx.Request.Url!.AbsolutePath.StartsWith(CallbackPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                await ResponderAsync(ctx, "Pode fechar esta janela.");
                continue;
            }
            var query = ctx.Request.QueryString;
            erroKick = query["error"];
            codigo = query["code"];
            // A callback with no state compares an empty array against the 43-byte expected value.
            // FixedTimeEquals returns false when lengths differ, so such a request is answered and
            // ignored.
            var voltouState = Encoding.UTF8.GetBytes(query["state"] ?? "");
            var esperado = Encoding.UTF8.GetBytes(state);
            if (CryptographicOperations.FixedTimeEquals(voltouState, esperado))
                break;
            await ResponderAsync(ctx, "Pedido inválido. Pode fechar esta janela.");
        }

        // An error parameter takes precedence over a code, even if both came back.
        if (erroKick is not null)
        {
            await ResponderAsync(ctx, "Autorização recusada. Pode fechar esta janela.");
            return (null, "Você recusou a autorização na Kick.");
        }
        if (string.IsNullOrEmpty(codigo))
        {
            await ResponderAsync(ctx, "Resposta incompleta. Pode fechar esta janela.");
            return (null, "A Kick não devolveu o código de autorização.");
        }
        await ResponderAsync(ctx, "Pronto! Pode fechar esta janela e voltar ao ZenneLor.");
        return (codigo, null);
    }

    internal static async Task ResponderAsync(HttpListenerContext ctx, string mensagem)
    {
        // The $$ raw string needs double braces for interpolation, so the single braces in the CSS
        // stay literal. The message is HTML-encoded before it is inserted.
        var html = $$"""
            <!doctype html><html lang="pt-BR"><head><meta charset="utf-8" />
            <title>ZenneLor</title>
            <style>
              body { margin:0; height:100vh; display:flex; align-items:center;
                     justify-content:center; background:#0c0f14; color:#fff;
                     font-family:system-ui,sans-serif; text-align:center; padding:24px; }
              p { font-size:15px; line-height:1.5; max-width:320px; }
            </style></head><body><p>{{WebUtility.HtmlEncode(mensagem)}}</p></body></html>
            """;
        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        // The length is set before the write, and Close completes the response so the browser
        // stops loading.
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// 32 random bytes give 44 Base64 characters with one '=' pad. After trimming, the value is 43
    /// URL-safe characters.
    /// </summary>
    private static string GerarVerifier()
        => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The S256 challenge is the base64url SHA-256 of the verifier's ASCII bytes, again 43
    /// characters.
    /// </summary>
    private static string GerarChallenge(string verifier)
        => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The relative path is resolved against the injected HttpClient's base address, with the
    /// user's access token as the bearer. Each failure becomes a user-facing message instead of an
    /// exception, except for exceptions that are not HttpRequestException.
    /// </summary>
    private async Task<(JsonElement? json, string? error)> CallAsync(
        SupabaseAuthService auth, string function, object body)
    {
        if (auth.AccessToken is null)
            return (null, "Sessão expirada. Entre de novo.");

        using var request = new HttpRequestMessage(
            HttpMethod.Post, $"/rest/v1/rpc/{function}")
        { Content = JsonContent.Create(body) };
        try
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
            // A 404 is read as a missing RPC function on the server, not as a missing record.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (null, "O banco ainda não tem o OAuth da Kick. Rode docs/kick-oauth.sql no Supabase.");
            var corpo = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (null, TraduzErro(corpo));
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                // Clone detaches the element from the JsonDocument, which is disposed when this
                // scope ends.
                return (doc.RootElement.Clone(), null);
            }
            catch (JsonException)
            {
                return (null, "Resposta inesperada do servidor.");
            }
        }
        catch (HttpRequestException)
        {
            return (null, "Sem conexão com o servidor.");
        }
    }

    private static readonly Dictionary<string, string> Erros = new()
    {
        ["not_authenticated"] = "Sessão expirada. Entre de novo.",
        ["no_app_credentials"] = "O app da Kick ainda não foi cadastrado no servidor.",
        ["kick_rejected"] = "A Kick recusou a autorização. Tenta de novo.",
        ["kick_em_outra_conta"] = "Essa conta da Kick já é de outra conta do ZenneLor. Saia desta conta e entre pelo botão \"Entrar com a Kick\".",
        ["kick_e_apoio"] = "Essa conta da Kick é uma conta de apoio. Para a principal, entre na Kick com a sua conta principal antes de autorizar.",
        ["not_connected"] = "Sua conta da Kick não está autorizada. Conecte na aba Minha conta.",
        ["refresh_failed"] = "A autorização da Kick expirou. Conecte de novo.",
    };

    /// <summary>
    /// Reads "message" from an error body. Known codes map to the table text, unknown codes are
    /// returned as they are, and an unparsable body or one without a message gets the generic retry
    /// text.
    /// </summary>
    private static string TraduzErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.TryGetProperty("message", out var mensagem))
            {
                var codigo = mensagem.GetString();
                if (codigo is not null && Erros.TryGetValue(codigo, out var texto))
                    return texto;
                if (codigo is not null) return codigo;
            }
        }
        catch (JsonException) { }
        return "Não deu pra concluir agora. Tenta de novo em instantes.";
    }
}
