/*
 * Manages one user session against an auth and REST backend over HttpClient, keeping only the
 * refresh token in storage reached through JS interop. Password sign-in, sign-up, external tokens,
 * Kick and Twitch code exchange and the stored token at startup all end in ApplySessionAsync. That
 * method sets the tokens and user, persists the refresh token and schedules a background renewal.
 * Invite and referral codes are redeemed after AccessToken is set but before the session is
 * applied, so OnChange listeners already see the redeemed state. SignOutAsync cancels any pending
 * renewal, clears memory and storage, and raises OnChange.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.JSInterop;

namespace ZenneLor.Services;

/// <summary>
/// Holds one session at a time in instance state; callers read CurrentUser, AccessToken and the
/// invite flags, and read them again when OnChange fires.
/// </summary>
public class SupabaseAuthService
{
    /// <summary>
    /// Storage key for a JSON StoredSession that holds only the refresh token. It passes through
    /// ProtegerSessao on write and AbrirSessao on read when those hooks are set; an empty string
    /// means no stored session.
    /// </summary>
    private const string SessionKey = "multistream:auth-session";

    private readonly HttpClient _http;
    private readonly IJSRuntime _js;

    /// <summary>
    /// Storage key for the device id sent by RegistrarAcessoAsync; the id is created once and
    /// reused afterwards.
    /// </summary>
    private const string AparelhoKey = "multistream:aparelho";
    /// <summary>
    /// Last refresh token known in memory. ApplySessionAsync keeps the previous one when a response
    /// omits it, and the renewal loop stops once it is null.
    /// </summary>
    private string? _refreshToken;
    /// <summary>
    /// Source for the pending renewal. Each new schedule and each sign-out cancels the previous
    /// source, which ends the loop waiting on it.
    /// </summary>
    private CancellationTokenSource? _renovacao;
    /// <summary>
    /// Storage key for an invite code read by LerConviteDoLinkAsync; it is redeemed as a referral
    /// and then blanked.
    /// </summary>
    private const string ConviteDoLinkKey = "ltl:convite-do-link";
    /// <summary>
    /// Storage key for the codes of a sign-up that is waiting on email confirmation; they are
    /// consumed at the next sign-in.
    /// </summary>
    private const string PendingInviteKey = "multistream:pending-invite";

    public AuthUser? CurrentUser { get; private set; }
    /// <summary>
    /// Set before invite redemption in the sign-in paths so the redeem calls can send it as the
    /// bearer token; ApplySessionAsync then sets it again.
    /// </summary>
    public string? AccessToken { get; private set; }
    public bool IsAuthenticated => AccessToken is not null;

    // True right after a sign-up that needs email confirmation (no session yet).
    public bool RequiresEmailConfirmation { get; private set; }

    // Message left by a forced sign-out (ban, expired session).
    public string? BannedMessage { get; private set; }

    // True once we've checked whether this signed-in account already redeemed an
    // invite.
    public bool HasCheckedInviteStatus { get; private set; }
    /// <summary>
    /// Only meaningful once HasCheckedInviteStatus is true; a failed or offline check leaves the
    /// previous value.
    /// </summary>
    public bool HasRedeemedInvite { get; private set; }

    /// <summary>
    /// Raised synchronously after a session is applied, after a sign-out, after every invite status
    /// check and after a successful pending invite redemption.
    /// </summary>
    public event Action? OnChange;

    /// <summary>
    /// When true, RegistrarAcessoAsync names the device from the machine name instead of from the
    /// browser user agent.
    /// </summary>
    public static bool NoApp { get; set; }

    // Ganchos do app desktop: protegem a sessão guardada antes de gravar e a abrem ao ler.
    public static Func<string, string>? ProtegerSessao { get; set; }
    /// <summary>
    /// Both hooks apply only to the SessionKey blob; when a hook is null, the raw JSON is stored or
    /// read as it is.
    /// </summary>
    public static Func<string, string>? AbrirSessao { get; set; }

    /// <summary>
    /// Records the current device for the signed-in account. It is started without await after
    /// sign-in, so every exception is swallowed and the response is not inspected.
    /// </summary>
    private async Task RegistrarAcessoAsync()
    {
        try
        {
            var guardado = await _js.InvokeAsync<string?>("appStorage.get", AparelhoKey);
            // Reuses the stored id, or makes a new 32-hex-digit one ("N" format has no hyphens)
            // and saves it so later calls send the same id.
            var aparelho = string.IsNullOrWhiteSpace(guardado) ? Guid.NewGuid().ToString("N") : guardado;
            if (string.IsNullOrWhiteSpace(guardado))
                await _js.InvokeVoidAsync("appStorage.set", AparelhoKey, aparelho);

            string nome;
            if (NoApp)
                nome = "App do ZenneLor (" + Environment.MachineName + ")";
            else
                nome = Aparelhos.Descrever(await _js.InvokeAsync<string>("appInfo.ua"));

            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/registrar_acesso")
            {
                Content = JsonContent.Create(new
                {
                    p_aparelho_id = aparelho,
                    p_aparelho_nome = nome
                })
            };
            // Needs AccessToken already set; callers start this only after ApplySessionAsync.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

            using var response = await _http.SendAsync(request);
        }
        catch
        {
            // O registro de acesso não pode atrapalhar quem está tentando entrar.
        }
    }

    public SupabaseAuthService(HttpClient http, IJSRuntime js)
    {
        _http = http;
        _js = js;
    }

    /// <summary>
    /// Restores a session on load by unwrapping the stored blob; if it holds a refresh token,
    /// RefreshAsync exchanges it and applies the session. The (ok, done) result is not checked, so
    /// a rejected token just leaves the service signed out.
    /// </summary>
    public async Task InitializeAsync()
    {
        var raw = await _js.InvokeAsync<string?>("appStorage.get", SessionKey);
        if (string.IsNullOrWhiteSpace(raw))
            return;
        // AbrirSessao runs before parsing; if it returns null, the raw text is used.
        raw = AbrirSessao?.Invoke(raw) ?? raw;

        try
        {
            var stored = JsonSerializer.Deserialize<StoredSession>(raw);
            if (stored?.RefreshToken is not null)
                await RefreshAsync(stored.RefreshToken);
        }
        catch (JsonException)
        {
            // Corrupted session blob — drop it and continue as guest.
            await _js.InvokeVoidAsync("appStorage.set", SessionKey, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline: continue as guest and keep the stored session for the next load.
        }
    }

    // Returns null on success, or an error message.
    public async Task<string?> SignUpAsync(string email, string password, string? inviteCode, string? referredByCode)
    {
        // Reset first so a failed attempt never shows the confirmation notice left by an earlier
        // one.
        RequiresEmailConfirmation = false;

        try
        {
            // The invite is checked before the account is created, so a bad code creates no
            // account. IsInviteCodeValidAsync also returns false for a non-success response.
            if (!await IsInviteCodeValidAsync(inviteCode))
                return "Código de indicação inválido. Confira com quem te indicou.";

            const string confirmationRedirect = "https://zennelor.example/confirmado.html";
            var response = await _http.PostAsJsonAsync(
                $"/auth/v1/signup?redirect_to={Uri.EscapeDataString(confirmationRedirect)}",
                new { email, password, data = new { invite_code = inviteCode, referred_by_code = referredByCode } });

            if (!response.IsSuccessStatusCode)
                return await ExtractErrorAsync(response);

            // A sign-up that opens a session returns an access token; without one, the account
            // exists but waits on email confirmation.
            var payload = await response.Content.ReadFromJsonAsync<TokenResponse>();
            if (payload?.AccessToken is null)
            {
                // Email confirmation is enabled: keep the codes until the first sign-in.
                await SavePendingInviteAsync(inviteCode, referredByCode);
                RequiresEmailConfirmation = true;
                return null;
            }

            // The invite is redeemed before the session is applied, as ApplyExternalTokensAsync does, so
            // the invite check that the session's OnChange starts already finds it. A session without a
            // redeemed invite is not kept: the user is signed out and receives the error.
            AccessToken = payload.AccessToken;
            // Runs with the bearer token set above. If it fails, SignOutAsync calls logout with
            // that token and clears everything.
            if (!await RedeemInviteCodeAsync(inviteCode))
            {
                await SignOutAsync();
                return "Não consegui confirmar o código. Tente de novo.";
            }
            await ApplySessionAsync(payload);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // As above, a session whose invite was not redeemed is not kept.
            AccessToken = null;
            // Clearing the token undoes the assignment above in case the network failed during
            // redemption.
            return "Sem conexão. Tente de novo.";
        }

        // Reached only when a session was applied; the confirmation path returned earlier and left
        // the referral in the pending blob instead.
        if (!string.IsNullOrWhiteSpace(referredByCode))
            await TryRedeemReferralCodeAsync(referredByCode.Trim());

        return null;
    }

    /// <summary>
    /// Password sign-in; the result is null on success, or a message in Portuguese for display.
    /// </summary>
    public async Task<string?> SignInAsync(string email, string password)
    {
        // Clears an earlier forced sign-out message so it isn't shown beside a new attempt.
        BannedMessage = null;

        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(
                "/auth/v1/token?grant_type=password",
                new { email, password });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Sem conexão. Tente de novo.";
        }

        if (!response.IsSuccessStatusCode)
        {
            var error = await ExtractErrorAsync(response);
            // Supabase's raw "Email not confirmed" is in English and unexplained — translate it.
            return error.Contains("Email not confirmed", StringComparison.OrdinalIgnoreCase)
                ? "Você ainda não confirmou seu email. Confira sua caixa de entrada (e o spam) e clique no link de confirmação antes de entrar."
                : error;
        }

        var token = await response.Content.ReadFromJsonAsync<TokenResponse>();
        if (token?.AccessToken is null)
            return "Não recebi uma sessão válida do login.";

        // Set before TryRedeemPendingInviteAsync so its RPCs run as this user. ApplySessionAsync
        // comes after so the OnChange it raises sees the redeemed invite.
        AccessToken = token.AccessToken;
        await TryRedeemPendingInviteAsync();

        await ApplySessionAsync(token);
        // Not awaited, so recording the device never delays or fails the sign-in.
        _ = RegistrarAcessoAsync();
        return null;
    }

    /// <summary>
    /// Accepts tokens obtained elsewhere and first checks the access token against the user
    /// endpoint, so a token that endpoint rejects is never stored. Network exceptions propagate;
    /// EntrarComCodigoAsync catches them for its callers.
    /// </summary>
    public async Task<string?> ApplyExternalTokensAsync(string accessToken, string? refreshToken)
    {
        BannedMessage = null;

        using var request = new HttpRequestMessage(HttpMethod.Get, "/auth/v1/user");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            return "Não consegui confirmar a sessão do Google.";

        var user = await response.Content.ReadFromJsonAsync<AuthUser>();
        if (user is null)
            return "Não consegui confirmar a sessão do Google.";

        AccessToken = accessToken;
        await TryRedeemPendingInviteAsync();
        // No expires_in is known here, so the renewal uses the 3600-second default and runs after
        // 3300 s.
        await ApplySessionAsync(new TokenResponse(accessToken, refreshToken, user));
        _ = RegistrarAcessoAsync();
        return null;
    }

    /// <summary>
    /// Reply of the code-exchange functions; both the Kick and the Twitch paths read it.
    /// </summary>
    private record KickEntrarResposta(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken);

    public Task<string?> SignInWithKickCodeAsync(string code, string verifier, string redirect, int appId) =>
        EntrarComCodigoAsync("kick-entrar", new { code, verifier, redirect, app = appId }, "Kick");

    public Task<string?> SignInWithTwitchCodeAsync(string code, string redirect) =>
        EntrarComCodigoAsync("twitch-entrar", new { code, redirect }, "Twitch");

    // Troca o código do provedor por uma sessão na função de borda "funcao".
    private async Task<string?> EntrarComCodigoAsync(string funcao, object corpo, string provedor)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("/functions/v1/" + funcao, corpo);

            // 404 means the function is not deployed. 409 with "conta_de_apoio" in the body gets
            // the support-account message. Any other status yields tokens only if it succeeded and
            // the body has an access token; otherwise it returns the refusal message.
            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.NotFound =>
                    $"O login com a {provedor} ainda não foi ativado no servidor.",
                System.Net.HttpStatusCode.Conflict =>
                    (await response.Content.ReadAsStringAsync()).Contains("conta_de_apoio")
                        ? $"Esta conta da {provedor} é uma conta de apoio. Para entrar, use a sua conta principal da {provedor}."
                        : $"Esta conta da {provedor} está em conflito com outro cadastro. Fale com o suporte do ZenneLor.",
                _ => (response.IsSuccessStatusCode
                        ? await response.Content.ReadFromJsonAsync<KickEntrarResposta>()
                        : null) is { AccessToken: { } access } par
                        ? await ApplyExternalTokensAsync(access, par.RefreshToken)
                        : $"A {provedor} recusou o login. Tente de novo.",
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Sem conexão. Tente de novo.";
        }
    }

    /// <summary>
    /// Asks the server whether this account redeemed an invite. The flag is cleared first so the UI
    /// sees "not yet checked" while the request runs. The finally block marks it checked and raises
    /// OnChange even when offline, because a return inside catch still runs finally.
    /// </summary>
    public async Task CheckInviteStatusAsync()
    {
        if (AccessToken is null) return;

        HasCheckedInviteStatus = false;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/has_redeemed_invite");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

            using var response = await _http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                HasRedeemedInvite = await response.Content.ReadFromJsonAsync<bool>();

                // An account that already redeemed an invite no longer needs the code from the
                // link.
                if (HasRedeemedInvite)
                    await EsquecerConviteDoLinkAsync();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline: keep the flag as it was.
            return;
        }
        finally
        {
            HasCheckedInviteStatus = true;
            OnChange?.Invoke();
        }
    }

    // Returns null on success, or an error message.
    public async Task<string?> RedeemPendingInviteCodeAsync(string code)
    {
        // The validity check and the redemption throw on network failure; the later steps catch
        // their own.
        try
        {
            if (!await IsInviteCodeValidAsync(code))
                return "Código de indicação inválido. Confira com quem te indicou.";

            if (!await RedeemInviteCodeAsync(code))
                return "Não consegui confirmar o código. Tente de novo.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Sem conexão. Tente de novo.";
        }

        // The same server-side pending sign-up step that TryRedeemPendingInviteAsync runs at
        // sign-in.
        await ResgatarCadastroPendenteAsync();

        // An invite code kept in storage is used as a referral here, then cleared so it is not
        // redeemed twice.
        var conviteDoLink = await LerConviteDoLinkAsync();
        if (conviteDoLink is not null)
        {
            await TryRedeemReferralCodeAsync(conviteDoLink);
            await EsquecerConviteDoLinkAsync();
        }

        // Set locally without asking the server again, since redemption just returned true.
        HasRedeemedInvite = true;
        OnChange?.Invoke();
        return null;
    }

    /// <summary>
    /// Null only means the reset request was accepted, not that the address has an account.
    /// </summary>
    public async Task<string?> RequestPasswordResetAsync(string email)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(
                $"/auth/v1/recover?redirect_to={Uri.EscapeDataString("https://sala.zennelor.example/nova-senha")}",
                new { email });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Sem conexão. Tente de novo.";
        }

        if (!response.IsSuccessStatusCode)
            return await ExtractErrorAsync(response);

        return null;
    }

    /// <summary>
    /// Ends the session, with an optional message to show after a forced sign-out.
    /// </summary>
    public async Task SignOutAsync(string? bannedMessage = null)
    {
        if (AccessToken is not null)
        {
            try
            {
                // scope=local asks the server to end only this session.
                using var request = new HttpRequestMessage(HttpMethod.Post, "/auth/v1/logout?scope=local");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
                using var _ = await _http.SendAsync(request);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Offline: limpar localmente já basta.
            }
        }

        // Cancelled before the tokens are cleared, so a RefreshAsync already in flight sees the
        // cancellation and does not apply a new session afterwards.
        _renovacao?.Cancel();
        _renovacao = null;
        _refreshToken = null;

        AccessToken = null;
        CurrentUser = null;
        BannedMessage = bannedMessage;
        HasCheckedInviteStatus = false;
        HasRedeemedInvite = false;

        // Blanks the stored refresh token so InitializeAsync starts as a guest on the next load.
        await _js.InvokeVoidAsync("appStorage.set", SessionKey, "");
        OnChange?.Invoke();
    }

    public void ClearBannedMessage() => BannedMessage = null;

    /// <summary>
    /// Sends no bearer token, so it can run before an account exists; it throws on network failure.
    /// </summary>
    private async Task<bool> IsInviteCodeValidAsync(string? code)
    {
        var response = await _http.PostAsJsonAsync("/rest/v1/rpc/is_invite_code_valid", new { code });
        return response.IsSuccessStatusCode && await response.Content.ReadFromJsonAsync<bool>();
    }

    // done is true when retrying is pointless: a client error (4xx) or a
    // renewal cancelled by a sign-out in the meantime.
    private async Task<(bool ok, bool done)> RefreshAsync(string refreshToken, CancellationToken cancelar = default)
    {
        // Network exceptions propagate to the caller.
        var response = await _http.PostAsJsonAsync("/auth/v1/token?grant_type=refresh_token",
            new { refresh_token = refreshToken });

        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            // For example, 400 or 401 gives (false, true) and the loop stops retrying; 500 or 503
            // gives (false, false) and it retries in a minute.
            return (false, status >= 400 && status < 500);
        }

        var payload = await response.Content.ReadFromJsonAsync<TokenResponse>();
        // A success body without an access token counts as a transient failure.
        if (payload?.AccessToken is null)
            return (false, false);

        // Um logout neste meio tempo já zerou as credenciais: não volta a logar.
        if (cancelar.IsCancellationRequested)
            return (false, true);

        // ApplySessionAsync schedules the next renewal, which cancels the source the current loop
        // watches; the loop returns on ok before that matters.
        await ApplySessionAsync(payload);
        return (true, false);
    }

    /// <summary>
    /// Starts a background wait sized from the server's token lifetime, replacing any earlier one.
    /// </summary>
    private void AgendarRenovacao(int? expiraEmSegundos)
    {
        _renovacao?.Cancel();
        var cts = new CancellationTokenSource();
        _renovacao = cts;

        // Renew five minutes before the token expires, using the lifetime
        // granted by the server (expires_in).
        var espera = TimeSpan.FromSeconds(Math.Max(60, (expiraEmSegundos ?? 3600) - 300));
        // For example, expires_in 3600 gives 3300 s, null also gives 3300 s, and 200 gives max(60,
        // -100) = 60 s, so renewal never waits less than a minute.
        _ = RenovarDepoisAsync(espera, cts.Token);
    }

    /// <summary>
    /// Waits, then retries renewal until it succeeds, the session is cleared, or the token is
    /// rejected.
    /// </summary>
    private async Task RenovarDepoisAsync(TimeSpan espera, CancellationToken cancelar)
    {
        try
        {
            await Task.Delay(espera, cancelar);

            while (!cancelar.IsCancellationRequested && _refreshToken is not null)
            {
                // The stored token is preferred over the in-memory one; if storage can't be read,
                // _refreshToken is used.
                var token = await TokenGuardadoAsync() ?? _refreshToken;

                bool ok, encerrada;
                // Any exception while not cancelled counts as transient, so a network drop leads
                // to another try in a minute instead of a sign-out.
                try { (ok, encerrada) = await RefreshAsync(token, cancelar); }
                catch (Exception) when (!cancelar.IsCancellationRequested) { (ok, encerrada) = (false, false); }

                if (ok) return;

                if (encerrada)
                {
                    // Um refresh_token novo pode já estar gravado no storage:
                    // tenta com ele antes de deslogar.
                    var atual = await TokenGuardadoAsync();
                    // Retries at once, without the one-minute wait, when storage now holds a
                    // different token.
                    if (atual is not null && atual != token)
                        continue;

                    // Skipped when a sign-out already cancelled this loop, so that sign-out's
                    // message is not replaced.
                    if (!cancelar.IsCancellationRequested)
                        await SignOutAsync("Sua sessão terminou. Entre de novo.");
                    return;
                }

                // Throws TaskCanceledException if cancelled during the wait, which ends the loop.
                await Task.Delay(TimeSpan.FromMinutes(1), cancelar);
            }
        }
        catch (TaskCanceledException)
        {
            // A new session/logout superseded this renewal — expected.
        }
    }

    /// <summary>
    /// Reads the refresh token from storage through AbrirSessao; returns null for a blank blob or
    /// any failure.
    /// </summary>
    private async Task<string?> TokenGuardadoAsync()
    {
        try
        {
            var raw = await _js.InvokeAsync<string?>("appStorage.get", SessionKey);
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            return JsonSerializer.Deserialize<StoredSession>(AbrirSessao?.Invoke(raw) ?? raw)?.RefreshToken;
        }
        catch (Exception)
        {
            return null; // storage do browser negou acesso, ou o JSON veio torto
        }
    }

    /// <summary>
    /// Blank or whitespace counts as no code, which is how a cleared entry is written.
    /// </summary>
    public async Task<string?> LerConviteDoLinkAsync()
    {
        var code = await _js.InvokeAsync<string?>("appStorage.get", ConviteDoLinkKey);
        return string.IsNullOrWhiteSpace(code) ? null : code;
    }

    private async Task EsquecerConviteDoLinkAsync()
    {
        // Writes only when a code is present, so an empty entry is not rewritten.
        if (await LerConviteDoLinkAsync() is not null)
            await _js.InvokeVoidAsync("appStorage.set", ConviteDoLinkKey, "");
    }

    /// <summary>
    /// Shared end of every sign-in path: sets the tokens and user, schedules renewal, persists the
    /// refresh token and notifies.
    /// </summary>
    private async Task ApplySessionAsync(TokenResponse token)
    {
        AccessToken = token.AccessToken;
        CurrentUser = token.User;
        _refreshToken = token.RefreshToken ?? _refreshToken;

        // Server decides the lifetime — when refreshing, the refresh_token has
        // to be reused, the response of a refresh may not include one.
        AgendarRenovacao(token.ExpiresIn);

        // The blob is rewritten only when the response carries a refresh token; otherwise the
        // stored one stays, matching _refreshToken.
        if (token.RefreshToken is not null)
        {
            var raw = JsonSerializer.Serialize(new StoredSession(token.RefreshToken));
            await _js.InvokeVoidAsync("appStorage.set", SessionKey, ProtegerSessao?.Invoke(raw) ?? raw);
        }

        // Raised after all state is set so listeners read a consistent session.
        OnChange?.Invoke();
    }

    private async Task SavePendingInviteAsync(string? inviteCode, string? referredByCode)
    {
        // Null codes are written as JSON nulls; TryRedeemPendingInviteAsync skips everything when
        // InviteCode is null.
        var raw = JsonSerializer.Serialize(new PendingInvite(inviteCode, referredByCode));
        await _js.InvokeVoidAsync("appStorage.set", PendingInviteKey, raw);
    }

    /// <summary>
    /// Calls a server-side RPC with the current token and ignores its response; network failures
    /// are swallowed.
    /// </summary>
    private async Task ResgatarCadastroPendenteAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/resgatar_cadastro_pendente");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        try
        {
            using var _ = await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline: o próximo acesso tenta de novo.
        }
    }

    /// <summary>
    /// Runs at each sign-in before the session is applied, redeeming codes saved by a sign-up that
    /// waited on email confirmation.
    /// </summary>
    private async Task TryRedeemPendingInviteAsync()
    {
        await ResgatarCadastroPendenteAsync();

        var raw = await _js.InvokeAsync<string?>("appStorage.get", PendingInviteKey);
        if (string.IsNullOrWhiteSpace(raw))
            return;

        // The pending blob is cleared before parsing, so it is tried only once; a corrupt or
        // rejected entry is not retried.
        await _js.InvokeVoidAsync("appStorage.set", PendingInviteKey, "");

        try
        {
            var pending = JsonSerializer.Deserialize<PendingInvite>(raw);
            // Without an invite code, the referral is skipped too.
            if (pending?.InviteCode is null) return;

            // The result is not checked, and a rejected code is not saved again.
            await RedeemInviteCodeAsync(pending.InviteCode);

            if (!string.IsNullOrWhiteSpace(pending.ReferredByCode))
                await TryRedeemReferralCodeAsync(pending.ReferredByCode.Trim());
        }
        catch (JsonException)
        {
            // Corrupted pending-invite blob — drop it and move on.
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline: keep the codes for the next sign-in.
            await _js.InvokeVoidAsync("appStorage.set", PendingInviteKey, raw);
        }
    }

    /// <summary>
    /// Returns whether the code was accepted.
    /// </summary>
    private async Task<bool> RedeemInviteCodeAsync(string? code)
    {
        // Returns false for a non-success status or a false body; network exceptions propagate to
        // the caller.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/redeem_invite_code")
        {
            Content = JsonContent.Create(new { code })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

        using var response = await _http.SendAsync(request);
        return response.IsSuccessStatusCode && await response.Content.ReadFromJsonAsync<bool>();
    }

    /// <summary>
    /// Sends the referral code as the current user; the response is ignored.
    /// </summary>
    private async Task TryRedeemReferralCodeAsync(string code)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/redeem_referral_code")
        {
            Content = JsonContent.Create(new { code })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

        try
        {
            using var _ = await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Silently ignored offline — the referral is optional.
        }
    }

    /// <summary>
    /// The first listed key whose value is a JSON string wins; for example, {"msg": null,
    /// "message": "x"} gives "x". Otherwise the status code is used, as in "Erro (500).".
    /// </summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var json = await response.Content.ReadFromJsonAsync<JsonElement>();

            // Supabase errors: "msg", "error_description" or "message".
            foreach (var key in new[] { "msg", "error_description", "message" })
            {
                if (!json.TryGetProperty(key, out var message)) continue;

                var texto = message.GetString();
                if (texto is not null) return texto;
            }
        }
        catch (JsonException)
        {
            // Non-JSON body — fall through to the status-only message.
        }

        return $"Erro ({(int)response.StatusCode}).";
    }

    /// <summary>
    /// Maps the snake_case fields of token responses; ExpiresIn stays null for the token built in
    /// ApplyExternalTokensAsync.
    /// </summary>
    private record TokenResponse(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("user")] AuthUser? User,
        [property: JsonPropertyName("expires_in")] int? ExpiresIn = null);

    /// <summary>
    /// Serialized with the default property name on write and read with the same name, so the
    /// stored blob round-trips within this class.
    /// </summary>
    private record StoredSession(string RefreshToken);
    private record PendingInvite(string? InviteCode, string? ReferredByCode);
}
