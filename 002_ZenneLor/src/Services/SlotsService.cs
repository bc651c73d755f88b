/*
 * Defines records that System.Text.Json fills from snake_case JSON: one slots spin's reels, bet,
 * payout and resulting balance, and a day's casino totals with a loss limit.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Services;

public record SlotsResult(
    [property: JsonPropertyName("reels")] List<string> Reels,
    [property: JsonPropertyName("bet")] int Bet,
    [property: JsonPropertyName("payout")] int Payout,
    [property: JsonPropertyName("balance")] int Balance)
{
    /// <summary>
    /// A payout of 0 or below counts as a loss, so Won is false.
    /// </summary>
    public bool Won => Payout > 0;
}

public record CasinoToday(
    [property: JsonPropertyName("rounds")] int Rounds,
    [property: JsonPropertyName("wagered")] int Wagered,
    [property: JsonPropertyName("net")] int Net,
    [property: JsonPropertyName("loss_limit")] int LossLimit);
