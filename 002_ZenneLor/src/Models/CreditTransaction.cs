using System.Text.Json.Serialization;

namespace ZenneLor.Models;

/// <summary>
/// Uma linha do histórico de créditos (migration 013) — ganho de ponto, recompensa
/// de evento, giro, compra. É a fonte pro "Meu rastro" e, depois, pra saldo.
/// </summary>
public record CreditTransaction(
    [property: JsonPropertyName("type")]          string Type,
    [property: JsonPropertyName("amount")]        int Amount,
    [property: JsonPropertyName("description")]   string? Description,
    [property: JsonPropertyName("balance_after")] int BalanceAfter,
    [property: JsonPropertyName("created_at")]    DateTimeOffset CreatedAt);
