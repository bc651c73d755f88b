using System.Text.Json.Serialization;

namespace ZenneLor.Services;

/// <summary>Estado da Roleta da sorte — espelho de wheel_status() no banco.</summary>
/// <param name="UsouHoje">Já girou hoje.</param>
/// <param name="GiroDoDia">Há o giro do dia disponível.</param>
public record WheelStatus(
    [property: JsonPropertyName("free_available")] int FreeAvailable,
    [property: JsonPropertyName("earned")] int Earned,
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("cost")] int Cost,
    [property: JsonPropertyName("total_hours")] decimal TotalHours,
    [property: JsonPropertyName("hours_to_next")] decimal HoursToNext,
    [property: JsonPropertyName("pode_gratis")] bool PodeGratis = false,
    [property: JsonPropertyName("usou_hoje")] bool UsouHoje = false,
    [property: JsonPropertyName("giro_do_dia")] bool GiroDoDia = false)
{
    /// <summary>
    /// Progress is based on these 24 hours. For example, HoursToNext 6 gives 1 - 6/24 = 0.75, and
    /// HoursToNext of 0 or less gives 1.
    /// </summary>
    public const int HoursPerSpin = 24;
    /// <summary>
    /// This comes only from the server's pode_gratis flag. FreeAvailable and the other counters
    /// play no part, so a positive FreeAvailable alone does not make HasFree true.
    /// </summary>
    public bool HasFree => PodeGratis;

    /// <summary>0–1, quanto do próximo giro já foi acumulado.</summary>
    public double Progress => HoursToNext <= 0 ? 1 : 1 - (double)HoursToNext / HoursPerSpin;
}

/// <summary>Resultado de wheel_spin().</summary>
public record WheelResult(
    [property: JsonPropertyName("prize")] int Prize,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("prize_id")] int PrizeId,
    [property: JsonPropertyName("item_granted")] bool ItemGranted,
    [property: JsonPropertyName("balance")] int Balance,
    [property: JsonPropertyName("paid")] bool Paid,
    [property: JsonPropertyName("free_available")] int FreeAvailable);
