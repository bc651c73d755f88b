using System.Text.Json.Serialization;

namespace ZenneLor.Models;

// Um canal que o usuário assiste. Muitos na v1, com áudio misturado.
// Plano na v1: toda conta é "ferro". V2 lê channel_plans para classificar.
public class Channel
{
    /// <summary>
    /// Slug must be non-null; Id calls Trim on it and would throw otherwise.
    /// </summary>
    public required string Slug { get; init; }

    // Id estável usado como chave de fila. Slugs sao case-insensitive na Kick,
    // entao normalizamos para impedir telegrama duplicado no mesmo canal.
    public string Id => Slug.Trim().ToLowerInvariant();

    // Ligado pelo usuário: recebe telegramas e pontos e volta como assistido.
    public bool IsMuted { get; set; }

    // Preenchido pelo LiveStatusService — nao e persistido nem deve vir da Kick sozinho
    // (o app local nao sabe quem esta ao vivo sem perguntar).
    [JsonIgnore]
    public bool IsLive { get; set; }

    /// <summary>
    /// Runtime-only like IsLive, so it is never written to or read from saved JSON and starts at
    /// zero after loading.
    /// </summary>
    [JsonIgnore]
    public int ViewerCount { get; set; }

    /// <summary>
    /// Quando este canal entrou no ar na sessão atual, segundo a Kick
    /// (campo <c>livestream.started_at</c>). Alimenta o <see cref="TempoArIcon"/>.
    ///
    /// <b>É por sessão de transmissão</b>, não por sessão sua: o app recomeçar não
    /// zera, porque a fonte é o relógio do servidor da Kick (memória 014, 63e26e9c).
    /// Se muda mais de uma vez pra ver só o tempo que você passou assistindo, isso
    /// não é nada aqui — exige guardar quando o canal entrou na fila, coisa que o
    /// modelo atual não faz.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? StartedAt { get; set; }

    /// <summary>
    /// Até quando o boost (x3) deste canal está ativo (memória 018, migration 012).
    /// Fica no servidor — a lista de canais ao vivo e seus pontos usam o mesmo número.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? BoostedUntil { get; set; }

    /// <summary>
    /// Evaluated against the clock on every read, so a boost expires without anyone clearing
    /// BoostedUntil; a null or past value both mean not boosted. Example: BoostedUntil 10:00 UTC
    /// reads true at 09:59 and false from 10:00 on.
    /// </summary>
    [JsonIgnore]
    public bool IsBoosted => BoostedUntil is { } until && until > DateTimeOffset.UtcNow;

    /// <summary>
    /// Foto de perfil quando o Kick informa. Decoração apenas; sem disponibilizar,
    /// o painel cai na inicial da letra do slug.
    /// </summary>
    [JsonIgnore]
    public string? AvatarUrl { get; set; }

    /// <summary>De qual plataforma o canal veio: ChannelStore.Twitch ou ChannelStore.Kick.</summary>
    [JsonIgnore]
    public string Plataforma { get; init; } = "twitch";
    [JsonIgnore]
    public bool EhTwitch => Plataforma == "twitch";

    /// <summary>Plano vindo do servidor: ferro, prata ou ouro.</summary>
    [JsonIgnore]
    public string Plan { get; set; } = "ferro";
}
