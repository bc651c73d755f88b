using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ZenneLor.Services;

/// <summary>
/// Os quatro rankings de temporada, lidos do backend (PROMPT 08.11). Espelho do
/// contrato das RPCs <c>get_ranking_apoio</c>, <c>get_ranking_indicacao</c> e
/// <c>get_hall_da_fama</c> — os contratos e a ordenação/limite vivem no banco.
/// </summary>
public class TemporadasService
{
    private readonly HttpClient _http;

    public TemporadasService(HttpClient http) => _http = http;

    /// <summary>
    /// Classe CSS do nível, derivada do <see cref="Membro.Plano"/> bruto do
    /// backend (<c>bronze</c>, <c>prata</c>, <c>ouro</c>…) — nunca do
    /// <c>Tier</c>, que é o índice 1..6 do nível da jornada.
    /// </summary>
    public static string ClasseDoNivel(string nome) => "tier-" + nome.ToLowerInvariant();

    public Temporada? Apoio { get; private set; }
    public Temporada? Indicacao { get; private set; }
    public Hall? HallDaFama { get; private set; }
    public Jornada? MinhaJornada { get; private set; }

    /// <summary>
    /// Posição de cada membro no ranking de apoio ontem (user_id → posição,
    /// 1-based) — alimenta a seta de movimento na coluna POS (PROMPT 08.12).
    /// Ausente significa "entrou hoje".
    /// </summary>
    public Dictionary<string, int> PosicaoOntem { get; private set; } = new();

    public bool HasLoaded { get; private set; }
    public event Action? OnChange;

    // Momento em que os rankings da temporada foram lidos pela última vez
    // (PROMPT 08.15). Evita refazer as cinco RPCs a cada navegação.
    private DateTimeOffset? _carregadoEm;

    /// <summary>
    /// Se os rankings da temporada precisam ser relidos do banco: nunca
    /// carregados, mais velhos que 24 horas, ou com a data de operação
    /// (UTC-3, meia-noite de Brasília) já mudada desde a última leitura —
    /// a virada de hoje para ontem da RPC <c>posicao_ontem</c> acontece à
    /// meia-noite, e sem isso o ranking continuaria comparando posição com
    /// o dia anterior ao real (ciclo 021).
    /// </summary>
    public static bool PrecisaRecarregar(DateTimeOffset? carregadoEm)
    {
        // Never loaded means a reload is always needed.
        if (carregadoEm is not { } t) return true;

        var agora = DateTimeOffset.UtcNow;
        // The offset is fixed at -3 hours, so the operating date is never adjusted for any
        // daylight-saving change.
        var fusoOperacao = TimeSpan.FromHours(-3);
        // Both checks matter: the 24-hour limit alone would miss midnight in UTC-3. For example, a
        // load at 23:50 Brasília time (02:50 UTC) and a check at 00:10 (03:10 UTC) are 20 minutes
        // apart but fall on different operating dates, so this returns true.
        return agora - t >= TimeSpan.FromHours(24)
            || agora.ToOffset(fusoOperacao).Date != t.ToOffset(fusoOperacao).Date;
    }

    /// <summary>
    /// Carrega os rankings do usuário autenticado — no máximo uma vez por
    /// janela de frescura (<see cref="PrecisaRecarregar"/>). Recarregar antes
    /// desse limite só gastava volume no Disk IO do banco a cada visita ao
    /// ranking, com os dados rigorosamente iguais.
    /// </summary>
    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        // Without a token no request is made, and neither HasLoaded nor OnChange changes.
        if (auth.AccessToken is null) return;
        if (!PrecisaRecarregar(_carregadoEm)) return;

        // Each read falls back to the value already held, so a failed or non-success call keeps
        // the previous data rather than blanking the screen; on the very first load a failure
        // leaves the property null.
        var apoio = await LerAsync<Temporada>(auth, "get_ranking_apoio");
        Apoio = apoio ?? Apoio;
        Indicacao = await LerAsync<Temporada>(auth, "get_ranking_indicacao") ?? Indicacao;
        HallDaFama = await LerAsync<Hall>(auth, "get_hall_da_fama") ?? HallDaFama;
        MinhaJornada = await LerAsync<Jornada>(auth, "get_minha_jornada") ?? MinhaJornada;
        // The map may omit members, and an absent user_id is read as "entered today", so callers
        // must use TryGetValue rather than the indexer.
        PosicaoOntem = await LerAsync<Dictionary<string, int>>(auth, "get_ranking_movimento")
                       ?? PosicaoOntem;

        // Only a successful support ranking stamps the load time, so if that read fails the next
        // call retries all five reads instead of waiting out the 24-hour window.
        if (apoio is not null) _carregadoEm = DateTimeOffset.UtcNow;
        // HasLoaded becomes true even when every read failed, so it means "an attempt finished",
        // not "data is present".
        HasLoaded = true;
        OnChange?.Invoke();
    }

    /// <summary>
    /// Returns null both for a non-success status and for the listed network, JSON and timeout
    /// errors; any other exception propagates to the caller.
    /// </summary>
    private async Task<T?> LerAsync<T>(SupabaseAuthService auth, string funcao) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"/rest/v1/rpc/{funcao}");
            // The RPC endpoints are called with POST and an empty JSON object as the body; the
            // arguments come from the bearer token, not the payload.
            request.Content = JsonContent.Create(new { });
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            using var response = await _http.SendAsync(request);
            // A body of literal JSON null also deserializes to null and falls back to the old
            // value in RefreshAsync.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            return null;
        }
    }

    // ── Jornada (PROMPT 08.17) ──────────────────────────────────────────

    /// <summary>
    /// Níveis da jornada e os conteúdos que cada um libera — espelho das
    /// constantes que vivem no backend (<c>get_minha_jornada</c> calcula o
    /// nível); o front só precisa do mínimo de conteúdos e dos nomes para
    /// exibir. Em ordem do Tier 1 ao 6.
    /// </summary>
    public static readonly (string Nome, int Conteudos)[] NiveisJornada =
    {
        ("Bronze", 0),
        ("Prata", 7),
        ("Ouro", 15),
        ("Platina", 30),
        ("Diamante", 60),
        ("Lenda", 100),
    };

    /// Uma linha de ranking (apoio, indicação ou hall da fama).
    public record Membro(
        [property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("nome")] string? Nome,
        [property: JsonPropertyName("kick_slug")] string? KickSlug,
        [property: JsonPropertyName("avatar_url")] string? AvatarUrl,
        [property: JsonPropertyName("plano")] string? Plano,
        [property: JsonPropertyName("pontos")] int Pontos,
        // Nível da jornada do membro (1..6), devolvido pela RPC de ranking
        // (PROMPT 08.17) e usado para pintar o selo de nível na linha.
        [property: JsonPropertyName("tier")] int Tier = 1)
    {
        /// <summary>
        /// Fallback order is Nome, then KickSlug, then "Membro " plus up to the first 4 characters
        /// of UserId. Blank or whitespace names count as missing here, unlike Recorde.NomeExibido.
        /// An id shorter than 4 characters is taken whole; a null UserId would throw.
        /// </summary>
        public string NomeExibido =>
            string.IsNullOrWhiteSpace(Nome)
                ? (string.IsNullOrWhiteSpace(KickSlug) ? "Membro " + UserId[..Math.Min(4, UserId.Length)] : KickSlug!)
                : Nome!;
    }
    public record Temporada(
        [property: JsonPropertyName("inicio")] DateTimeOffset Inicio,
        [property: JsonPropertyName("fim")] DateTimeOffset Fim,
        [property: JsonPropertyName("competindo")] int Competindo,     // só contas pagantes (payment_status=paid) — não confundir com todos os inscritos
        [property: JsonPropertyName("horas")] int Horas,
        [property: JsonPropertyName("indicando")] int Indicando,
        [property: JsonPropertyName("novos")] int Novos,
        [property: JsonPropertyName("assinaram")] int Assinaram,
        [property: JsonPropertyName("premios")] List<int> Premios,
        [property: JsonPropertyName("membros")] List<Membro> Membros);

    /// <summary>Campeão de uma semana já encerrada (top1 de ranking_snapshot).</summary>
    public record SemanaCampea(
        [property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("nome")] string? Nome,
        [property: JsonPropertyName("kick_slug")] string? KickSlug,
        [property: JsonPropertyName("avatar_url")] string? AvatarUrl,
        [property: JsonPropertyName("semana")] DateTime Semana,
        [property: JsonPropertyName("pontos")] int Pontos,
        // Semana em curso: campanha viva, ainda sem campeão consumado — deve
        // ficar visível mas nunca destacada como um campeão qualquer.
        [property: JsonPropertyName("em_andamento")] bool EmAndamento,
        // Semanas consecutivas campeãs até aqui.
        [property: JsonPropertyName("sequencia")] int Sequencia,
        // true na(s) semana(s) em que a sequência bateu um recorde da dinastia
        // (ciclo 029) — renderizado como um selo "NOVO RECORDE" no hall.
        [property: JsonPropertyName("recorde")] bool Recorde);

    /// <summary>Um recorde pessoal do Hall da Fama (ciclo 009). Sem nome
    /// nem kick_slug, <see cref="NomeExibido"/> mostra "—".
    /// <see cref="Quantidade"/> carrega o que <see cref="Pontos"/> não
    /// carrega, e <see cref="Semana"/> ou <see cref="Mes"/> dizem a que
    /// período o recorde se refere.</summary>
    public record Recorde(
        [property: JsonPropertyName("user_id")] string? UserId,
        [property: JsonPropertyName("nome")] string? Nome,
        [property: JsonPropertyName("kick_slug")] string? KickSlug,
        [property: JsonPropertyName("pontos")] int Pontos,
        [property: JsonPropertyName("quantidade")] int Quantidade,
        [property: JsonPropertyName("semana")] DateTime? Semana,
        [property: JsonPropertyName("mes")] DateTime? Mes)
    {
        /// <summary>
        /// Only null falls through here, so an empty or whitespace Nome is shown as it is.
        /// </summary>
        public string NomeExibido => Nome ?? KickSlug ?? "—";
    }

    /// <summary>Hall da Fama: campeões já encerrados (do mais recente para
    /// o mais antigo) + os recordes pessoais que um inscrito pode bater —
    /// maior semana (pontos brutos), mais semanas no top 3 e mais
    /// indicações de novos assinantes.</summary>
    public record Hall(
        [property: JsonPropertyName("semanas")] List<SemanaCampea> Semanas,
        [property: JsonPropertyName("maior_semana")] Recorde? MaiorSemana,
        [property: JsonPropertyName("mais_top3")] Recorde? MaisTop3,
        [property: JsonPropertyName("mais_indicacoes")] Recorde? MaisIndicacoes);

    /// <summary>Jornada do membro (PROMPT 08.17): dias ativos acumulados
    /// (ganham conteúdos — sequência não pausa a vida, vide plano/04 §2.5)
    /// + nível (Tier 1..6) calculado em <see cref="NiveisJornada"/>.
    /// <see cref="Sequencia"/> e <see cref="MaiorSequencia"/> são
    /// consecutivos, não acumulados (<see cref="Dias"/>). <see cref="Ultimos7"/>
    /// são os sete dias mais recentes em ordem cronológica — alimenta o
    /// contador visual de 7 dias. <see cref="HorasMes"/> é o acumulado de
    /// horas servidas no mês aberto (0 fora do ciclo de campanha).</summary>
    public record Jornada(
        [property: JsonPropertyName("dias")] int Dias,
        [property: JsonPropertyName("ativo_hoje")] bool AtivoHoje,
        [property: JsonPropertyName("sequencia")] int Sequencia = 0,
        [property: JsonPropertyName("maior_sequencia")] int MaiorSequencia = 0,
        [property: JsonPropertyName("ultimos7")] List<bool>? Ultimos7 = null,
        [property: JsonPropertyName("desde")] DateTime? Desde = null,
        [property: JsonPropertyName("horas_mes")] int HorasMes = 0);
}
