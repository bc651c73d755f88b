// Part of the stand-in for the Supabase backend: the RPC dispatcher (POST /rest/v1/rpc/<name>) and
// the account RPCs (invites, referral, presence, sessions, notices, credits, check-in, rankings).
using System.Text.Json;

namespace StubSupabase;

/// <summary>One authenticated call: its arguments, the caller and the caller's session.</summary>
public sealed record Ctx(JsonElement C, Usuario U, Perfil P, Sessao S)
{
    public JsonElement? Campo(string nome) => C.ValueKind == JsonValueKind.Object && C.TryGetProperty(nome, out var v) ? v : null;
    public string? Txt(string nome) => Campo(nome) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    public long? Num(string nome) => Campo(nome) is { } v && (v.ValueKind == JsonValueKind.Number ? v.TryGetInt64(out var n) : v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out n)) ? n : null;
    public bool? Bool(string nome) => Campo(nome) is { ValueKind: JsonValueKind.True or JsonValueKind.False } v ? v.GetBoolean() : null;
    public List<string>? Lista(string nome) => Campo(nome) is { ValueKind: JsonValueKind.Array } v
        ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim().ToLowerInvariant()).ToList() : null;
}

public static partial class Rpcs
{
    static IResult Ok(object? valor = null) => Resposta.Json(valor);
    static IResult Erro(string codigo) => Resposta.Erro(codigo);

    /// <summary>Functions the publishable key may call (no user needed).</summary>
    static IResult? Anonima(string nome, JsonElement c, Usuario? u) => nome switch
    {
        "is_invite_code_valid" => Ok(Auth.ConviteValido(c.ValueKind == JsonValueKind.Object && c.TryGetProperty("code", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null)),
        "channel_plans" => Ok(Planos("kick")),
        "planos_twitch" => Ok(Planos("twitch")),
        "twitch_client_id" => Ok(Estado.TwitchClientId),
        "registrar_erro" => RegistrarErro(c, u),
        _ => null,
    };

    static readonly Dictionary<string, Func<Ctx, IResult>> Funcoes = new()
    {
        // invites and sign-up
        ["redeem_invite_code"] = x => Ok(ResgatarConvite(x.P, x.Txt("code"))),
        ["redeem_referral_code"] = x => Ok(Indicar(x.P, x.Txt("code"))),
        ["has_redeemed_invite"] = x => Ok(x.P.Convite is not null),
        ["resgatar_cadastro_pendente"] = CadastroPendente,
        ["registrar_acesso"] = x => { x.S.AparelhoId = x.Txt("p_aparelho_id"); x.S.AparelhoNome = x.Txt("p_aparelho_nome"); return Ok(); },
        // account
        ["get_account_summary"] = x => Ok(new
        {
            display_name = x.U.Nome, member_since = x.P.CriadoEm, active_days = x.P.DiasAtivos.Count,
            total_hours = Math.Round((decimal)x.U.HorasAssistidas, 2),
            hours_today = Math.Round((decimal)x.P.HorasPorDia.GetValueOrDefault(Estado.HojeBr), 2),
        }),
        ["update_display_name"] = x => x.Txt("p_name")?.Trim() is { Length: >= 1 and <= 40 } nome ? Ok(x.U.Nome = nome) : Erro("invalid_name"),
        ["registrar_atividade"] = RegistrarAtividade,
        ["pedir_reativacao"] = PedirReativacao,
        // presence
        ["check_not_banned"] = x => Ok(),
        ["heartbeat"] = Heartbeat,
        ["registrar_versao"] = x => { x.P.Versao = x.Txt("version"); return Ok(); },
        ["get_online_count"] = x => Ok(Online().Count()),
        ["get_meus_acessos"] = x => Ok(Estado.Sessoes
            .Where(s => s.UserId == x.U.Id && !s.Encerrada && s.Ultimo > DateTimeOffset.UtcNow.AddDays(-60))
            .OrderByDescending(s => s.Ultimo)
            .Select(s => new { id = s.Id, user_agent = s.UserAgent, criado = s.Criado, ultimo = s.Ultimo, atual = s == x.S })),
        ["encerrar_acesso"] = x =>
        {
            if (Estado.Sessoes.FirstOrDefault(s => s.Id == x.Txt("p_session_id") && s.UserId == x.U.Id && !s.Encerrada) is not { } s)
                return Erro("session_not_found");
            Estado.Encerrar(s);
            return Ok();
        },
        ["is_admin"] = x => Ok(Estado.Admins.Contains(x.U.Email)),
        ["get_resumo_creditos"] = ResumoCreditos,
        // notices
        ["get_meus_avisos"] = x => Ok(new
        {
            nao_lidos = x.P.Avisos.Count(a => !a.Lido),
            avisos = x.P.Avisos.OrderByDescending(a => a.Id).Take(50)
                .Select(a => new { id = a.Id, tipo = a.Tipo, titulo = a.Titulo, texto = a.Texto, lido = a.Lido, quando = a.Quando }),
        }),
        ["marcar_avisos_lidos"] = x => { x.P.Avisos.ForEach(a => a.Lido = true); return Ok(); },
        // credits
        ["meu_impulso"] = x => Ok(new
        {
            ao_vivo = Estado.CanalDe(x.U)?.AoVivo == true,
            ate = x.U.ImpulsoAte > DateTime.UtcNow ? new DateTimeOffset(x.U.ImpulsoAte.Value, TimeSpan.Zero) : (DateTimeOffset?)null,
            guardado_minutos = x.P.GuardadoMinutos,
        }),
        ["boost_channel"] = Impulso,
        ["resgatar_codigo"] = ResgatarCodigo,
        ["set_auto_boost"] = x => { x.P.AutoBoost = x.Bool("p_enabled") ?? false; return Ok(); },
        // check-in
        ["daily_checkin"] = Checkin,
        ["get_checkin_status"] = x => Ok(new[] { new { checked_in_today = x.P.UltimoCheckin == Estado.HojeBr, streak = Sequencia(x.P) } }),
        ["get_checkin_streak"] = x => Ok(Sequencia(x.P)),
        // referral, rankings, tiers
        ["get_referral_dashboard"] = x => Ok(new
        {
            my_code = x.P.CodigoIndicacao,
            entered_code = x.P.CodigoDigitado,
            referred = Estado.Perfis.Values.Where(p => p.IndicadoPor == x.U.Id).OrderByDescending(p => p.IndicadoEm).Select(p => new
            {
                slug = NomeDe(p.U), referred_at = p.IndicadoEm, hours = Math.Round((decimal)p.U.HorasAssistidas, 2),
                joined_credited = p.PagouEntrada, hours_credited = p.PagouHoras, purchase_credited = p.PagouCompra,
            }),
        }),
        ["get_leaderboard"] = x => Ok(Estado.Perfis.Values.Where(p => p.Convite is not null).OrderByDescending(p => p.U.HorasAssistidas).Select(p => new
        {
            user_id = p.U.Id, display_name = p.U.Nome, kick_slug = CanalDoMembro(p.U), avatar_url = AvatarDe(p.U),
            total_hours = Math.Round((decimal)p.U.HorasAssistidas, 2),
            ranking_hours = Math.Round((decimal)p.MinutosPorSemana.GetValueOrDefault(SemanaAtual) / 60, 2),
            referral_count = Estado.Perfis.Values.Count(q => q.IndicadoPor == p.U.Id),
            pass_tier = Math.Min(100, (int)(p.U.HorasAssistidas / 2) + 1),
            checkin_count = p.Checkins,
        })),
        ["get_ranking_apoio"] = x => Ok(Temporada(false)),
        ["get_ranking_indicacao"] = x => Ok(Temporada(true)),
        ["get_hall_da_fama"] = x => Ok(Hall()),
        ["get_minha_jornada"] = Jornada,
        ["get_ranking_movimento"] = x => Ok(Movimento()),
        ["meu_tier"] = x => Ok(Tier(x, x.P.Tier is not { } t || t.Em < DateTimeOffset.UtcNow.AddDays(-1))),
        ["atualizar_meu_tier"] = x => Ok(Tier(x, true)),
        ["estimativa_impulso"] = Estimativa,
        // channels, chat, tasks and linked accounts: Rpcs.Canais.cs
        ["pedir_plateia"] = x => PedirPlateia(x, "kick"),
        ["pedir_plateia_twitch"] = x => PedirPlateia(x, "twitch"),
        ["get_active_chat_events"] = EventosAtivos,
        ["claim_chat_event"] = ResgatarEvento,
        ["twitch_send_chat"] = x => EnviarChat(x, "twitch", x.Txt("p_channel_login"), x.Txt("p_message")),
        ["kick_send_chat"] = x => EnviarChat(x, "kick", x.Txt("slug"), x.Txt("content")),
        ["claim_chat_help_twitch"] = x => AjudaNoChat(x, "twitch", x.Txt("p_twitch_login")),
        ["claim_chat_help"] = x => AjudaNoChat(x, "kick", x.Txt("p_slug")),
        ["create_task"] = CriarTarefa,
        ["accept_task"] = AceitarTarefa,
        ["get_tasks_dashboard"] = PainelTarefas,
        ["twitch_oauth_status"] = x => Ok(TwitchStatus(x.U.TwitchLogin, false)),
        ["twitch_apoio_status"] = x => Ok(TwitchStatus(x.P.ApoioTwitch, x.P.ApoioTwitch is not null)),
        ["twitch_oauth_exchange"] = x => TwitchTrocar(x, false),
        ["twitch_apoio_exchange"] = x => TwitchTrocar(x, true),
        ["kick_oauth_status"] = x => Ok(KickStatus(x.P.KickPrincipal, x.P.KickPrincipalEm)),
        ["kick_apoio_status"] = x => Ok(KickStatus(x.P.KickApoio, x.P.KickApoioEm)),
        ["kick_oauth_exchange"] = KickTrocar,
        ["kick_apoio_exchange"] = KickApoioTrocar,
        ["remover_kick_apoio"] = x => { x.P.KickApoio = null; x.P.KickApoioEm = null; return Ok(); },
        ["vincular_kick_autorizado"] = VincularKick,
    };

    /// <summary>
    /// The route wraps this call in the single state lock (see ComCorpo), so every RPC runs one at
    /// a time against shared in-memory state. PostgREST instead runs requests concurrently, each in
    /// its own database transaction.
    /// </summary>
    public static IResult Chamar(string nome, JsonElement c, HttpRequest r)
    {
        var (u, s) = Estado.DoPedido(r);
        if (Anonima(nome, c, u) is { } anon) return anon;
        if (!Funcoes.ContainsKey(nome) && !Jogos.Atende(nome))
            return Resposta.Json(new { code = "PGRST202", message = $"Could not find the function public.{nome} in the schema cache" }, 404);
        if (u is null || s is null) return Resposta.Erro("not_authenticated", 401);
        Estado.AtualizarImpulso(u);
        if (Jogos.Atende(nome)) return Jogos.Chamar(nome, c, u);
        return Funcoes[nome](new Ctx(c, u, Estado.P(u), s));
    }

    // ---------------------------------------------------------------- invites and referral

    /// <summary>Attaches an invite: a seed code uses one of its uses; a member's code also makes them the referrer.</summary>
    static bool ResgatarConvite(Perfil p, string? codigo)
    {
        if (p.Convite is not null) return true;
        if (!Auth.ConviteValido(codigo)) return false;
        codigo = codigo!.Trim();
        if (Estado.Convites.FirstOrDefault(c => string.Equals(c.Codigo, codigo, StringComparison.OrdinalIgnoreCase)) is { } seed)
            seed.Usados++;
        else
            Indicar(p, codigo);
        p.Convite = codigo;
        p.UltimaAtividade = DateTimeOffset.UtcNow;
        return true;
    }

    /// <summary>Records the referrer once: inviter +60, invitee +120 (Indicacao page).</summary>
    static bool Indicar(Perfil p, string? codigo)
    {
        var quem = Estado.Perfis.Values.FirstOrDefault(q => string.Equals(q.CodigoIndicacao, codigo?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (quem is null || quem == p || p.IndicadoPor is not null) return false;
        p.IndicadoPor = quem.U.Id;
        p.CodigoDigitado = quem.CodigoIndicacao;
        p.IndicadoEm = DateTimeOffset.UtcNow;
        p.PagouEntrada = true;
        Estado.Lancar(quem.U, 60, $"Indicação: {NomeDe(p.U)} entrou com seu código", "referral_join");
        Estado.Lancar(p.U, 120, "Bônus por entrar com um convite de membro", "referral_join");
        Estado.Avisar(quem.U, "indicacao", "Nova indicação", $"{NomeDe(p.U)} entrou com o seu código: +60 créditos.");
        return true;
    }

    /// <summary>Referral milestones after sign-up: 120 h watched (+60 / +100) and Diamante (+100), once each.</summary>
    static void MarcosIndicacao(Perfil p)
    {
        if (p.IndicadoPor is null || Estado.Usuarios.FirstOrDefault(x => x.Id == p.IndicadoPor) is not { } quem) return;
        if (!p.PagouHoras && p.U.HorasAssistidas >= 120)
        {
            p.PagouHoras = true;
            Estado.Lancar(quem, 60, $"Indicação: {NomeDe(p.U)} completou 120 horas", "referral_milestone");
            Estado.Lancar(p.U, 100, "Indicação: você completou 120 horas", "referral_milestone");
        }
        if (!p.PagouCompra && p.U.Plano == "diamante")
        {
            p.PagouCompra = true;
            Estado.Lancar(quem, 100, $"Indicação: {NomeDe(p.U)} assinou o Diamante", "referral_milestone");
        }
    }

    /// <summary>Applies the codes sent in the sign-up metadata that were not redeemed yet.</summary>
    static IResult CadastroPendente(Ctx x)
    {
        if (x.P.Metadados is { ValueKind: JsonValueKind.Object } m)
        {
            if (m.TryGetProperty("invite_code", out var i) && i.ValueKind == JsonValueKind.String) ResgatarConvite(x.P, i.GetString());
            if (m.TryGetProperty("referred_by_code", out var r) && r.ValueKind == JsonValueKind.String) Indicar(x.P, r.GetString());
        }
        return Ok(x.P.Convite is not null);
    }

    static string NomeDe(Usuario u) => u.Nome ?? u.TwitchLogin ?? u.Email.Split('@')[0];
    static string? CanalDoMembro(Usuario u) => u.TwitchLogin ?? Estado.Canais.FirstOrDefault(c => c.DonoId == u.Id)?.Login;
    static string? AvatarDe(Usuario u) => Estado.Canais.FirstOrDefault(c => c.DonoId == u.Id && c.AvatarUrl is not null)?.AvatarUrl;

    // ---------------------------------------------------------------- activity, pause, presence

    /// <summary>More than 7 days without use pauses the account (ContaPausada) until reactivated.</summary>
    static IResult RegistrarAtividade(Ctx x)
    {
        var agora = DateTimeOffset.UtcNow;
        if (x.P.Convite is not null && x.P.UltimaAtividade < agora.AddDays(-7)) x.P.Pausada = true;
        x.P.UltimaAtividade = agora;
        x.P.DiasAtivos.Add(Estado.HojeBr);
        return Ok(new { inativo = x.P.Pausada, email = x.U.Email });
    }

    /// <summary>No mail leaves this machine: the reactivation is logged and applied at once.</summary>
    static IResult PedirReativacao(Ctx x)
    {
        var email = x.Txt("email")?.Trim() ?? "";
        var agora = DateTimeOffset.UtcNow;
        if (email.Split('@') is not [{ Length: > 0 }, { Length: > 2 } dominio] || !dominio.Contains('.')) return Erro("email_invalido");
        if (x.P.Convite is null) return Erro("no_invite");
        if (!x.P.Pausada) return Erro("conta_ativa");
        if (x.P.PedidosReativacao.Count(t => t > agora.AddHours(-1)) >= 3) return Erro("muitos_pedidos");
        x.P.PedidosReativacao.Add(agora);
        Console.WriteLine($"[reativacao] e-mail de reativação para {email} (conta {x.U.Id})");
        x.P.Pausada = false;
        return Ok();
    }

    static IEnumerable<Perfil> Online() => Estado.Perfis.Values.Where(p => p.UltimoHeartbeat > DateTimeOffset.UtcNow.AddMinutes(-2));

    /// <summary>
    /// Each minute online counts 1 ranking point; while the app plays lives (an audience request in
    /// the last 10 minutes) the time also counts as watched hours and earns the plan's hourly credit
    /// (10/20/30/45), scaled by min(lives, live channels)/min(10, live channels). Credit is paid per
    /// full hour watched.
    /// </summary>
    static IResult Heartbeat(Ctx x)
    {
        var (p, u) = (x.P, x.U);
        var agora = DateTimeOffset.UtcNow;
        var dt = p.UltimoHeartbeat is { } antes && agora - antes < TimeSpan.FromMinutes(5) ? Math.Min((agora - antes).TotalSeconds, 90) : 0;
        p.UltimoHeartbeat = agora;
        p.DiasAtivos.Add(Estado.HojeBr);
        if (p.Convite is null || p.Pausada || dt <= 0) return Ok();
        p.MinutosPorSemana[SemanaAtual] = p.MinutosPorSemana.GetValueOrDefault(SemanaAtual) + dt / 60;
        if (!(p.PlateiaEm > agora.AddMinutes(-10)) || p.Quantos <= 0) return Ok();

        var horas = dt / 3600;
        u.HorasAssistidas += horas;
        p.HorasPorDia[Estado.HojeBr] = p.HorasPorDia.GetValueOrDefault(Estado.HojeBr) + horas;
        var noAr = Estado.Canais.Count(c => c.Plataforma == p.PlateiaPlataforma && c.AoVivo && Estado.Impulsionado(c) && c.DonoId != u.Id);
        var parte = noAr == 0 ? 1 : (double)Math.Min(p.Quantos, noAr) / Math.Min(10, noAr);
        p.CreditoFracao += CreditosPorHora(u.Plano) * parte * horas;
        p.HorasSemPagar += horas;
        if (p.HorasSemPagar >= 1 && (int)p.CreditoFracao is > 0 and var inteiro)
        {
            p.HorasSemPagar -= 1;
            p.CreditoFracao -= inteiro;
            Estado.Lancar(u, inteiro, "Hora online assistindo às lives", "hourly_credit");
        }
        MarcosIndicacao(p);
        return Ok();
    }

    static int CreditosPorHora(string plano) => plano switch { "diamante" => 45, "ouro" => 30, "prata" => 20, _ => 10 };

    static IResult RegistrarErro(JsonElement c, Usuario? u)
    {
        string? T(string n) => c.ValueKind == JsonValueKind.Object && c.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var linha = $"{DateTimeOffset.UtcNow:o} {u?.Id ?? "anon"} {T("p_origem")} {T("p_versao")} {T("p_onde")}: {T("p_mensagem")}";
        Estado.ErrosRecebidos.Add(linha);
        if (Estado.ErrosRecebidos.Count > 500) Estado.ErrosRecebidos.RemoveAt(0);
        Console.WriteLine("[registrar_erro] " + linha);
        return Ok();
    }

    // ---------------------------------------------------------------- credits

    /// <summary>Income and spending over 1 day (hourly buckets) or 7/30 days (daily buckets).</summary>
    static IResult ResumoCreditos(Ctx x)
    {
        var dias = (int)(x.Num("p_dias") ?? 7);
        if (dias is not (1 or 7 or 30)) return Erro("invalid_days");
        var agora = DateTimeOffset.UtcNow;
        var porHora = dias == 1;
        var inicio = porHora ? new DateTimeOffset(agora.Year, agora.Month, agora.Day, agora.Hour, 0, 0, TimeSpan.Zero).AddHours(-23) : Estado.InicioBr(Estado.HojeBr.AddDays(1 - dias));
        var linhas = Estado.Transacoes.Where(t => t.UserId == x.U.Id && t.Quando >= inicio).ToList();
        var serie = Enumerable.Range(0, porHora ? 24 : dias).Select(i =>
        {
            var de = porHora ? inicio.AddHours(i) : Estado.InicioBr(Estado.HojeBr.AddDays(1 - dias + i));
            var ate = porHora ? de.AddHours(1) : de.AddDays(1);
            var no = linhas.Where(t => t.Quando >= de && t.Quando < ate).ToList();
            return new { t = de, ganhos = no.Where(t => t.Valor > 0).Sum(t => t.Valor), gastos = -no.Where(t => t.Valor < 0).Sum(t => t.Valor) };
        }).ToList();
        return Ok(new
        {
            unidade = porHora ? "hour" : "day",
            ganhos = linhas.Where(t => t.Valor > 0).Sum(t => t.Valor),
            gastos = -linhas.Where(t => t.Valor < 0).Sum(t => t.Valor),
            serie,
            por_tipo = linhas.GroupBy(t => t.Tipo).Select(g => new { tipo = g.Key, total = g.Sum(t => t.Valor) }).OrderByDescending(f => Math.Abs(f.total)),
        });
    }

    /// <summary>Boost: 60 credits per hour, 1–24 h, on the linked channel.</summary>
    static IResult Impulso(Ctx x)
    {
        var horas = x.Num("p_hours");
        if (horas is not (>= 1 and <= 24)) return Erro("invalid_hours");
        if (Estado.CanalDe(x.U) is null) return Erro("no_linked_channel");
        var custo = (int)horas * Estado.CustoHora;
        if (x.U.Saldo < custo) return Erro("insufficient_balance");
        Estado.Lancar(x.U, -custo, $"Impulso de {horas}h no canal {x.U.TwitchLogin}", "boost_spend");
        Estado.Impulsionar(x.U, (int)horas);
        return Ok(x.U.Saldo);
    }

    /// <summary>Gift codes from the seed: one use per account, limited uses, 5 wrong tries an hour.</summary>
    static IResult ResgatarCodigo(Ctx x)
    {
        var agora = DateTimeOffset.UtcNow;
        x.P.CodigosErrados.RemoveAll(t => t < agora.AddHours(-1));
        if (x.P.CodigosErrados.Count >= 5) return Erro("too_many_attempts");
        if (x.P.Convite is null) return Erro("no_invite");
        var codigo = x.Txt("p_code")?.Trim() ?? "";
        var c = Estado.Presentes.FirstOrDefault(p => string.Equals(p.Codigo, codigo, StringComparison.OrdinalIgnoreCase));
        if (c is null)
        {
            x.P.CodigosErrados.Add(agora);
            return Erro("invalid_code");
        }
        if (x.P.CodigosResgatados.Contains(c.Codigo)) return Erro("already_redeemed");
        if (c.Usados >= c.Usos) return Erro("code_used_up");
        c.Usados++;
        x.P.CodigosResgatados.Add(c.Codigo);
        Estado.Lancar(x.U, c.Creditos, $"Código {c.Codigo} resgatado", "gift_code");
        return Ok(new { creditos = c.Creditos, saldo = x.U.Saldo });
    }

    // ---------------------------------------------------------------- check-in: 5 × min(streak, 30)

    internal static int Sequencia(Perfil p) => p.UltimoCheckin >= Estado.HojeBr.AddDays(-1) ? p.Sequencia : 0;

    static IResult Checkin(Ctx x)
    {
        var hoje = Estado.HojeBr;
        if (x.P.UltimoCheckin == hoje) return Erro("already_checked_in");
        x.P.Sequencia = x.P.UltimoCheckin == hoje.AddDays(-1) ? x.P.Sequencia + 1 : 1;
        x.P.UltimoCheckin = hoje;
        x.P.Checkins++;
        var creditos = 5 * Math.Min(x.P.Sequencia, 30);
        Estado.Lancar(x.U, creditos, $"Check-in diário (dia {x.P.Sequencia} seguido)", "daily_checkin");
        return Ok(new { streak = x.P.Sequencia, credits = creditos, balance = x.U.Saldo });
    }

    // ---------------------------------------------------------------- seasons: weekly support, monthly referral

    static DateTime SemanaAtual => Estado.SemanaDe(Estado.HojeBr);
    static DateTime MesDe(DateTime dia) => new(dia.Year, dia.Month, 1);
    static readonly int[] Premios = [500, 300, 150];
    static readonly HashSet<DateTime> SemanasPagas = new(), MesesPagos = new();

    /// <summary>Points of a period: minutes online in the week, or members referred in the month.</summary>
    static List<(Perfil P, int Pontos)> Pontuacao(bool indicacao, DateTime periodo) =>
        Estado.Perfis.Values
            .Select(p => (p, indicacao
                ? Estado.Perfis.Values.Count(q => q.IndicadoPor == p.U.Id && q.IndicadoEm is { } em && MesDe(Estado.DiaBr(em)) == periodo)
                : (int)p.MinutosPorSemana.GetValueOrDefault(periodo)))
            .Where(t => t.Item2 > 0).OrderByDescending(t => t.Item2).ThenBy(t => t.p.CriadoEm).ToList();

    /// <summary>Pays the top 3 of every period that has closed ("pago automaticamente quando fecha").</summary>
    static void FecharPeriodos()
    {
        var semanas = Estado.Perfis.Values.SelectMany(p => p.MinutosPorSemana.Keys).Where(s => s < SemanaAtual);
        var meses = Estado.Perfis.Values.Where(p => p.IndicadoEm is not null).Select(p => MesDe(Estado.DiaBr(p.IndicadoEm!.Value))).Where(m => m < MesDe(Estado.HojeBr));
        foreach (var (periodo, indicacao) in semanas.Distinct().Select(s => (s, false)).Concat(meses.Distinct().Select(m => (m, true))).ToList())
        {
            if (!(indicacao ? MesesPagos : SemanasPagas).Add(periodo)) continue;
            foreach (var (t, i) in Pontuacao(indicacao, periodo).Take(3).Select((t, i) => (t, i)))
            {
                Estado.Lancar(t.P.U, Premios[i], $"Prêmio do ranking ({i + 1}º lugar)", "ranking_premio");
                Estado.Avisar(t.P.U, "ranking", "Prêmio do ranking", $"Você ficou em {i + 1}º e ganhou {Premios[i]} créditos.");
            }
        }
    }

    static object Membro(Perfil p, int pontos) => new
    {
        user_id = p.U.Id, nome = p.U.Nome, kick_slug = CanalDoMembro(p.U), avatar_url = AvatarDe(p.U),
        plano = p.U.Plano, pontos, tier = CalcularTier(p.U).Tier,
    };

    static object Temporada(bool indicacao)
    {
        FecharPeriodos();
        var periodo = indicacao ? MesDe(Estado.HojeBr) : SemanaAtual;
        var lista = Pontuacao(indicacao, periodo);
        var novos = Estado.Perfis.Values.Where(q => q.IndicadoEm is { } em && MesDe(Estado.DiaBr(em)) == periodo).ToList();
        return new
        {
            inicio = Estado.InicioBr(periodo),
            fim = Estado.InicioBr(indicacao ? periodo.AddMonths(1) : periodo.AddDays(7)),
            competindo = lista.Count(t => t.P.U.Plano != "ferro"),
            horas = (int)(Estado.Perfis.Values.Sum(p => p.MinutosPorSemana.GetValueOrDefault(SemanaAtual)) / 60),
            indicando = novos.Select(q => q.IndicadoPor).Distinct().Count(),
            novos = novos.Count,
            assinaram = novos.Count(q => q.U.Plano != "ferro"),
            premios = Premios,
            membros = lista.Select(t => Membro(t.P, t.Pontos)),
        };
    }

    static object Hall()
    {
        FecharPeriodos();
        var semanas = Estado.Perfis.Values.SelectMany(p => p.MinutosPorSemana.Keys).Distinct().Order().ToList();
        var campeoes = new List<(DateTime Semana, Perfil P, int Pontos, int Sequencia, bool Recorde)>();
        var maiorSequencia = 0;
        foreach (var s in semanas)
        {
            var (p, pontos) = Pontuacao(false, s).FirstOrDefault();
            if (p is null) continue;
            var seq = campeoes.Count > 0 && campeoes[^1].P == p && campeoes[^1].Semana == s.AddDays(-7) ? campeoes[^1].Sequencia + 1 : 1;
            campeoes.Add((s, p, pontos, seq, seq > 1 && seq > maiorSequencia));
            maiorSequencia = Math.Max(maiorSequencia, seq);
        }
        var todas = semanas.SelectMany(s => Pontuacao(false, s).Select(t => (Semana: s, t.P, t.Pontos))).ToList();
        var top3 = semanas.Where(s => s < SemanaAtual).SelectMany(s => Pontuacao(false, s).Take(3)).GroupBy(t => t.P).MaxBy(g => g.Count());
        var meses = Estado.Perfis.Values.Where(q => q.IndicadoEm is not null && q.U.Plano != "ferro")
            .GroupBy(q => (q.IndicadoPor, Mes: MesDe(Estado.DiaBr(q.IndicadoEm!.Value)))).MaxBy(g => g.Count());
        object Recorde(Usuario? u, int pontos, int quantidade, DateTime? semana, DateTime? mes) =>
            new { user_id = u?.Id, nome = u?.Nome, kick_slug = u is null ? null : CanalDoMembro(u), pontos, quantidade, semana, mes };
        return new
        {
            semanas = campeoes.TakeLast(6).Reverse().Select(c => new
            {
                user_id = c.P.U.Id, nome = c.P.U.Nome, kick_slug = CanalDoMembro(c.P.U), avatar_url = AvatarDe(c.P.U),
                semana = c.Semana, pontos = c.Pontos, em_andamento = c.Semana == SemanaAtual, sequencia = c.Sequencia, recorde = c.Recorde,
            }),
            maior_semana = todas.Count == 0 ? null : todas.MaxBy(t => t.Pontos) is var m ? Recorde(m.P.U, m.Pontos, 0, m.Semana, null) : null,
            mais_top3 = top3 is null ? null : Recorde(top3.Key.U, 0, top3.Count(), null, null),
            mais_indicacoes = meses is null ? null : Recorde(Estado.Usuarios.FirstOrDefault(u => u.Id == meses.Key.IndicadoPor), 0, meses.Count(), null, meses.Key.Mes),
        };
    }

    static readonly Dictionary<DateTime, Dictionary<string, int>> Posicoes = new();

    /// <summary>Yesterday's support-ranking positions (the last ones seen yesterday); today's are kept for tomorrow.</summary>
    static Dictionary<string, int> Movimento()
    {
        Posicoes[Estado.HojeBr] = Pontuacao(false, SemanaAtual).Select((t, i) => (t.P.U.Id, i + 1)).ToDictionary();
        return Posicoes.GetValueOrDefault(Estado.HojeBr.AddDays(-1)) ?? new();
    }

    static IResult Jornada(Ctx x)
    {
        var hoje = Estado.HojeBr;
        var dias = x.P.DiasAtivos;
        int seq = 0, maior = 0, corrida = 0;
        DateTime? anterior = null;
        foreach (var d in dias.Order())
        {
            corrida = anterior == d.AddDays(-1) ? corrida + 1 : 1;
            maior = Math.Max(maior, corrida);
            anterior = d;
        }
        for (var d = dias.Contains(hoje) ? hoje : hoje.AddDays(-1); dias.Contains(d); d = d.AddDays(-1)) seq++;
        return Ok(new
        {
            dias = dias.Count, ativo_hoje = dias.Contains(hoje), sequencia = seq, maior_sequencia = maior,
            ultimos7 = Enumerable.Range(0, 7).Select(i => dias.Contains(hoje.AddDays(i - 6))),
            desde = dias.Count == 0 ? (DateTime?)null : dias.Min(),
            horas_mes = (int)x.P.HorasPorDia.Where(h => MesDe(h.Key) == MesDe(hoje)).Sum(h => h.Value),
        });
    }

    // ---------------------------------------------------------------- streamer tier: followers the app brought

    /// <summary>Tier by followers (support accounts that completed a task on the user's channel): 0 / 10 (+5) / 50 (+15).</summary>
    static (int Tier, int Inscritos) CalcularTier(Usuario u)
    {
        var meus = Estado.Canais.Where(c => c.DonoId == u.Id).Select(c => c.Login).ToHashSet();
        var inscritos = Estado.Tarefas.Where(t => meus.Contains(t.Canal)).SelectMany(t => t.Feitas.Select(f => f.Apoio)).Distinct().Count();
        return (inscritos >= 50 ? 3 : inscritos >= 10 ? 2 : 1, inscritos);
    }

    static object Tier(Ctx x, bool recalcular)
    {
        if (recalcular || x.P.Tier is null)
        {
            var (tier, inscritos) = CalcularTier(x.U);
            x.P.Tier = (tier, inscritos, DateTimeOffset.UtcNow);
        }
        var t = x.P.Tier!.Value;
        return new
        {
            tier = t.Tier, inscritos = t.Inscritos, bonus = t.Tier switch { 3 => 15, 2 => 5, _ => 0 },
            atualizado_em = t.Em, tem_kick = Estado.Canais.Any(c => c.DonoId == x.U.Id && c.Plataforma == "kick"),
        };
    }

    /// <summary>Audience estimate for a boost: the lives members online are playing, shared among the boosted live channels plus one.</summary>
    static IResult Estimativa(Ctx x)
    {
        var online = Online().ToList();
        var aoVivo = Estado.Canais.Count(c => c.Plataforma == "twitch" && c.AoVivo);
        var impulsionados = Estado.Canais.Count(c => c.Plataforma == "twitch" && c.AoVivo && Estado.Impulsionado(c));
        var lugares = online.Where(p => p.PlateiaEm > DateTimeOffset.UtcNow.AddMinutes(-10)).Sum(p => p.Quantos);
        return Ok(new { online = online.Count, ao_vivo = aoVivo, estimativa = Math.Min(online.Count, (int)Math.Round((double)lugares / (impulsionados + 1))) });
    }
}
