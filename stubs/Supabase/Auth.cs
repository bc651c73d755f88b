// Part of the stand-in for the Supabase backend: GoTrue (/auth/v1/...) and the edge functions
// that swap a Kick or Twitch code for a session (/functions/v1/kick-entrar, twitch-entrar).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StubSupabase;

public static class Auth
{
    static IResult ErroAuth(int status, string codigo, string texto) =>
        Resposta.Json(new { code = status, error_code = codigo, msg = texto }, status);

    static object UsuarioJson(Usuario u) => new
    {
        id = u.Id, aud = "authenticated", role = "authenticated", email = u.Email,
        created_at = Estado.P(u).CriadoEm,
        user_metadata = (object?)Estado.P(u).Metadados ?? new { },
    };

    /// <summary>GoTrue's session answer; the session remembers the User-Agent of the request that made it.</summary>
    static IResult Sessao(Usuario u, HttpRequest r)
    {
        var (acesso, s) = Estado.NovaSessao(u, r.Headers.UserAgent.ToString());
        return Resposta.Json(Token(u, acesso, s));
    }

    static object Token(Usuario u, string acesso, Sessao s) => new
    {
        access_token = acesso, token_type = "bearer", expires_in = Estado.DuracaoAcesso,
        expires_at = DateTimeOffset.UtcNow.AddSeconds(Estado.DuracaoAcesso).ToUnixTimeSeconds(),
        refresh_token = s.Refresh, user = UsuarioJson(u),
    };

    static string? Txt(JsonElement c, string nome) =>
        c.ValueKind == JsonValueKind.Object && c.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Invite codes: a seed code with uses left, or a member's own referral code.</summary>
    public static bool ConviteValido(string? codigo) =>
        !string.IsNullOrWhiteSpace(codigo) &&
        (Estado.Convites.Any(c => string.Equals(c.Codigo, codigo.Trim(), StringComparison.OrdinalIgnoreCase) && c.Usados < c.Usos)
         || Estado.Perfis.Values.Any(p => string.Equals(p.CodigoIndicacao, codigo.Trim(), StringComparison.OrdinalIgnoreCase)));

    // POST /auth/v1/signup {"email","password","data":{"invite_code","referred_by_code"}}
    public static IResult Cadastrar(JsonElement c, HttpRequest r)
    {
        var email = Txt(c, "email")?.Trim().ToLowerInvariant() ?? "";
        var senha = Txt(c, "password") ?? "";
        var dados = c.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : (JsonElement?)null;
        if (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@'))
            return ErroAuth(400, "validation_failed", "Unable to validate email address: invalid format");
        if (senha.Length < 6) return ErroAuth(422, "weak_password", "Password should be at least 6 characters.");
        if (Estado.Usuarios.Any(u => u.Email == email)) return ErroAuth(422, "user_already_exists", "User already registered");
        // Access is invite-only: the sign-up must carry a valid invite code in its metadata.
        if (!ConviteValido(dados is { } dd ? Txt(dd, "invite_code") : null))
            return ErroAuth(400, "invite_required", "Código de indicação inválido.");
        var p = Estado.NovaConta(email);
        p.Sal = Estado.Token();
        p.SenhaHash = Estado.HashSenha(p.Sal, senha);
        p.Metadados = dados?.Clone();
        return Sessao(p.U, r);
    }

    // POST /auth/v1/token?grant_type=password|refresh_token|pkce
    public static IResult Token(JsonElement c, HttpRequest r)
    {
        switch (r.Query["grant_type"].ToString())
        {
            case "password":
                {
                    var email = Txt(c, "email")?.Trim().ToLowerInvariant();
                    var u = Estado.Usuarios.FirstOrDefault(x => x.Email == email);
                    var p = u is null ? null : Estado.P(u);
                    if (p is null || p.SenhaHash == "" || p.SenhaHash != Estado.HashSenha(p.Sal, Txt(c, "password") ?? ""))
                        return ErroAuth(400, "invalid_credentials", "Invalid login credentials");
                    return Sessao(p.U, r);
                }
            case "refresh_token":
                {
                    // Refresh tokens rotate: each one works once, and never for a revoked session.
                    var s = Estado.Sessoes.FirstOrDefault(x => x.Refresh == Txt(c, "refresh_token") && !x.Encerrada);
                    if (s is null) return ErroAuth(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                    s.Refresh = Estado.Token();
                    s.Ultimo = DateTimeOffset.UtcNow;
                    var u = Estado.Usuarios.First(x => x.Id == s.UserId);
                    return Resposta.Json(Token(u, Estado.NovoAcesso(s), s));
                }
            case "pkce":
                {
                    var codigo = Txt(c, "auth_code") ?? "";
                    if (codigo == "") return ErroAuth(400, "validation_failed", "invalid request: both auth code and code verifier should be non-empty");
                    // A code this server issued must match its PKCE challenge and works once.
                    if (CodigosGoogle.Remove(codigo, out var desafio) && desafio is not null &&
                        desafio != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Txt(c, "code_verifier") ?? ""))))
                        return ErroAuth(400, "bad_code_verifier", "code challenge does not match previously saved code verifier");
                    var login = Estado.LoginDoCodigo("gg_", codigo);
                    var u = Estado.Usuarios.FirstOrDefault(x => x.Id == Estado.IdDe("google", login))
                            ?? Estado.NovaConta(login + "@google.invalid", Estado.IdDe("google", login)).U;
                    return Sessao(u, r);
                }
            default:
                return ErroAuth(400, "unsupported_grant_type", "unsupported_grant_type");
        }
    }

    static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Codes handed out by authorize, with their PKCE challenge (S256).</summary>
    static readonly Dictionary<string, string?> CodigosGoogle = new();

    // GET /auth/v1/authorize?provider=google&redirect_to=...&code_challenge=...&code_challenge_method=s256
    // The Google account is "who signs in": login_hint when given, else one default person. Its code
    // starts with 8 characters fixed for that person, so the pkce grant finds the same account again.
    public static IResult Autorizar(HttpRequest r)
    {
        var q = r.Query;
        if (q["provider"] != "google") return ErroAuth(400, "validation_failed", "Unsupported provider: provider is not enabled");
        var destino = q["redirect_to"].ToString();
        if (!Uri.TryCreate(destino, UriKind.Absolute, out _)) return ErroAuth(400, "validation_failed", "redirect_to is required");
        var pessoa = q["login_hint"].ToString() is { Length: > 0 } dica ? dica : "pessoa-google";
        var codigo = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pessoa)))[..8].ToLowerInvariant() + Estado.Token();
        CodigosGoogle[codigo] = q["code_challenge"].ToString() is { Length: > 0 } desafio ? desafio : null;
        return Results.Redirect(destino + (destino.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(codigo));
    }

    // GET /auth/v1/user
    public static IResult Usuario(HttpRequest r) =>
        Estado.DoPedido(r).U is { } u ? Resposta.Json(UsuarioJson(u)) : ErroAuth(401, "bad_jwt", "invalid JWT: unable to parse or verify signature");

    // POST /auth/v1/recover {"email"}: no mail leaves this machine; the request is logged.
    public static IResult Recuperar(JsonElement c, HttpRequest r)
    {
        var email = Txt(c, "email")?.Trim().ToLowerInvariant() ?? "";
        if (!email.Contains('@')) return ErroAuth(400, "validation_failed", "Unable to validate email address: invalid format");
        Console.WriteLine($"[recover] e-mail de nova senha para {email} (redirect_to={r.Query["redirect_to"]})");
        return Resposta.Json(new { });
    }

    // POST /auth/v1/logout?scope=local: ends the bearer's session.
    public static IResult Sair(HttpRequest r)
    {
        if (Estado.DoPedido(r).S is not { } s) return ErroAuth(401, "bad_jwt", "invalid JWT");
        Estado.Encerrar(s);
        return Results.NoContent();
    }

    // POST /functions/v1/kick-entrar {"code","verifier","redirect","app"} and
    // POST /functions/v1/twitch-entrar {"code","redirect"}: the provider account comes from the
    // code; its owner signs in, or a new account is made for it. A support account cannot sign in (409).
    public static IResult EntrarExterno(string funcao, JsonElement c, HttpRequest r)
    {
        var kick = funcao == "kick-entrar";
        if (!kick && funcao != "twitch-entrar") return Results.NotFound();
        var codigo = Txt(c, "code") ?? "";
        if (codigo == "") return Resposta.Json(new { error = "missing_code" }, 400);
        var login = Estado.LoginDoCodigo(kick ? "kk_" : "tw_", codigo);
        if (Estado.Perfis.Values.Any(p => (kick ? p.KickApoio : p.ApoioTwitch) == login))
            return Resposta.Json(new { error = "conta_de_apoio" }, 409);
        var dono = Estado.Perfis.Values.FirstOrDefault(p => kick ? p.KickPrincipal == login : p.U.TwitchLogin == login);
        if (dono is null)
        {
            dono = Estado.NovaConta(login + (kick ? "@kick.invalid" : "@twitch.invalid"), Estado.IdDe(kick ? "kick" : "twitch", login));
            dono.U.Nome = login;
            if (kick)
            {
                dono.KickPrincipal = login;
                dono.KickPrincipalEm = DateTimeOffset.UtcNow;
                Estado.VincularCanal(dono.U, "kick", login);
            }
            else
            {
                dono.U.TwitchLogin = login;
                Estado.VincularCanal(dono.U, "twitch", login);
            }
        }
        var (acesso, s) = Estado.NovaSessao(dono.U, r.Headers.UserAgent.ToString());
        return Resposta.Json(new { access_token = acesso, refresh_token = s.Refresh });
    }
}
