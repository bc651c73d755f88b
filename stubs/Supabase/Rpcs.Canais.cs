// Part of the stand-in for the Supabase backend: channel RPCs (plans, audience), chat (send, chat
// help, chat events), tasks, and the Twitch/Kick account links made from OAuth codes.
namespace StubSupabase;

public static partial class Rpcs
{
    // ---------------------------------------------------------------- channels

    static object Planos(string plataforma) =>
        Estado.Canais.Where(c => c.Plataforma == plataforma).Select(c => new { slug = c.Login, plan = Estado.PlanoDe(c) }).ToList();

    static int PesoPlano(string plano) => plano switch { "diamante" => 4, "ouro" => 3, "prata" => 2, _ => 1 };

    /// <summary>
    /// Watch room: the server picks which live boosted channels this viewer plays: those with the
    /// smallest app audience first, higher plans before lower, then the viewer's own order. The
    /// audience counts include this pick.
    /// </summary>
    static IResult PedirPlateia(Ctx x, string plataforma)
    {
        var quantos = (int)Math.Clamp(x.Num("quantos") ?? 0, 0, 20);
        var candidatos = x.Lista("canais") ?? x.Lista("ao_vivo") ?? [];
        var vivos = Estado.Canais.Where(c => c.Plataforma == plataforma && c.AoVivo && Estado.Impulsionado(c) && c.DonoId != x.U.Id).ToList();
        x.P.Tocando = [];
        var tocar = vivos
            .OrderBy(Estado.Plateia)
            .ThenByDescending(c => PesoPlano(Estado.PlanoDe(c)))
            .ThenBy(c => candidatos.IndexOf(c.Login) is var i and >= 0 ? i : int.MaxValue)
            .Take(quantos).Select(c => c.Login).ToList();
        (x.P.Tocando, x.P.PlateiaEm, x.P.Quantos, x.P.PlateiaPlataforma) = (tocar, DateTimeOffset.UtcNow, quantos, plataforma);
        return Ok(new { tocar, plateia = vivos.ToDictionary(c => c.Login, Estado.Plateia) });
    }

    static Canal? Canal(string plataforma, string? login) =>
        Estado.Canais.FirstOrDefault(c => c.Plataforma == plataforma && string.Equals(c.Login, login?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Logins of the user's own accounts: never paid for helping or invading themselves.</summary>
    static bool Proprio(Ctx x, string login) =>
        Estado.Canais.Any(c => c.DonoId == x.U.Id && c.Login == login) ||
        new[] { x.U.TwitchLogin, x.P.ApoioTwitch, x.P.KickPrincipal, x.P.KickApoio }.Contains(login);

    // ---------------------------------------------------------------- chat: sending, chat help, chat events

    /// <summary>
    /// Sends a chat message (Twitch through the support account, Kick through the main one) to a
    /// partner channel; kept so that chat help and chat events can check it was really sent. 6 a minute.
    /// </summary>
    static IResult EnviarChat(Ctx x, string plataforma, string? login, string? texto)
    {
        var twitch = plataforma == "twitch";
        if (x.P.Convite is null) return Erro("no_invite");
        if (twitch ? x.P.ApoioTwitch is null : x.P.KickPrincipal is null) return Erro(twitch ? "apoio_not_connected" : "not_connected");
        texto = texto?.Trim() ?? "";
        if (texto.Length == 0) return Erro("empty_message");
        if (Canal(plataforma, login) is not { } canal) return Erro("channel_not_found");
        var agora = DateTimeOffset.UtcNow;
        if (Estado.Mensagens.Count(m => m.UserId == x.U.Id && m.Quando > agora.AddMinutes(-1)) >= 6) return Erro("rate_limited");
        if (texto.Length > 500) return Erro(twitch ? "twitch_not_sent" : "kick_not_sent");
        Estado.Mensagens.Add(new Mensagem { UserId = x.U.Id, Plataforma = plataforma, Canal = canal.Login, Texto = texto, Quando = agora });
        return Ok(true);
    }

    static int AjudasPorDia(string plano) => plano switch { "diamante" => 30, "ouro" => 20, "prata" => 15, _ => 12 };

    /// <summary>
    /// Pays a chat help (AjudaNoChat page): 15 credits, 30 the first time in a channel; only partner
    /// channels live with boost, not your own; 30 minutes between paid helps in one channel; 12/15/20/30
    /// paid helps a day by plan (midnight in Brasília). Needs a message sent through the app in the
    /// last 10 minutes that has not been paid yet.
    /// </summary>
    static IResult AjudaNoChat(Ctx x, string plataforma, string? login)
    {
        if (Canal(plataforma, login) is not { } canal) return Erro("channel_not_found");
        if (Proprio(x, canal.Login)) return Erro("own_channel");
        if (!canal.AoVivo || !Estado.Impulsionado(canal)) return Erro("canal_sem_impulso");
        var agora = DateTimeOffset.UtcNow;
        var minhas = Estado.Mensagens.Where(m => m.UserId == x.U.Id && m.Plataforma == plataforma).ToList();
        var pagas = minhas.Where(m => m.Usada).ToList();
        if (pagas.Any(m => m.Canal == canal.Login && m.Quando > agora.AddMinutes(-30))) return Erro("cooldown");
        if (pagas.Count(m => m.Quando >= Estado.InicioBr(Estado.HojeBr)) >= AjudasPorDia(x.U.Plano)) return Erro("daily_cap");
        if (minhas.LastOrDefault(m => m.Canal == canal.Login && !m.Usada && m.Quando > agora.AddMinutes(-10)) is not { } msg) return Erro("sem_mensagem");
        var primeira = !pagas.Any(m => m.Canal == canal.Login);
        var creditos = primeira ? 30 : 15;
        msg.Usada = true;
        Estado.Lancar(x.U, creditos, $"Ajuda no chat de {canal.Login}" + (primeira ? " (primeira vez)" : ""), "chat_help");
        return Ok(new { credits = creditos, first_time = primeira, balance = x.U.Saldo });
    }

    static IResult EventosAtivos(Ctx x) => Ok(Estado.Eventos.Where(e => e.Fim > DateTimeOffset.UtcNow).OrderBy(e => e.Inicio).Select(e => new
    {
        id = e.Id, kick_slug = e.Canal, word = e.Palavra, reward = e.Recompensa, starts_at = e.Inicio, ends_at = e.Fim,
        already_claimed = e.Resgates.Contains(x.U.Id), participants = e.Resgates.Count,
        mode = (string?)null, rotation_minutes = (int?)null, rotation_size = 0,
    }));

    /// <summary>Chat invasion: paid once per event, while it runs, after the word went to that chat through the app.</summary>
    static IResult ResgatarEvento(Ctx x)
    {
        if (x.P.Convite is null) return Erro("no_invite");
        if (Estado.Eventos.FirstOrDefault(e => e.Id == x.Num("p_event_id")) is not { } ev) return Erro("event_not_found");
        if (Proprio(x, ev.Canal)) return Erro("own_channel");
        var agora = DateTimeOffset.UtcNow;
        if (agora < ev.Inicio || agora >= ev.Fim) return Erro("event_not_running");
        if (ev.Resgates.Contains(x.U.Id)) return Erro("already_claimed");
        if (!Estado.Mensagens.Any(m => m.UserId == x.U.Id && m.Canal == ev.Canal && m.Quando >= ev.Inicio && m.Texto.Contains(ev.Palavra, StringComparison.OrdinalIgnoreCase)))
            return Erro("sem_mensagem");
        ev.Resgates.Add(x.U.Id);
        Estado.Lancar(x.U, ev.Recompensa, $"Invasão de chat em {ev.Canal}", "chat_event");
        return Ok(x.U.Saldo);
    }

    // ---------------------------------------------------------------- tasks

    /// <summary>A paid follow/subscribe task on the creator's channel: reward 1–1000, 1–50 slots, 1–168 h.</summary>
    static IResult CriarTarefa(Ctx x)
    {
        var (recompensa, vagas, horas) = (x.Num("p_reward"), x.Num("p_max_slots"), x.Num("p_duration_hours"));
        var tipo = x.Txt("p_task_type") ?? x.Txt("kind");
        if (recompensa is not (>= 1 and <= 1000)) return Erro("invalid_reward");
        if (vagas is not (>= 1 and <= 50)) return Erro("invalid_slots");
        if (horas is not (>= 1 and <= 168)) return Erro("invalid_duration");
        if (tipo is not ("follow" or "subscribe")) return Erro("invalid_type");
        if (x.U.TwitchLogin is null) return Erro("no_linked_channel");
        var agora = DateTimeOffset.UtcNow;
        Estado.Tarefas.Add(new Tarefa
        {
            Id = Estado.NovoId(), DonoId = x.U.Id, Canal = x.U.TwitchLogin, Tipo = tipo, Recompensa = (int)recompensa,
            Vagas = (int)vagas, CriadaEm = agora, ExpiraEm = agora.AddHours((double)horas),
        });
        return Ok();
    }

    /// <summary>
    /// Completes a task with the support account and moves the reward from the creator to the doer.
    /// This stand-in has no Twitch to ask whether the follow happened, so a connected support account
    /// counts as following; one task per channel per support account.
    /// </summary>
    static IResult AceitarTarefa(Ctx x)
    {
        if (x.P.Convite is null) return Erro("no_invite");
        if (Estado.Tarefas.FirstOrDefault(t => t.Id == x.Num("p_task_id")) is not { } t) return Erro("task_not_found");
        if (t.DonoId == x.U.Id) return Erro("cannot_accept_own_task");
        if (t.ExpiraEm <= DateTimeOffset.UtcNow) return Erro("task_expired");
        if (t.Feitas.Count >= t.Vagas) return Erro("task_full");
        if (t.Feitas.Any(f => f.UserId == x.U.Id)) return Erro("already_completed");
        if (x.P.ApoioTwitch is not { } apoio) return Erro("apoio_not_connected");
        if (Estado.Tarefas.Any(o => o.Canal == t.Canal && o.Feitas.Any(f => f.Apoio == apoio))) return Erro("ja_fez_neste_canal");
        if (Dono(t).Saldo < t.Recompensa) return Erro("creator_insufficient_balance");
        Concluir(t, x.U, apoio);
        return Ok();
    }

    static Usuario Dono(Tarefa t) => Estado.Usuarios.First(u => u.Id == t.DonoId);

    /// <summary>Marks the task done by u and moves the reward from the creator to u.</summary>
    static void Concluir(Tarefa t, Usuario u, string apoio)
    {
        var dono = Dono(t);
        t.Feitas.Add((u.Id, apoio));
        var acao = t.Tipo == "subscribe" ? "se inscreveu em" : "seguiu";
        Estado.Lancar(dono, -t.Recompensa, $"Tarefa paga: {apoio} {acao} {t.Canal}", "task_payout");
        Estado.Lancar(u, t.Recompensa, $"Tarefa concluída: {acao} {t.Canal}", "task_reward");
        Estado.Avisar(dono, "tarefa", "Tarefa concluída", $"{apoio} {acao} o seu canal: -{t.Recompensa} créditos.");
    }

    /// <summary>The tasks u can take, in the order the dashboard lists them.</summary>
    static IEnumerable<Tarefa> Disponiveis(Usuario u)
    {
        var agora = DateTimeOffset.UtcNow;
        return Estado.Tarefas
            .Where(t => t.DonoId != u.Id && t.ExpiraEm > agora && t.Feitas.Count < t.Vagas && t.Feitas.All(f => f.UserId != u.Id))
            .OrderByDescending(t => t.Recompensa).ThenBy(t => t.ExpiraEm);
    }

    /// <summary>
    /// A free-task item: completes the first task u can take whose creator can pay it, without
    /// checking its objective. False when there is none.
    /// </summary>
    public static bool TarefaGratis(Usuario u)
    {
        if (Disponiveis(u).FirstOrDefault(t => Dono(t).Saldo >= t.Recompensa) is not { } t) return false;
        Concluir(t, u, Estado.P(u).ApoioTwitch ?? u.TwitchLogin ?? "");
        return true;
    }

    static IResult PainelTarefas(Ctx x)
    {
        var agora = DateTimeOffset.UtcNow;
        var minhas = Estado.Tarefas.Where(t => t.DonoId == x.U.Id).OrderByDescending(t => t.CriadaEm).ToList();
        var ativas = minhas.Where(t => t.ExpiraEm > agora).ToList();
        return Ok(new
        {
            available = Disponiveis(x.U)
                .Select(t => new
                {
                    id = t.Id, kick_slug = t.Canal, reward = t.Recompensa, slots_left = t.Vagas - t.Feitas.Count, expires_at = t.ExpiraEm,
                    creator_avatar_url = Canal("twitch", t.Canal)?.AvatarUrl, requirement = t.Tipo,
                }),
            mine = minhas.Select(t => new
            {
                id = t.Id, kick_slug = t.Canal, reward = t.Recompensa, slots_taken = t.Feitas.Count, max_slots = t.Vagas, expires_at = t.ExpiraEm,
                is_full = t.Feitas.Count >= t.Vagas, is_expired = t.ExpiraEm <= agora, requirement = t.Tipo,
            }),
            completed_count = Estado.Tarefas.Count(t => t.Feitas.Any(f => f.UserId == x.U.Id)),
            active_slots_taken = ativas.Sum(t => t.Feitas.Count),
            active_slots_total = ativas.Sum(t => t.Vagas),
        });
    }

    // ---------------------------------------------------------------- Twitch accounts (login = "tw_" + first 8 chars of the code)

    static object TwitchStatus(string? login, bool podeSeguir) => new
    {
        connected = login is not null, login, avatar = login is null ? null : Estado.Avatar(login), pode_seguir = podeSeguir,
    };

    /// <summary>Main account: becomes the user's channel. Support account: must differ from the main one.</summary>
    static IResult TwitchTrocar(Ctx x, bool apoio)
    {
        if (string.IsNullOrWhiteSpace(x.Txt("code"))) return Erro("twitch_rejected");
        var login = Estado.LoginDoCodigo("tw_", x.Txt("code")!);
        var outros = Estado.Perfis.Values.Where(p => p != x.P).ToList();
        // Another member's account, or the same account as main and support: refused with a code the
        // program's TwitchErros knows.
        if (outros.Any(p => p.U.TwitchLogin == login || p.ApoioTwitch == login)) return Erro("twitch_rejected");
        if (apoio)
        {
            if (login == x.U.TwitchLogin) return Erro("twitch_rejected");
            x.P.ApoioTwitch = login;
            return Ok(TwitchStatus(login, true));
        }
        if (login == x.P.ApoioTwitch) return Erro("twitch_rejected");
        x.U.TwitchLogin = login;
        Estado.VincularCanal(x.U, "twitch", login);
        return Ok(TwitchStatus(login, false));
    }

    // ---------------------------------------------------------------- Kick accounts (slug = "kk_" + first 8 chars of the code)

    static object KickStatus(string? slug, DateTimeOffset? em) => new
    {
        connected = slug is not null, kick_username = slug,
        kick_user_id = slug is null ? null : (long?)(BitConverter.ToUInt32(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(slug))) % 100_000_000),
        scope = slug is null ? null : "user:read channel:read chat:write",
        expires_at = em?.AddDays(60),
    };

    static IResult KickTrocar(Ctx x)
    {
        if (string.IsNullOrWhiteSpace(x.Txt("code"))) return Erro("kick_rejected");
        var slug = Estado.LoginDoCodigo("kk_", x.Txt("code")!);
        if (Estado.Perfis.Values.Any(p => p != x.P && p.KickPrincipal == slug)) return Erro("kick_em_outra_conta");
        if (Estado.Perfis.Values.Any(p => p.KickApoio == slug)) return Erro("kick_e_apoio");
        (x.P.KickPrincipal, x.P.KickPrincipalEm) = (slug, DateTimeOffset.UtcNow);
        return Ok(KickStatus(slug, x.P.KickPrincipalEm));
    }

    static IResult KickApoioTrocar(Ctx x)
    {
        if (string.IsNullOrWhiteSpace(x.Txt("p_code"))) return Erro("kick_rejected");
        if (x.P.KickPrincipal is null) return Erro("sem_principal");
        var slug = Estado.LoginDoCodigo("kk_", x.Txt("p_code")!);
        if (slug == x.P.KickPrincipal) return Erro("apoio_igual_principal");
        if (Estado.Perfis.Values.Any(p => p != x.P && (p.KickPrincipal == slug || p.KickApoio == slug))) return Erro("kick_em_outra_conta");
        (x.P.KickApoio, x.P.KickApoioEm) = (slug, DateTimeOffset.UtcNow);
        return Ok();
    }

    /// <summary>Links the authorized Kick account as the user's channel: ok, ja_vinculada (another user's), sem_autorizacao.</summary>
    static IResult VincularKick(Ctx x)
    {
        if (x.P.KickPrincipal is not { } slug) return Ok("sem_autorizacao");
        if (Canal("kick", slug) is { DonoId: { } dono } && dono != x.U.Id) return Ok("ja_vinculada");
        Estado.VincularCanal(x.U, "kick", slug);
        return Ok("ok");
    }
}
