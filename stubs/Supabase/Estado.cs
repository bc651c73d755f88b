// Part of the stand-in for the Supabase backend: the in-memory state (accounts, sessions, channels,
// credit history, tasks, chat events, messages) and the seed file loaded at start.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StubSupabase;

public sealed class Usuario
{
    public string Id = "";          // uuid string
    public string Email = "";
    public string? Nome;            // display name
    public int Saldo;               // credit balance (new accounts 480)
    public string Plano = "ferro";  // ferro|prata|ouro|diamante
    public double HorasAssistidas;  // total watched hours
    public string? TwitchLogin;     // linked channel login, if any
    public DateTime? ImpulsoAte;    // boost running until (UTC)
}

/// <summary>What this side keeps about an account beyond the shared Usuario fields.</summary>
public sealed class Perfil
{
    public required Usuario U;
    public string Sal = "", SenhaHash = "";
    public DateTimeOffset CriadoEm = DateTimeOffset.UtcNow;
    public JsonElement? Metadados;                    // "data" sent at sign-up
    public string? Convite;                           // invite code redeemed (null = no access yet)
    public string CodigoIndicacao = "";               // my own referral code
    public string? IndicadoPor, CodigoDigitado;       // inviter's user id and the code typed
    public DateTimeOffset? IndicadoEm;
    public bool PagouEntrada, PagouHoras, PagouCompra; // referral milestones already paid to the inviter
    public string? ApoioTwitch;                       // Twitch support account
    public string? KickPrincipal, KickApoio;          // Kick accounts authorized
    public DateTimeOffset? KickPrincipalEm, KickApoioEm;
    public bool AutoBoost;
    public int GuardadoMinutos;                       // boost bought while the channel was offline
    public DateTimeOffset? UltimoHeartbeat, UltimaAtividade;
    public double CreditoFracao, HorasSemPagar;       // hourly credit not yet paid, and the watched time behind it
    public bool Pausada;
    public readonly List<DateTimeOffset> PedidosReativacao = new();
    public DateTimeOffset? PlateiaEm;                 // last audience request
    public int Quantos;
    public string PlateiaPlataforma = "twitch";
    public List<string> Tocando = new();
    public readonly Dictionary<DateTime, double> HorasPorDia = new();      // Brasília date -> watched hours
    public readonly Dictionary<DateTime, double> MinutosPorSemana = new(); // week start -> minutes with the app open
    public DateTime? UltimoCheckin;
    public int Sequencia, Checkins;
    public string? Versao;
    public readonly List<Aviso> Avisos = new();
    public (int Tier, int Inscritos, DateTimeOffset Em)? Tier;
    public readonly List<DateTimeOffset> CodigosErrados = new();
    public readonly HashSet<string> CodigosResgatados = new();
    public readonly HashSet<DateTime> DiasAtivos = new();
}

public sealed class Aviso { public long Id; public string Tipo = "", Titulo = "", Texto = ""; public bool Lido; public DateTimeOffset Quando; }

public sealed class Sessao
{
    public string Id = Guid.NewGuid().ToString(), UserId = "", UserAgent = "", Refresh = "";
    public DateTimeOffset Criado = DateTimeOffset.UtcNow, Ultimo = DateTimeOffset.UtcNow;
    public bool Encerrada;
    public string? AparelhoId, AparelhoNome;
}

public sealed class Canal
{
    public string Login = "", Plataforma = "twitch";   // twitch (canais_twitch) or kick (channels)
    public string? DonoId, Categoria, Plano;
    public string? AvatarUrl => Plataforma == "twitch" ? Estado.Avatar(Login) : null;
    public bool AoVivo;
    public int Espectadores;
    public DateTimeOffset? AoVivoDesde, BoostedUntil;
    public DateTimeOffset CriadoEm = DateTimeOffset.UtcNow;
}

public sealed class Transacao { public long Id; public string UserId = "", Tipo = "", Descricao = ""; public int Valor, SaldoDepois; public DateTimeOffset Quando; }

public sealed class Tarefa
{
    public long Id;
    public string DonoId = "", Canal = "", Tipo = "follow";
    public int Recompensa, Vagas;
    public DateTimeOffset CriadaEm, ExpiraEm;
    public readonly List<(string UserId, string Apoio)> Feitas = new();
}

public sealed class EventoChat
{
    public long Id;
    public string Canal = "", Palavra = "";
    public int Recompensa;
    public DateTimeOffset Inicio, Fim;
    public readonly HashSet<string> Resgates = new();
}

/// <summary>A chat message sent through the app; Usada marks one already paid as a chat help.</summary>
public sealed class Mensagem { public string UserId = "", Plataforma = "", Canal = "", Texto = ""; public DateTimeOffset Quando; public bool Usada; }

public sealed class CodigoSeed { public string Codigo = ""; public int Usos, Usados, Creditos; }

public static class Estado
{
    public static readonly object Trava = new();                   // every request handler runs under lock(Trava)

    static readonly List<Usuario> _usuarios = new();
    public static IEnumerable<Usuario> Usuarios => _usuarios;
    public static readonly Dictionary<string, Perfil> Perfis = new();
    public static readonly List<Sessao> Sessoes = new();
    public static readonly Dictionary<string, (Sessao S, DateTimeOffset Expira)> Acessos = new();
    public static readonly List<Canal> Canais = new();
    public static readonly List<Transacao> Transacoes = new();
    public static readonly List<Tarefa> Tarefas = new();
    public static readonly List<EventoChat> Eventos = new();
    public static readonly List<Mensagem> Mensagens = new();
    public static readonly List<CodigoSeed> Convites = new(), Presentes = new();
    public static readonly HashSet<string> Admins = new(StringComparer.OrdinalIgnoreCase);
    public static readonly List<string> ErrosRecebidos = new();
    public static string TwitchClientId = "";
    public static string Endereco = "";                          // this stand-in's own base URL
    static long _ids;
    public static long NovoId() => ++_ids;

    public const int SaldoInicial = 480, CustoHora = 60, DuracaoAcesso = 3600;

    // ---------------------------------------------------------------- seed

    public static void Carregar(string arquivo)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(arquivo));
        var r = doc.RootElement;
        TwitchClientId = r.GetProperty("twitch_client_id").GetString() ?? "";
        foreach (var c in r.GetProperty("convites").EnumerateArray())
            Convites.Add(new CodigoSeed { Codigo = c.GetProperty("codigo").GetString()!, Usos = c.GetProperty("usos").GetInt32() });
        foreach (var c in r.GetProperty("presentes").EnumerateArray())
            Presentes.Add(new CodigoSeed { Codigo = c.GetProperty("codigo").GetString()!, Usos = c.GetProperty("usos").GetInt32(), Creditos = c.GetProperty("creditos").GetInt32() });
        foreach (var a in r.GetProperty("admins").EnumerateArray()) Admins.Add(a.GetString()!);
        var agora = DateTimeOffset.UtcNow;
        foreach (var (lista, plataforma) in new[] { ("canais_twitch", "twitch"), ("canais_kick", "kick") })
            foreach (var c in r.GetProperty(lista).EnumerateArray())
            {
                var aoVivo = c.GetProperty("ao_vivo").GetBoolean();
                var impulso = c.TryGetProperty("impulso_horas", out var h) ? h.GetInt32() : 0;
                Canais.Add(new Canal
                {
                    Login = c.GetProperty("login").GetString()!, Plataforma = plataforma, AoVivo = aoVivo,
                    Espectadores = c.GetProperty("espectadores").GetInt32(),
                    AoVivoDesde = aoVivo ? agora.AddMinutes(-c.GetProperty("no_ar_ha_minutos").GetInt32()) : null,
                    BoostedUntil = impulso > 0 ? agora.AddHours(impulso) : null,
                    Plano = c.GetProperty("plano").GetString(),
                    Categoria = c.TryGetProperty("categoria", out var cat) ? cat.GetString() : null,
                    CriadoEm = agora.AddMinutes(Canais.Count - 1000),
                });
            }
        // Members who already watched for hours (the battle pass counts them); they sign in with Twitch.
        foreach (var m in r.GetProperty("membros").EnumerateArray())
        {
            var login = m.GetProperty("twitch").GetString()!;
            var p = NovaConta(login + "@twitch.invalid", IdDe("twitch", login));
            p.U.Nome = p.U.TwitchLogin = login;
            p.U.HorasAssistidas = m.GetProperty("horas").GetDouble();
        }
        var e = r.GetProperty("evento_chat");
        Eventos.Add(new EventoChat
        {
            Id = NovoId(), Canal = e.GetProperty("canal").GetString()!, Palavra = e.GetProperty("palavra").GetString()!,
            Recompensa = e.GetProperty("recompensa").GetInt32(), Inicio = agora.AddMinutes(-1),
            Fim = agora.AddHours(e.GetProperty("horas").GetDouble()),
        });
    }

    // ---------------------------------------------------------------- accounts

    public static Perfil P(Usuario u) => Perfis[u.Id];

    /// <summary>A new account: 480 credits to start, its own referral code.</summary>
    public static Perfil NovaConta(string email, string? id = null)
    {
        if (id is null || Perfis.ContainsKey(id)) id = Guid.NewGuid().ToString();
        var u = new Usuario { Id = id, Email = email };
        var p = new Perfil { U = u };
        do p.CodigoIndicacao = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        while (Perfis.Values.Any(x => x.CodigoIndicacao == p.CodigoIndicacao));
        _usuarios.Add(u);
        Perfis[u.Id] = p;
        Lancar(u, SaldoInicial, "Créditos de boas-vindas", "invite_bonus");
        Avisar(u, "boas_vindas", "Bem-vindo ao ZenneLor", $"Sua conta começa com {SaldoInicial} créditos.");
        return p;
    }

    /// <summary>Account for an external sign-in (Twitch/Kick/Google): the id comes from provider and login.</summary>
    public static string IdDe(string provedor, string login) =>
        new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(provedor + ":" + login))[..16]).ToString();

    /// <summary>Login made from an OAuth code: prefix + its first 8 characters, lower-case, only [a-z0-9_].</summary>
    public static string LoginDoCodigo(string prefixo, string codigo) =>
        prefixo + new string(codigo[..Math.Min(8, codigo.Length)].ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>A Twitch account's picture: the blank placeholder this stand-in serves at /avatar/{login}.</summary>
    public static string Avatar(string login) => $"{Endereco}/avatar/{login}";

    public static string HashSenha(string sal, string senha) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sal + senha)));

    // ---------------------------------------------------------------- sessions and tokens

    public static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static (string Acesso, Sessao S) NovaSessao(Usuario u, string userAgent)
    {
        var s = new Sessao { UserId = u.Id, UserAgent = userAgent, Refresh = Token() };
        Sessoes.Add(s);
        return (NovoAcesso(s), s);
    }

    public static string NovoAcesso(Sessao s)
    {
        var t = Token();
        Acessos[t] = (s, DateTimeOffset.UtcNow.AddSeconds(DuracaoAcesso));
        return t;
    }

    /// <summary>User and session of a bearer token still valid, or nulls (anon key, unknown, expired, revoked).</summary>
    public static (Usuario? U, Sessao? S) DoPedido(HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return (null, null);
        if (!Acessos.TryGetValue(h[7..].Trim(), out var a) || a.Expira <= DateTimeOffset.UtcNow || a.S.Encerrada) return (null, null);
        a.S.Ultimo = DateTimeOffset.UtcNow;
        return (_usuarios.First(x => x.Id == a.S.UserId), a.S);
    }

    public static void Encerrar(Sessao s)
    {
        s.Encerrada = true;
        foreach (var t in Acessos.Where(a => a.Value.S == s).Select(a => a.Key).ToList()) Acessos.Remove(t);
    }

    // ---------------------------------------------------------------- credits, boost, notices

    /// <summary>Adds a credit_transactions row and changes Saldo; the type is guessed from the text.</summary>
    public static void Lancar(Usuario u, int valor, string descricao) =>
        Lancar(u, valor, descricao, descricao.StartsWith("Passe de Batalha") ? "battle_pass_reward"
            : descricao.StartsWith("Roleta") ? "wheel" : "casino");

    public static void Lancar(Usuario u, int valor, string descricao, string tipo)
    {
        u.Saldo += valor;
        Transacoes.Add(new Transacao { Id = NovoId(), UserId = u.Id, Tipo = tipo, Descricao = descricao, Valor = valor, SaldoDepois = u.Saldo, Quando = DateTimeOffset.UtcNow });
    }

    public static Canal? CanalDe(Usuario u) => u.TwitchLogin is null ? null : Canais.FirstOrDefault(c => c.Plataforma == "twitch" && c.Login == u.TwitchLogin);

    /// <summary>
    /// Extends u's boost by N hours (from now or from ImpulsoAte). While the channel is offline and
    /// no boost runs, the hours are kept as saved minutes that start when the live opens.
    /// </summary>
    public static void Impulsionar(Usuario u, int horas)
    {
        var agora = DateTime.UtcNow;
        if (CanalDe(u) is { AoVivo: true } || u.ImpulsoAte > agora)
            u.ImpulsoAte = (u.ImpulsoAte > agora ? u.ImpulsoAte.Value : agora).AddHours(horas);
        else
            P(u).GuardadoMinutos += horas * 60;
    }

    /// <summary>Starts saved minutes once the channel is live, and renews the boost for 1 h when auto-boost is on.</summary>
    public static void AtualizarImpulso(Usuario u)
    {
        var p = P(u);
        var agora = DateTime.UtcNow;
        if (CanalDe(u) is not { AoVivo: true } || u.ImpulsoAte > agora) return;
        if (p.GuardadoMinutos > 0)
        {
            u.ImpulsoAte = agora.AddMinutes(p.GuardadoMinutos);
            p.GuardadoMinutos = 0;
        }
        else if (p.AutoBoost && u.Saldo >= CustoHora)
        {
            Lancar(u, -CustoHora, "Impulso renovado automaticamente (1h)", "boost_spend");
            u.ImpulsoAte = agora.AddHours(1);
        }
    }

    public static void Avisar(Usuario u, string tipo, string titulo, string texto) =>
        P(u).Avisos.Add(new Aviso { Id = NovoId(), Tipo = tipo, Titulo = titulo, Texto = texto, Quando = DateTimeOffset.UtcNow });

    // ---------------------------------------------------------------- channels

    public static Usuario? Dono(Canal c) => c.DonoId is null ? null : _usuarios.FirstOrDefault(x => x.Id == c.DonoId);

    /// <summary>A user's channel follows its owner's boost and plan; a partner channel keeps the seed's.</summary>
    public static DateTimeOffset? ImpulsoDe(Canal c) =>
        Dono(c) is not { } d ? c.BoostedUntil : d.ImpulsoAte is { } ate ? new DateTimeOffset(ate, TimeSpan.Zero) : null;
    public static string PlanoDe(Canal c) => Dono(c)?.Plano ?? c.Plano ?? "ferro";
    public static bool Impulsionado(Canal c) => ImpulsoDe(c) > DateTimeOffset.UtcNow;

    /// <summary>Viewers: the channel's own count plus the app members told to play it in the last 10 minutes.</summary>
    public static int Plateia(Canal c) => Perfis.Values.Count(p => p.PlateiaEm > DateTimeOffset.UtcNow.AddMinutes(-10) && p.Tocando.Contains(c.Login));
    public static int Espectadores(Canal c) => c.AoVivo ? c.Espectadores + Plateia(c) : 0;

    /// <summary>Creates (or takes over) the channel row of a login that a user linked.</summary>
    public static void VincularCanal(Usuario u, string plataforma, string login)
    {
        foreach (var velho in Canais.Where(c => c.DonoId == u.Id && c.Plataforma == plataforma && c.Login != login)) velho.DonoId = null;
        var canal = Canais.FirstOrDefault(c => c.Plataforma == plataforma && c.Login == login);
        if (canal is null) Canais.Add(canal = new Canal { Login = login, Plataforma = plataforma });
        canal.DonoId = u.Id;
    }

    // ---------------------------------------------------------------- dates (days turn at midnight in Brasília, UTC-3)

    public static DateTime DiaBr(DateTimeOffset t) => DateTime.SpecifyKind(t.UtcDateTime.AddHours(-3).Date, DateTimeKind.Unspecified);
    public static DateTime HojeBr => DiaBr(DateTimeOffset.UtcNow);
    public static DateTime SemanaDe(DateTime dia) => dia.AddDays(-(((int)dia.DayOfWeek + 6) % 7));
    /// <summary>Midnight in Brasília of a Brasília date, as a UTC instant.</summary>
    public static DateTimeOffset InicioBr(DateTime dia) => new DateTimeOffset(dia, TimeSpan.FromHours(-3)).ToUniversalTime();
}

public static class Resposta
{
    static readonly JsonSerializerOptions Opcoes = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Erro(string codigo, int status = 400) =>
        Results.Json(new { code = "P0001", message = codigo }, Opcoes, statusCode: status);

    public static IResult Json(object? valor, int status = 200) =>
        valor is null ? Results.Content("null", "application/json", statusCode: status) : Results.Json(valor, Opcoes, statusCode: status);
}
