// Part of the stand-in for the Supabase backend: the casino (slots, crash, mines, prize wheel),
// shop (manual Pix orders, which stay unpaid), inventory, battle pass, frames and cosmetics RPCs.
// In-memory state per user id; the core runs every call under lock(Estado.Trava).
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace StubSupabase;

public static class Jogos
{
    static readonly HashSet<string> Nomes =
    [
        "casino_today", "play_slots", "crash_state", "crash_bet", "crash_cashout", "mines_start", "mines_reveal",
        "mines_cashout", "get_wheel_status", "spin_wheel", "get_inventory", "redeem_inventory_item",
        "get_my_subscription", "get_my_order", "get_order_status", "create_manual_order", "claim_manual_order",
        "cancel_manual_order", "get_battle_pass_status", "claim_battle_pass_tier", "claim_all_battle_pass_tiers",
        "claim_premium_battle_pass_tier", "claim_all_premium_battle_pass_tiers", "get_my_frames",
        "get_equipped_frame", "equip_frame", "claim_frame", "claim_apoio_frames", "get_meus_cosmeticos",
        "get_cosmeticos_publicos",
    ];

    public static bool Atende(string rpc) => Nomes.Contains(rpc);

    /// <summary>
    /// An rpc name outside the switch gets a 404 with an empty body here, whereas PostgREST answers
    /// an unknown function with a 404 that carries a JSON error object.
    /// </summary>
    public static IResult Chamar(string rpc, JsonElement corpo, Usuario u) => rpc switch
    {
        "casino_today" => Json(new { rounds = Hoje(u).Rounds, wagered = Hoje(u).Wagered, net = Hoje(u).Net, loss_limit = LimitePerda }),
        "play_slots" => Slots(corpo, u),
        "crash_state" => Json(EstadoCrash(u, DateTime.UtcNow)),
        "crash_bet" => CrashAposta(corpo, u),
        "crash_cashout" => CrashRetirar(u),
        "mines_start" => MinasComecar(corpo, u),
        "mines_reveal" => MinasAbrir(corpo, u),
        "mines_cashout" => MinasSair(corpo, u),
        "get_wheel_status" => Json(StatusRoleta(u)),
        "spin_wheel" => Girar(corpo, u),
        "get_inventory" => Json(ItensDe(u).OrderByDescending(i => i.Id).Select(ItemJson)),
        "redeem_inventory_item" => Usar(corpo, u),
        "get_my_subscription" => Json(new { plan = u.Plano, plan_name = Planos.GetValueOrDefault(u.Plano).Nome ?? u.Plano, price = Planos.GetValueOrDefault(u.Plano).Preco, status = "active", current_period_end = (DateTime?)null, since = (DateTimeOffset?)null }),
        "get_my_order" => Json(PedidoAberto(u) is { } p ? PedidoJson(p) : null),
        "get_order_status" => Json(PedidosDe(u).FirstOrDefault(p => p.Id == Num(corpo, "p_order_id"))?.Status),
        "create_manual_order" => CriarPedido(corpo, u),
        "claim_manual_order" => AvisarPedido(u),
        "cancel_manual_order" => CancelarPedido(u),
        "get_battle_pass_status" => Json(new { has_premium = TemPremium(u), claimed_free = PasseDe(u).Free.Order(), claimed_premium = PasseDe(u).Premium.Order() }),
        "claim_battle_pass_tier" => ResgatarNivel(corpo, u, false),
        "claim_premium_battle_pass_tier" => ResgatarNivel(corpo, u, true),
        "claim_all_battle_pass_tiers" => ResgatarTodos(u, false),
        "claim_all_premium_battle_pass_tiers" => ResgatarTodos(u, true),
        "get_my_frames" => Json(MoldurasDe(u).Select(k => new { frame_key = k })),
        "get_equipped_frame" => Json(Equipadas.GetValueOrDefault(u.Id)),
        "equip_frame" => Equipar(corpo, u),
        "claim_frame" => Json(Txt(corpo, "p_frame_key") is { } k && Merece(u, k) && MoldurasDe(u).Add(k)),
        "claim_apoio_frames" => Json(ApoioKeys.Where(k => Merece(u, k)).Count(k => MoldurasDe(u).Add(k))),
        "get_meus_cosmeticos" => Json(CosmeticosDe(u).Order()),
        "get_cosmeticos_publicos" => Json(Estado.Usuarios.Where(x => CosmeticosDe(x).Count > 0).Select(x => new
        {
            user_id = x.Id,
            selo = Selos.LastOrDefault(CosmeticosDe(x).Contains),
            titulo = CosmeticosDe(x).Contains("titulo_passe"),
            emote = CosmeticosDe(x).Contains("emote_passe"),
        })),
        _ => Results.NotFound(),
    };

    // ---------------------------------------------------------------- helpers

    static readonly JsonSerializerOptions Opcoes = new();
    static IResult Json(object? valor) =>
        valor is null ? Results.Content("null", "application/json") : Results.Json(valor, Opcoes);
    static IResult Erro(string codigo) => Resposta.Erro(codigo);

    static JsonElement? Campo(JsonElement c, string nome) =>
        c.ValueKind == JsonValueKind.Object && c.TryGetProperty(nome, out var v) ? v : null;
    static long? Num(JsonElement c, string nome) =>
        Campo(c, nome) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var x) ? x : null;
    static decimal? Dec(JsonElement c, string nome) =>
        Campo(c, nome) is { ValueKind: JsonValueKind.Number } v && v.TryGetDecimal(out var x) ? x : null;
    static string? Txt(JsonElement c, string nome) =>
        Campo(c, nome) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    static V De<V>(Dictionary<string, V> mapa, Usuario u) where V : new()
    {
        if (!mapa.TryGetValue(u.Id, out var v)) mapa[u.Id] = v = new V();
        return v;
    }

    /// <summary>Days turn at midnight in Brasília (UTC-3), as the wheel page says.</summary>
    static DateTime HojeBr => DateTime.UtcNow.AddHours(-3).Date;

    // ---------------------------------------------------------------- casino day and bets

    /// <summary>Daily loss limit: the app shows it but names no value; this is the stand-in's.</summary>
    const int LimitePerda = 5000;

    sealed class Dia { public DateTime Data; public int Rounds, Wagered, Net; }
    static readonly Dictionary<string, Dia> Dias = new();

    static Dia Hoje(Usuario u)
    {
        if (!Dias.TryGetValue(u.Id, out var d) || d.Data != HojeBr) Dias[u.Id] = d = new Dia { Data = HojeBr };
        return d;
    }

    /// <summary>Bets are 10–1000; a bet that could take today's loss past the limit is refused.</summary>
    static string? ChecarAposta(Usuario u, long? aposta) =>
        aposta is not (>= 10 and <= 1000) ? "invalid_bet"
        : u.Saldo < aposta ? "insufficient_credits"
        : Math.Max(0, -Hoje(u).Net) + aposta > LimitePerda ? "daily_loss_limit"
        : null;

    static void Apostar(Usuario u, int aposta, string jogo)
    {
        Estado.Lancar(u, -aposta, jogo + ": aposta");
        var d = Hoje(u);
        d.Rounds++;
        d.Wagered += aposta;
        d.Net -= aposta;
    }

    static void Pagar(Usuario u, int premio, string jogo)
    {
        if (premio <= 0) return;
        Estado.Lancar(u, premio, jogo + ": prêmio");
        Hoje(u).Net += premio;
    }

    // ---------------------------------------------------------------- slots

    // Symbol, three-of-a-kind multiplier and chance per reel (CassinoSlots.razor.cs); a pair pays half the bet.
    static readonly (string Simbolo, int Mult, double Peso)[] Simbolos =
        [("trevo", 200, 0.04), ("diamante", 80, 0.08), ("coroa", 40, 0.12), ("estrela", 20, 0.18), ("sino", 10, 0.26), ("cereja", 8, 0.32)];

    static string Rolo()
    {
        var r = Random.Shared.NextDouble();
        foreach (var s in Simbolos)
            if ((r -= s.Peso) < 0) return s.Simbolo;
        return Simbolos[^1].Simbolo;
    }

    static IResult Slots(JsonElement c, Usuario u)
    {
        var p = Num(c, "p_bet");
        if (ChecarAposta(u, p) is { } erro) return Erro(erro);
        var bet = (int)p!.Value;
        Apostar(u, bet, "Caça-níquel");
        string[] reels = [Rolo(), Rolo(), Rolo()];
        var payout = reels.Distinct().Count() switch
        {
            1 => bet * Simbolos.First(s => s.Simbolo == reels[0]).Mult,
            2 => bet / 2,
            _ => 0,
        };
        Pagar(u, payout, "Caça-níquel");
        return Json(new { reels, bet, payout, balance = u.Saldo });
    }

    // ---------------------------------------------------------------- crash

    // One shared round: 8 s of bets, a flight where the multiplier is 1.1^t, the crash, 5 s showing it.
    sealed class Rodada
    {
        public long Id;
        public DateTime Inicio;
        public decimal Ponto;
        public readonly Dictionary<string, ApostaCrash> Apostas = new();
        public DateTime Voo => Inicio.AddSeconds(8);
        public DateTime Explode => Voo.AddSeconds(Math.Log((double)Ponto) / Math.Log(1.1));
        public DateTime Fim => Explode.AddSeconds(5);
    }

    sealed class ApostaCrash
    {
        public required Usuario U;
        public int Bet;
        public decimal? Auto, Saida;
        public bool Settled;
        public int Payout;
    }

    static Rodada? _rodada;
    static long _rodadas;
    static readonly List<decimal> Historico = new();

    /// <summary>Random crash point with a 3% house edge: 0.97/(1-U), from 1.00 up to 1000.</summary>
    static Rodada NovaRodada(DateTime inicio) => new()
    {
        Id = ++_rodadas,
        Inicio = inicio,
        Ponto = Math.Max(1m, Math.Floor((decimal)Math.Min(0.97 / (1 - Random.Shared.NextDouble()), 1000) * 100) / 100),
    };

    static decimal Multiplicador(Rodada r, DateTime agora)
    {
        if (agora < r.Voo) return 1m;
        if (agora >= r.Explode) return r.Ponto;
        var m = (decimal)Math.Pow(1.1, (agora - r.Voo).TotalSeconds);
        return Math.Min(Math.Floor(m * 100) / 100, r.Ponto);
    }

    /// <summary>Advances rounds by the wall clock and settles the bets the clock has decided.</summary>
    static Rodada Atual(DateTime agora)
    {
        _rodada ??= NovaRodada(agora);
        while (agora >= _rodada.Fim)
        {
            Liquidar(_rodada, _rodada.Fim);
            Historico.Insert(0, _rodada.Ponto);
            if (Historico.Count > 12) Historico.RemoveAt(12);
            var fim = _rodada.Fim;
            _rodada = NovaRodada(agora - fim > TimeSpan.FromSeconds(30) ? agora : fim);
        }
        Liquidar(_rodada, agora);
        return _rodada;
    }

    /// <summary>An automatic target pays once the multiplier reaches it; open bets lose when it explodes.</summary>
    static void Liquidar(Rodada r, DateTime agora)
    {
        var m = Multiplicador(r, agora);
        foreach (var a in r.Apostas.Values.Where(a => !a.Settled))
        {
            if (a.Auto is { } alvo && alvo <= m) Sair(a, alvo);
            else if (agora >= r.Explode) a.Settled = true;
        }
    }

    static void Sair(ApostaCrash a, decimal mult)
    {
        a.Settled = true;
        a.Saida = mult;
        a.Payout = (int)Math.Floor(a.Bet * mult);
        Pagar(a.U, a.Payout, "Crash");
    }

    static object EstadoCrash(Usuario u, DateTime agora)
    {
        var r = Atual(agora);
        var fase = agora < r.Voo ? "apostas" : agora < r.Explode ? "voando" : "explodiu";
        r.Apostas.TryGetValue(u.Id, out var a);
        return new
        {
            round_id = r.Id,
            phase = fase,
            multiplier = Multiplicador(r, agora),
            crash_at = fase == "explodiu" ? r.Ponto : (decimal?)null,
            bet_seconds = fase == "apostas" ? Math.Round((decimal)(r.Voo - agora).TotalSeconds, 2) : 0m,
            end_seconds = fase == "explodiu" ? Math.Round((decimal)(r.Fim - agora).TotalSeconds, 2) : 0m,
            my_bet = a is null ? null : new { bet = a.Bet, auto_cashout = a.Auto, settled = a.Settled, multiplier = a.Saida, payout = a.Payout },
            history = Historico.ToArray(),
            balance = (int?)u.Saldo,
        };
    }

    static IResult CrashAposta(JsonElement c, Usuario u)
    {
        var agora = DateTime.UtcNow;
        var r = Atual(agora);
        var p = Num(c, "p_bet");
        var auto = Dec(c, "p_auto_cashout") is { } x ? Math.Round(x, 2) : (decimal?)null;
        if (p is not (>= 10 and <= 1000)) return Erro("invalid_bet");
        if (auto is < 1.01m or > 99m) return Erro("invalid_auto");
        if (agora >= r.Voo) return Erro("bets_closed");
        if (r.Apostas.ContainsKey(u.Id)) return Erro("already_bet");
        if (ChecarAposta(u, p) is { } erro) return Erro(erro);
        Apostar(u, (int)p.Value, "Crash");
        r.Apostas[u.Id] = new ApostaCrash { U = u, Bet = (int)p.Value, Auto = auto };
        return Json(EstadoCrash(u, agora));
    }

    static IResult CrashRetirar(Usuario u)
    {
        var agora = DateTime.UtcNow;
        var r = Atual(agora);
        if (!r.Apostas.TryGetValue(u.Id, out var a) || a.Settled) return Erro("no_bet");
        if (agora < r.Voo) return Erro("not_flying");
        Sair(a, Multiplicador(r, agora));
        return Json(EstadoCrash(u, agora));
    }

    // ---------------------------------------------------------------- mines

    sealed class Mina
    {
        public long Id;
        public required Usuario U;
        public int Bet, Minas;
        public HashSet<int> Bombas = new();
        public List<int> Abertas = new();
        public bool Settled, Hit;
        public int Payout;
        public int Limpas => Abertas.Count - (Hit ? 1 : 0);
    }

    static readonly Dictionary<long, Mina> Minas = new();
    static long _minas;

    /// <summary>0.97 × Π (25−i)/(25−m−i) over the k safe cells opened, to two places; 1.00 before any.</summary>
    static decimal MultMinas(int k, int m)
    {
        if (k <= 0) return 1m;
        var x = 1m;
        for (var i = 0; i < k; i++) x *= (decimal)(25 - i) / (25 - m - i);
        return Math.Round(0.97m * x, 2);
    }

    static IResult MinasJson(Mina r) => Json(new
    {
        round_id = r.Id,
        bet = r.Bet,
        mines = r.Minas,
        revealed = r.Abertas,
        multiplier = MultMinas(r.Limpas, r.Minas),
        next_multiplier = MultMinas(Math.Min(r.Limpas + 1, 25 - r.Minas), r.Minas),
        settled = r.Settled,
        hit = r.Hit,
        payout = r.Payout,
        balance = r.U.Saldo,
        layout = r.Settled ? r.Bombas.Order().ToList() : null,
    });

    static IResult MinasComecar(JsonElement c, Usuario u)
    {
        // A round still open (e.g. after the app restarted) is handed back instead of starting another.
        if (Minas.Values.FirstOrDefault(r => r.U.Id == u.Id && !r.Settled) is { } aberta) return MinasJson(aberta);
        var p = Num(c, "p_bet");
        if (ChecarAposta(u, p) is { } erro) return Erro(erro);
        var m = Num(c, "p_mines");
        if (m is not (3 or 5 or 10)) return Erro("invalid_mines");
        var r = new Mina { Id = ++_minas, U = u, Bet = (int)p!.Value, Minas = (int)m.Value };
        while (r.Bombas.Count < r.Minas) r.Bombas.Add(Random.Shared.Next(25));
        Apostar(u, r.Bet, "Mines");
        Minas[r.Id] = r;
        return MinasJson(r);
    }

    static string? ChecarRodada(Mina? r, Usuario u) =>
        r is null || r.U.Id != u.Id ? "round_not_found" : r.Settled ? "round_over" : null;

    static void Fechar(Mina r)
    {
        r.Settled = true;
        r.Payout = (int)Math.Floor(r.Bet * MultMinas(r.Limpas, r.Minas));
        Pagar(r.U, r.Payout, "Mines");
    }

    static IResult MinasAbrir(JsonElement c, Usuario u)
    {
        var r = Minas.GetValueOrDefault(Num(c, "p_round") ?? 0);
        if (ChecarRodada(r, u) is { } erro) return Erro(erro);
        var casa = Num(c, "p_cell");
        if (casa is not (>= 0 and <= 24)) return Erro("invalid_cell");
        if (r!.Abertas.Contains((int)casa.Value)) return Erro("already_revealed");
        r.Abertas.Add((int)casa.Value);
        if (r.Bombas.Contains((int)casa.Value)) { r.Hit = true; r.Settled = true; }
        else if (r.Limpas == 25 - r.Minas) Fechar(r); // every safe cell open: the round pays out by itself
        return MinasJson(r);
    }

    static IResult MinasSair(JsonElement c, Usuario u)
    {
        var r = Minas.GetValueOrDefault(Num(c, "p_round") ?? 0);
        if (ChecarRodada(r, u) is { } erro) return Erro(erro);
        if (r!.Limpas == 0) return Erro("nothing_revealed");
        Fechar(r);
        return MinasJson(r);
    }

    // ---------------------------------------------------------------- prize wheel

    sealed class Roleta { public DateTime? DiaGratis; public int Usados; }
    static readonly Dictionary<string, Roleta> Roletas = new();
    const int CustoGiro = 50;

    // Prize id, credits and weight in thousandths (the odds shown on CassinoRoleta); 8-10 are items.
    static readonly (int Id, int Creditos, int Peso)[] Premios =
        [(1, 25, 500), (2, 50, 215), (3, 75, 85), (4, 100, 50), (5, 150, 22), (6, 250, 9), (7, 500, 4), (8, 0, 60), (9, 0, 45), (10, 0, 10)];

    /// <summary>One stored spin per 24 watched hours, minus the ones used.</summary>
    static int Guardados(Usuario u) => Math.Max(0, (int)(u.HorasAssistidas / 24) - De(Roletas, u).Usados);

    static object StatusRoleta(Usuario u)
    {
        var w = De(Roletas, u);
        var usouHoje = w.DiaGratis == HojeBr;
        return new
        {
            free_available = Guardados(u),
            earned = (int)(u.HorasAssistidas / 24),
            used = w.Usados,
            cost = CustoGiro,
            total_hours = Math.Round((decimal)u.HorasAssistidas, 2),
            hours_to_next = Math.Round(24 - (decimal)u.HorasAssistidas % 24, 2),
            pode_gratis = !usouHoje || Guardados(u) > 0,
            usou_hoje = usouHoje,
            giro_do_dia = !usouHoje,
        };
    }

    static IResult Girar(JsonElement c, Usuario u)
    {
        var w = De(Roletas, u);
        var pago = Campo(c, "p_paid")?.ValueKind == JsonValueKind.True;
        if (pago)
        {
            if (u.Saldo < CustoGiro) return Erro("insufficient_credits");
            Estado.Lancar(u, -CustoGiro, "Roleta de prêmios: giro comprado");
        }
        else if (w.DiaGratis != HojeBr) w.DiaGratis = HojeBr;
        else if (Guardados(u) > 0) w.Usados++;
        else return Erro("ja_girou_hoje");

        var sorte = Random.Shared.Next(1000);
        var premio = Premios.First(p => (sorte -= p.Peso) < 0);
        var creditos = premio.Creditos;
        string kind = "credits", label = "";
        switch (premio.Id)
        {
            case 8:
                NovoItem(u, kind = "shop_discount", 10, "wheel", DateTimeOffset.UtcNow.AddHours(24));
                label = "Cupom de 10% na Loja";
                break;
            case 9 when ItensDe(u).Any(i => i.Kind == "boost_hours" && Disponivel(i)):
                creditos = 2 * 60; // boosts do not stack: 2 h at the boost price of 60 credits/h
                break;
            case 9:
                NovoItem(u, kind = "boost_hours", 2, "wheel", null);
                label = "2h de impulso";
                break;
            case 10:
                NovoItem(u, kind = "free_task", 1, "wheel", null);
                label = "1 tarefa grátis";
                break;
        }
        if (creditos > 0)
        {
            Estado.Lancar(u, creditos, "Roleta de prêmios");
            kind = "credits";
            label = $"{creditos} créditos";
        }
        return Json(new
        {
            prize = creditos,
            kind,
            label,
            prize_id = premio.Id,
            item_granted = kind != "credits",
            balance = u.Saldo,
            paid = pago,
            free_available = Guardados(u),
        });
    }

    // ---------------------------------------------------------------- inventory

    sealed class Item
    {
        public long Id;
        public string Kind = "", Source = "";
        public int Amount;
        public DateTimeOffset CreatedAt;
        public DateTimeOffset? ExpiresAt, UsedAt;
    }

    static readonly Dictionary<string, List<Item>> Itens = new();
    static long _itens;

    static List<Item> ItensDe(Usuario u) => De(Itens, u);
    static bool Disponivel(Item i) => i.UsedAt is null && !(i.ExpiresAt <= DateTimeOffset.UtcNow);

    static void NovoItem(Usuario u, string kind, int amount, string source, DateTimeOffset? vence) =>
        ItensDe(u).Add(new Item { Id = ++_itens, Kind = kind, Amount = amount, Source = source, CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = vence });

    static object ItemJson(Item i) => new
    {
        id = i.Id, kind = i.Kind, amount = i.Amount, source = i.Source,
        created_at = i.CreatedAt, expires_at = i.ExpiresAt, used_at = i.UsedAt,
    };

    static IResult Usar(JsonElement c, Usuario u)
    {
        var i = ItensDe(u).FirstOrDefault(x => x.Id == Num(c, "p_id"));
        if (i is null) return Erro("item_not_found");
        if (i.UsedAt is not null) return Erro("item_used");
        if (!Disponivel(i)) return Erro("item_expired");
        // Coupons are spent in the shop. A free task completes one task per unit.
        if (i.Kind == "free_task")
        {
            if (!Rpcs.TarefaGratis(u)) return Erro("not_redeemable");
            if (--i.Amount == 0) i.UsedAt = DateTimeOffset.UtcNow;
            return Json(new { balance = u.Saldo });
        }
        if (i.Kind != "boost_hours") return Erro("not_redeemable");
        if (string.IsNullOrEmpty(u.TwitchLogin)) return Erro("no_channel");
        Estado.Impulsionar(u, i.Amount);
        i.UsedAt = DateTimeOffset.UtcNow;
        return Json(new { balance = u.Saldo });
    }

    // ---------------------------------------------------------------- plans and manual Pix orders (never paid here)

    static readonly Dictionary<string, (string Nome, decimal Preco)> Planos = new()
    {
        ["ferro"] = ("Ferro", 0m), ["prata"] = ("Prata", 29.90m), ["ouro"] = ("Ouro", 59.99m), ["diamante"] = ("Diamante", 149.99m),
    };

    static readonly Dictionary<string, (string Nome, decimal Preco)> Produtos = new()
    {
        ["prata"] = Planos["prata"], ["ouro"] = Planos["ouro"], ["diamante"] = Planos["diamante"],
        ["creditos_iniciante"] = ("Pacote Iniciante · 200 créditos", 9.90m),
        ["creditos_amador"] = ("Pacote Amador · 458 + 42 créditos", 24.90m),
        ["creditos_semipro"] = ("Pacote Semi-Pro · 663 + 87 créditos", 49.90m),
        ["creditos_profissional"] = ("Pacote Profissional · 1.500 + 300 créditos", 99.90m),
        ["passe_premium"] = ("Passe de Batalha Premium", 24.99m),
    };

    // The stand-in's receiver: a random key made at start, never a real account.
    static readonly string ChavePix = Guid.NewGuid().ToString();
    const string Recebedor = "ZENNELOR", Cidade = "SAO PAULO";

    sealed class Pedido
    {
        public long Id;
        public string Plan = "", PlanName = "", Txid = "", Status = "pending";
        public decimal Price, Amount;
        public DateTimeOffset ExpiresAt;
        public long? Cupom;
    }

    static readonly Dictionary<string, List<Pedido>> Pedidos = new();
    static long _pedidos;

    /// <summary>A user's orders, with pending ones past their deadline marked expired.</summary>
    static List<Pedido> PedidosDe(Usuario u)
    {
        var lista = De(Pedidos, u);
        foreach (var p in lista.Where(p => p.Status == "pending" && p.ExpiresAt <= DateTimeOffset.UtcNow)) p.Status = "expired";
        return lista;
    }

    static bool Aberto(Pedido p) => p.Status is "pending" or "claimed";
    static Pedido? PedidoAberto(Usuario u) => PedidosDe(u).LastOrDefault(Aberto);
    static bool TemPremium(Usuario u) => PedidosDe(u).Any(p => p.Plan == "passe_premium" && p.Status == "approved");

    static object PedidoJson(Pedido p) => new
    {
        id = p.Id, plan = p.Plan, plan_name = p.PlanName, price = p.Price, amount = p.Amount, txid = p.Txid,
        status = p.Status, expires_at = p.ExpiresAt, pix_key = ChavePix, pix_receiver = Recebedor, pix_city = Cidade,
        pix_payload = (string?)null,
    };

    static IResult CriarPedido(JsonElement c, Usuario u)
    {
        var plano = Txt(c, "p_plan") ?? "";
        if (!Produtos.TryGetValue(plano, out var produto)) return Erro("plano_invalido");
        var ehPlano = Planos.ContainsKey(plano);
        if (ehPlano && u.Plano != "ferro") return Erro("ja_assina");
        if (plano == "passe_premium" && TemPremium(u)) return Erro("ja_tem_passe");

        var desconto = 0;
        var cupomId = Num(c, "p_coupon_id");
        if (cupomId is not null)
        {
            var cupom = ItensDe(u).FirstOrDefault(i => i.Id == cupomId && i.Kind == "shop_discount");
            if (cupom is null || !Disponivel(cupom)) return Erro("cupom_invalido");
            if (!ehPlano) return Erro("cupom_so_plano");
            if (PedidosDe(u).Any(p => p.Status == "claimed" && p.Cupom == cupomId && p.Plan != plano)) return Erro("cupom_em_uso");
            desconto = cupom.Amount;
        }

        // A new order replaces the pending one; a claimed one stays in review.
        foreach (var p in PedidosDe(u).Where(p => p.Status == "pending")) p.Status = "cancelled";

        // Manual Pix orders are told apart by their cents: take a few cents off so no two open orders share an amount.
        var valor = Math.Round(produto.Preco * (100 - desconto) / 100m, 2);
        var emUso = Pedidos.Values.SelectMany(l => l).Where(Aberto).Select(p => p.Amount).ToHashSet();
        var centavos = Enumerable.Range(1, 99).Select(n => valor - n / 100m).Where(v => v > 0 && !emUso.Contains(v)).ToList();
        if (centavos.Count == 0) return Erro("sem_valor_livre");

        var novo = new Pedido
        {
            Id = ++_pedidos, Plan = plano, PlanName = produto.Nome, Price = produto.Preco, Amount = centavos[0],
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(30), Cupom = cupomId,
        };
        novo.Txid = $"ZL{novo.Id:D8}{Random.Shared.Next(0x10000000):X7}";
        PedidosDe(u).Add(novo);
        return Json(PedidoJson(novo));
    }

    /// <summary>"I paid": the order waits for a manual review, which this stand-in never performs.</summary>
    static IResult AvisarPedido(Usuario u)
    {
        if (PedidoAberto(u) is not { } p) return Erro("no_order");
        p.Status = "claimed";
        return Json(PedidoJson(p));
    }

    static IResult CancelarPedido(Usuario u)
    {
        if (PedidoAberto(u) is { } p) p.Status = "cancelled";
        return Json(null);
    }

    // ---------------------------------------------------------------- battle pass

    sealed class Passe { public readonly HashSet<int> Free = new(), Premium = new(); }
    static readonly Dictionary<string, Passe> Passes = new();
    static Passe PasseDe(Usuario u) => De(Passes, u);

    /// <summary>Level = floor(total hours / 2) + 1, up to 100; milestones every 5 levels.</summary>
    static int Nivel(Usuario u) => Math.Clamp((int)(u.HorasAssistidas / 2) + 1, 1, 100);
    static bool Marco(long n) => n is >= 5 and <= 100 && n % 5 == 0;

    static int CredGratis(int n) => n switch { 40 => 90, 100 => 0, _ => n % 10 == 0 ? 0 : 10 + n };
    static int CredPremium(int n) => n switch { 40 => 0, 100 => 1000, _ => n % 10 == 0 ? 0 : 2 * (10 + n) };

    // Milestone items (PasseDeBatalha.razor.cs): cosmetic keys, frame keys or inventory items.
    static readonly Dictionary<int, (string Tipo, string Chave, int Qtd)> ItensGratis = new()
    {
        [10] = ("cosmetico", "selo_bronze", 0), [20] = ("free_task", "", 1), [30] = ("cosmetico", "selo_prata", 0),
        [35] = ("shop_discount", "", 5), [45] = ("free_task", "", 2), [50] = ("cosmetico", "selo_ouro", 0),
        [60] = ("shop_discount", "", 10), [65] = ("free_task", "", 3), [70] = ("cosmetico", "selo_safira", 0),
        [80] = ("boost_hours", "", 1), [85] = ("shop_discount", "", 15), [90] = ("cosmetico", "selo_lenda", 0),
        [100] = ("cosmetico", "selo_platina", 0),
    };

    static readonly Dictionary<int, (string Tipo, string Chave, int Qtd)> ItensPremium = new()
    {
        [10] = ("boost_hours", "", 1), [15] = ("shop_discount", "", 10), [20] = ("moldura", "passe_bronze", 0),
        [30] = ("boost_hours", "", 3), [35] = ("free_task", "", 3), [40] = ("cosmetico", "tema_passe", 0),
        [50] = ("shop_discount", "", 20), [55] = ("boost_hours", "", 6), [60] = ("moldura", "passe_ouro", 0),
        [70] = ("cosmetico", "titulo_passe", 0), [75] = ("cosmetico", "emote_passe", 0), [80] = ("shop_discount", "", 30),
        [85] = ("free_task", "", 5), [90] = ("boost_hours", "", 12), [95] = ("moldura", "passe_lenda", 0),
        [100] = ("moldura", "coroa", 0),
    };

    static int Resgatar(Usuario u, int n, bool premium)
    {
        (premium ? PasseDe(u).Premium : PasseDe(u).Free).Add(n);
        if ((premium ? ItensPremium : ItensGratis).TryGetValue(n, out var it))
        {
            if (it.Tipo == "cosmetico") CosmeticosDe(u).Add(it.Chave);
            else if (it.Tipo == "moldura") MoldurasDe(u).Add(it.Chave);
            else NovoItem(u, it.Tipo, it.Qtd, "battle_pass", null);
        }
        var cred = premium ? CredPremium(n) : CredGratis(n);
        if (cred > 0) Estado.Lancar(u, cred, $"Passe de Batalha: nível {n}" + (premium ? " (Premium)" : ""));
        return cred;
    }

    /// <summary>Claims one tier; answers the new balance (the app applies it as the total).</summary>
    static IResult ResgatarNivel(JsonElement c, Usuario u, bool premium)
    {
        var n = Num(c, "p_tier");
        if (n is null || !Marco(n.Value)) return Erro("invalid_tier");
        if (premium && !TemPremium(u)) return Erro("no_premium");
        if (n > Nivel(u)) return Erro("tier_locked");
        if ((premium ? PasseDe(u).Premium : PasseDe(u).Free).Contains((int)n)) return Erro("already_claimed");
        Resgatar(u, (int)n, premium);
        return Json(u.Saldo);
    }

    /// <summary>Claims every unlocked tier not yet claimed; answers the credits added.</summary>
    static IResult ResgatarTodos(Usuario u, bool premium)
    {
        if (premium && !TemPremium(u)) return Erro("no_premium");
        var feitos = premium ? PasseDe(u).Premium : PasseDe(u).Free;
        var total = 0;
        for (var n = 5; n <= Nivel(u); n += 5)
            if (!feitos.Contains(n)) total += Resgatar(u, n, premium);
        return Json(total);
    }

    // ---------------------------------------------------------------- frames and cosmetics

    static readonly Dictionary<string, HashSet<string>> Molduras = new(), Cosmeticos = new();
    static readonly Dictionary<string, string> Equipadas = new();
    static HashSet<string> MoldurasDe(Usuario u) => De(Molduras, u);
    static HashSet<string> CosmeticosDe(Usuario u) => De(Cosmeticos, u);

    static readonly string[] ApoioKeys = ["assinante_prata", "assinante_ouro", "assinante_diamante", "comprador"];
    static readonly string[] Selos = ["selo_bronze", "selo_prata", "selo_ouro", "selo_safira", "selo_lenda", "selo_platina"];

    /// <summary>
    /// Only frames whose condition this state can check: "passe" (most total hours, above zero),
    /// supporter frames (paid plan; an approved order) and the premium pass frames. Others are refused.
    /// </summary>
    static bool Merece(Usuario u, string chave) => chave switch
    {
        "passe" => u.HorasAssistidas > 0 && Estado.Usuarios.All(x => x.HorasAssistidas <= u.HorasAssistidas),
        "assinante_prata" or "assinante_ouro" or "assinante_diamante" => chave == "assinante_" + u.Plano,
        "comprador" => PedidosDe(u).Any(p => p.Status == "approved"),
        "passe_bronze" => PasseDe(u).Premium.Contains(20),
        "passe_ouro" => PasseDe(u).Premium.Contains(60),
        "passe_lenda" => PasseDe(u).Premium.Contains(95),
        "coroa" => PasseDe(u).Premium.Contains(100),
        // Check-in streak frames (streak_1, streak_7, ...): earned once the streak reaches that many days.
        _ when chave.StartsWith("streak_") => int.TryParse(chave[7..], out var dias) && Rpcs.Sequencia(Estado.P(u)) >= dias,
        _ => false,
    };

    static IResult Equipar(JsonElement c, Usuario u)
    {
        var chave = Txt(c, "p_frame_key") ?? "";
        if (chave == "") Equipadas.Remove(u.Id);
        else if (MoldurasDe(u).Contains(chave)) Equipadas[u.Id] = chave;
        else return Erro("frame_locked");
        return Json(null);
    }
}
