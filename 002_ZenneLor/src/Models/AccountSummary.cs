using System.Text.Json.Serialization;

namespace ZenneLor.Models;

/// <summary>
/// Retorno do RPC get_my_summary (migration 011) — o "resumo da minha conta" da
/// tela de Config. Campos batem com o contrato descrito na migration.
/// </summary>
public record AccountSummary(
    [property: JsonPropertyName("display_name")] string? DisplayName,
    [property: JsonPropertyName("member_since")] DateTimeOffset? MemberSince,
    [property: JsonPropertyName("active_days")]  int ActiveDays,
    [property: JsonPropertyName("total_hours")]  decimal TotalHours,
    [property: JsonPropertyName("hours_today")]  decimal HoursToday);
