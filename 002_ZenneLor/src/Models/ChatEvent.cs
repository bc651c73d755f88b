using System.Text.Json.Serialization;

namespace ZenneLor.Models;

/// <summary>
/// Um Evento de Chat, como vem do servidor (tabela chat_events).
/// </summary>
public record ChatEvent(
    [property: JsonPropertyName("id")]                  long Id,
    [property: JsonPropertyName("kick_slug")]           string KickSlug,
    [property: JsonPropertyName("word")]                string Word,
    [property: JsonPropertyName("reward")]              int Reward,
    [property: JsonPropertyName("starts_at")]           DateTimeOffset StartsAt,
    [property: JsonPropertyName("ends_at")]             DateTimeOffset EndsAt,
    [property: JsonPropertyName("already_claimed")]     bool AlreadyClaimed,
    [property: JsonPropertyName("participants")]        int Participants,
    [property: JsonPropertyName("mode")]                string? Mode = null,
    [property: JsonPropertyName("rotation_minutes")]    int? RotationMinutes = null,
    [property: JsonPropertyName("rotation_size")]       int RotationSize = 0)
{
    // mode é opcional na coluna do banco (default null) — some canal ainda sobe
    // como "normal" mesmo depois da migration rodar.
    public bool IsRotation => string.Equals(Mode, "rotation", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Start is inclusive and end exclusive, so at exactly EndsAt the event is no longer running.
    /// The clock is read twice, which can differ by a tick.
    /// </summary>
    public bool IsRunning => DateTimeOffset.UtcNow >= StartsAt && DateTimeOffset.UtcNow < EndsAt;

    /// <summary>
    /// Clamped at zero so an ended event shows 00:00 instead of a negative countdown. Example:
    /// EndsAt 12:00, now 12:05 gives zero, not minus five minutes.
    /// </summary>
    public TimeSpan TimeLeft => EndsAt - DateTimeOffset.UtcNow is var left && left < TimeSpan.Zero
        ? TimeSpan.Zero
        : left;
}
