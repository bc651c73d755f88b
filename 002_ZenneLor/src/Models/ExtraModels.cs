/*
 * Immutable records that System.Text.Json fills from snake_case JSON fields. They hold leaderboard
 * rows with a computed display name, and a referral dashboard with the user's own code, any
 * entered code and the referred users.
 */
using System.Text.Json.Serialization;

namespace ZenneLor.Models;

public record LeaderboardEntry(
    [property: JsonPropertyName("user_id")]      string UserId,
    [property: JsonPropertyName("display_name")] string? DisplayName,
    [property: JsonPropertyName("kick_slug")]    string? KickSlug,
    [property: JsonPropertyName("avatar_url")]   string? AvatarUrl,
    [property: JsonPropertyName("total_hours")]  decimal TotalHours,
    [property: JsonPropertyName("ranking_hours")] decimal RankingHours,
    [property: JsonPropertyName("referral_count")] int ReferralCount,
    [property: JsonPropertyName("pass_tier")]    int PassTier,
    [property: JsonPropertyName("checkin_count")] int CheckinCount)
{
    /// <summary>
    /// Picks the first non-blank of DisplayName and KickSlug, otherwise "Membro " plus at most four
    /// leading UserId characters, so UserId "ab" yields "Membro ab".
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(DisplayName)
        ? (string.IsNullOrWhiteSpace(KickSlug) ? "Membro " + UserId[..Math.Min(4, UserId.Length)] : KickSlug!)
        : DisplayName!;
}

public record ReferralDashboard(
    [property: JsonPropertyName("my_code")]      string? MyCode,
    [property: JsonPropertyName("entered_code")] string? EnteredCode,
    [property: JsonPropertyName("referred")]     List<ReferredUser> Referred);

/// <summary>
/// Each referred user carries three separate credit flags, for joining, hours and purchase.
/// </summary>
public record ReferredUser(
    [property: JsonPropertyName("slug")]              string Slug,
    [property: JsonPropertyName("referred_at")]       DateTimeOffset ReferredAt,
    [property: JsonPropertyName("hours")]             decimal Hours,
    [property: JsonPropertyName("joined_credited")]   bool JoinedCredited,
    [property: JsonPropertyName("hours_credited")]    bool HoursCredited,
    [property: JsonPropertyName("purchase_credited")] bool PurchaseCredited);
