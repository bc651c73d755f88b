/*
 * Records that System.Text.Json fills from the crash RPC replies, with JsonPropertyName fixing
 * each snake_case wire name on the generated properties. CrashState is the round snapshot, and
 * CrashMyBet is the caller's own bet inside it.
 */
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

/// Estado do crash como vem de crash_state().
public record CrashState(
    [property: JsonPropertyName("round_id")] long RoundId,
    [property: JsonPropertyName("phase")] string Phase,
    [property: JsonPropertyName("multiplier")] decimal Multiplier,
    [property: JsonPropertyName("crash_at")] decimal? CrashAt,
    [property: JsonPropertyName("bet_seconds")] decimal BetSeconds,
    [property: JsonPropertyName("end_seconds")] decimal EndSeconds,
    [property: JsonPropertyName("my_bet")] CrashMyBet? MyBet,
    [property: JsonPropertyName("history")] List<decimal> History,
    [property: JsonPropertyName("balance")] int? Balance)
{
    /// <summary>
    /// Phase is compared exactly and case-sensitively, so an unrecognized phase makes all three
    /// flags false.
    /// </summary>
    public bool Apostas => Phase == "apostas";
    public bool Voando => Phase == "voando";
    public bool Explodiu => Phase == "explodiu";
}

public record CrashMyBet(
    [property: JsonPropertyName("bet")] int Bet,
    [property: JsonPropertyName("auto_cashout")] decimal? AutoCashout,
    [property: JsonPropertyName("settled")] bool Settled,
    [property: JsonPropertyName("multiplier")] decimal? Multiplier,
    [property: JsonPropertyName("payout")] int Payout)
{
    /// <summary>
    /// Both flags stay false until Settled. A settled payout of 250 gives Won, and a settled payout
    /// of 0 gives Lost.
    /// </summary>
    public bool Won => Settled && Payout > 0;
    public bool Lost => Settled && Payout == 0;
}
