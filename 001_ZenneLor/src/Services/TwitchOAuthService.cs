/*
 * Links Twitch accounts to the signed-in user. It runs the OAuth authorization-code flow through
 * the system browser and a local HTTP listener, then hands the code to server RPC functions for
 * exchange. ConnectAsync, EntrarAsync and ConnectApoioAsync follow one pattern: bump the attempt
 * counter, close any listener still waiting, set Busy, fetch the client id, get a code from
 * PedirCodigoAsync, then exchange it. The attempt counter and the current listener are shared, so
 * starting a new attempt quietly abandons the previous one. Status holds the main account, Apoio
 * holds the support account, and OnChange tells subscribers to read them again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenneLor.Services;

[SupportedOSPlatform("windows")]
public class TwitchOAuthService : ITwitchConta
{
    private const int CallbackPort = 8571;
    private const string CallbackPath = "/callback";

    /// <summary>
    /// Built from the same constants the listener uses. The identical string goes into both the
    /// authorize URL and the server exchange call, and OAuth requires those two to match.
    /// </summary>
    private static string RedirectUri => $"http://localhost:{CallbackPort}{CallbackPath}";

    // Escopo da conta de apoio: escreve no chat e lê os follows.
    public const string EscopoApoio = "user:write:chat user:read:follows";

    private readonly HttpClient _http;
    /// <summary>
    /// Listener of the attempt in progress. Closing it from a newer attempt makes the old wait fail
    /// and frees the port.
    /// </summary>
    private HttpListener? _escutaAtual;
    /// <summary>
    /// Each connect or sign-in increments this counter. An attempt whose captured value no longer
    /// matches knows it was superseded.
    /// </summary>
    private int _tentativa;

    public TwitchOAuthService(HttpClient http) => _http = http;

    public TwitchStatus? Status { get; private set; }
    public bool HasChecked { get; private set; }
    public bool IsConnected => Status?.Connected == true;
    public bool Busy { get; private set; }
    public string? Login => Status?.Login;
    public string? Avatar => Status?.Avatar;
    public string? LoginError { get; private set; }

    // Conta de apoio, guardada à parte da conta principal.
    public TwitchStatus? Apoio { get; private set; }
    public bool ApoioConectada => Apoio?.Connected == true;

    public event Action? OnChange;

    /// <summary>
    /// Resets both accounts and HasChecked, so the state counts as never checked.
    /// </summary>
    public void Limpar()
    {
        Status = null;
        Apoio = null;
        HasChecked = false;
        OnChange?.Invoke();
    }

    /// <summary>
    /// Queries the main and support status one after the other. A failed call leaves the previous
    /// value untouched, and HasChecked becomes true even if both calls failed.
    /// </summary>
    public async Task RefreshStatusAsync(SupabaseAuthService auth)
    {
        var (dados, _) = await CallAsync(auth, "twitch_oauth_status", new { });
        if (dados is not null)
            Status = JsonSerializer.Deserialize<TwitchStatus>(dados.Value);

        var (apoio, _) = await CallAsync(auth, "twitch_apoio_status", new { });
        if (apoio is not null)
            Apoio = JsonSerializer.Deserialize<TwitchStatus>(apoio.Value);

        HasChecked = true;
        OnChange?.Invoke();
    }

    public async Task<string?> ConnectAsync(SupabaseAuthService auth)
    {
        // Claiming a new attempt number and closing the previous listener makes any earlier wait
        // end as a cancellation. That older call then sees a mismatched number and returns without
        // touching Busy.
        var tentativa = ++_tentativa;
        try { _escutaAtual?.Close(); } catch { }
        Busy = true;
        OnChange?.Invoke();

        try
        {
            var clientId = await ClientIdAsync();
            if (tentativa != _tentativa) return null;
            if (string.IsNullOrEmpty(clientId))
                return TwitchErros.Mapa["no_app_credentials"];

            var (code, erroAbrir) = await PedirCodigoAsync(clientId, "", forcarTela: true);
            // A superseded attempt returns null, which callers read as no error, so nothing is
            // shown for an attempt the user replaced.
            if (tentativa != _tentativa) return null;
            if (erroAbrir is not null) return erroAbrir;

            var (dados, erro) = await CallAsync(auth, "twitch_oauth_exchange",
                new { code, redirect_uri = RedirectUri });
            if (erro is not null) return erro;

            Status = dados is not null ? JsonSerializer.Deserialize<TwitchStatus>(dados.Value) : null;
            HasChecked = true;
            return null;
        }
        finally
        {
            // Only the latest attempt clears Busy. Otherwise an abandoned attempt finishing late
            // would clear it while a newer one is still waiting.
            if (tentativa == _tentativa) { Busy = false; OnChange?.Invoke(); }
        }
    }

    // Entrar com a conta da Twitch: escopo vazio e sem force_verify — aproveita
    // a sessão atual do navegador, sem pedir senha de novo.
    public async Task EntrarAsync(SupabaseAuthService auth)
    {
        var tentativa = ++_tentativa;
        try { _escutaAtual?.Close(); } catch { }
        Busy = true;
        LoginError = null;
        OnChange?.Invoke();

        try
        {
            var clientId = await ClientIdAsync();
            if (tentativa != _tentativa) return;
            if (string.IsNullOrEmpty(clientId))
            {
                LoginError = TwitchErros.Mapa["no_app_credentials"];
                return;
            }

            var (code, erro) = await PedirCodigoAsync(clientId, "", forcarTela: false);
            if (tentativa != _tentativa) return;
            if (erro is not null) { LoginError = erro; return; }

            // Sign-in goes through the auth service, not an RPC. The status refresh runs only when
            // sign-in returned no error message.
            LoginError = await auth.SignInWithTwitchCodeAsync(code, RedirectUri);
            if (LoginError is null)
                await RefreshStatusAsync(auth);
        }
        finally
        {
            if (tentativa == _tentativa) { Busy = false; OnChange?.Invoke(); }
        }
    }

    // Conecta a conta de apoio, à parte da conta principal, com o escopo de apoio.
    public async Task<string?> ConnectApoioAsync(SupabaseAuthService auth)
    {
        var tentativa = ++_tentativa;
        try { _escutaAtual?.Close(); } catch { }
        Busy = true;
        OnChange?.Invoke();

        try
        {
            var clientId = await ClientIdAsync();
            if (tentativa != _tentativa) return null;
            if (string.IsNullOrEmpty(clientId))
                return TwitchErros.Mapa["no_app_credentials"];

            var (code, erroAbrir) = await PedirCodigoAsync(clientId, EscopoApoio, forcarTela: true);
            if (tentativa != _tentativa) return null;
            if (erroAbrir is not null) return erroAbrir;

            var (dados, erro) = await CallAsync(auth, "twitch_apoio_exchange",
                new { code, redirect_uri = RedirectUri });
            if (erro is not null) return erro;

            // Unlike ConnectAsync, this leaves HasChecked alone and only updates Apoio.
            Apoio = dados is not null ? JsonSerializer.Deserialize<TwitchStatus>(dados.Value) : null;
            return null;
        }
        finally
        {
            if (tentativa == _tentativa) { Busy = false; OnChange?.Invoke(); }
        }
    }

    /// <summary>
    /// Fetches the app's client id without adding a bearer token. A non-success status, or any
    /// network, JSON or timeout failure, yields null, which callers turn into the
    /// no_app_credentials message.
    /// </summary>
    private async Task<string?> ClientIdAsync()
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("/rest/v1/rpc/twitch_client_id", new { });
            if (!response.IsSuccessStatusCode) return null;
            return (await response.Content.ReadFromJsonAsync<string>())?.Trim();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        { return null; }
    }

    // Abre a tela de autorização, espera o navegador voltar com o código e
    // confere o state. Quem chama só troca esse código por tokens no servidor.
    private async Task<(string? Codigo, string? Erro)> PedirCodigoAsync(string clientId, string escopo, bool forcarTela)
    {
        // 32 random bytes become 44 base64 characters ending in one '='. Trimming that and
        // swapping '+' and '/' leaves a 43-character URL-safe value, which is why it is appended
        // unescaped below.
        var state = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        using var listener = new HttpListener();
        // The prefix covers the whole port, not just the callback path, so requests to other paths
        // are also accepted and answered in AguardarCodigoAsync.
        listener.Prefixes.Add($"http://localhost:{CallbackPort}/");
        // Published before Start so a newer attempt can close it. The using disposes it on every
        // return path.
        _escutaAtual = listener;
        try { listener.Start(); }
        catch (HttpListenerException)
        {
            return (null, $"Não consegui abrir a porta {CallbackPort} nesta máquina.");
        }

        // The wait is started before the browser opens and awaited afterwards against a timeout.
        var espera = AguardarCodigoAsync(listener, state);

        var url = "https://id.twitch.tv/oauth2/authorize?response_type=code" +
                  "&client_id=" + Uri.EscapeDataString(clientId) +
                  "&redirect_uri=" + Uri.EscapeDataString(RedirectUri) +
                  "&scope=" + Uri.EscapeDataString(escopo) +
                  (forcarTela ? "&force_verify=true" : "") +
                  "&state=" + state;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            return (null, "Não consegui abrir o navegador.");
        }

        // After three minutes the method returns and the using disposes the listener, which faults
        // the pending wait. The continuation observes that exception so it does not go unobserved.
        if (await Task.WhenAny(espera, Task.Delay(TimeSpan.FromMinutes(3))) != espera)
        {
            _ = espera.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return (null, "Autorização cancelada (tempo esgotado).");
        }

        // A close from a newer attempt surfaces here as HttpListenerException or
        // ObjectDisposedException and is reported as a cancellation.
        try { return await espera; }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
        { return (null, "Autorização cancelada."); }
    }

    private static async Task<(string? Codigo, string? Erro)> AguardarCodigoAsync(HttpListener listener, string state)
    {
        while (true)
        {
            var context = await listener.GetContextAsync();
            // Other paths get a plain reply, and the loop keeps waiting for the real callback.
            if (!context.Request.Url!.AbsolutePath.StartsWith(CallbackPath, StringComparison.OrdinalIgnoreCase))
            {
                await KickOAuthService.ResponderAsync(context, "Pode fechar esta janela.");
                continue;
            }
            var query = context.Request.QueryString;
            // Constant-time comparison of the returned state. A missing state compares as empty
            // and fails. A mismatched request is answered but does not end the wait.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(query["state"] ?? ""), Encoding.UTF8.GetBytes(state)))
            {
                await KickOAuthService.ResponderAsync(context, "Pedido inválido. Pode fechar esta janela.");
                continue;
            }
            // Because the state check comes first, only a redirect carrying this attempt's state
            // can end it with a refusal.
            if (query["error"] is not null)
            {
                await KickOAuthService.ResponderAsync(context, "Autorização recusada. Pode fechar esta janela.");
                return (null, "Você recusou a autorização na Twitch.");
            }
            var codigo = query["code"];
            if (string.IsNullOrEmpty(codigo))
            {
                await KickOAuthService.ResponderAsync(context, "Resposta incompleta. Pode fechar esta janela.");
                return (null, "A Twitch não devolveu o código de autorização.");
            }
            await KickOAuthService.ResponderAsync(context, "Pronto! Pode fechar esta janela e voltar ao ZenneLor.");
            return (codigo, null);
        }
    }

    // Chama uma função do servidor autenticada pelo Supabase. Se o erro vier
    // em JSON, pega o "message" e traduz para o usuário.
    private async Task<(JsonElement? Dados, string? Erro)> CallAsync(
        SupabaseAuthService auth, string funcao, object corpo)
    {
        // Without a session token, no request is sent.
        if (auth.AccessToken is null)
            return (null, "Sessão expirada. Entre de novo.");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/" + funcao)
            {
                Content = JsonContent.Create(corpo)
            };
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);

            // A 404 means the RPC function does not exist on the server, so it gets its own setup
            // message before the body is read.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (null, "O servidor ainda não tem a Twitch. Rode docs/twitch-base.sql no Supabase.");
            var conteudo = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (null, TraduzErro(conteudo));

            // Clone copies the root out of the document, which is disposed when the method
            // returns.
            using var documento = JsonDocument.Parse(conteudo);
            return (documento.RootElement.Clone(), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            return (null, "Não deu pra falar com o servidor agora. Tenta de novo em instantes.");
        }
    }

    private static Dictionary<string, string> Erros => TwitchErros.Mapa;

    /// <summary>
    /// Looks up the body's message in TwitchErros.Mapa. For example,
    /// {"message":"no_app_credentials"} returns the mapped text. An unknown code is shown as it is,
    /// and a non-JSON body or one without message falls back to generic text.
    /// </summary>
    private static string TraduzErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.TryGetProperty("message", out var mensagem))
            {
                var codigo = mensagem.GetString();
                if (codigo is not null && Erros.TryGetValue(codigo, out var traducao))
                    return traducao;
                if (codigo is not null) return codigo;
            }
        }
        catch (JsonException) { }
        return "Não deu pra concluir agora. Tenta de novo em instantes.";
    }
}
