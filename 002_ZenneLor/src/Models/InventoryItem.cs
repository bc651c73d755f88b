/*
 * Describes one inventory reward read from JSON, with its expiry and usage times, and turns the
 * raw kind and source codes into Portuguese display text. The computed properties read the clock
 * on every access, so their values change over time without the record changing.
 */
using System.Text.Json.Serialization;

namespace ZenneLor.Models;

/// Um item do inventário: boost grátis, tarefa grátis ou desconto de loja.
public partial record InventoryItem(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("amount")] int Amount,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("used_at")] DateTimeOffset? UsedAt)
{
    /// <summary>
    /// An item with no ExpiresAt never expires; one whose limit equals the current instant already
    /// counts as expired.
    /// </summary>
    public bool Vencido => ExpiresAt is { } limite && limite <= DateTimeOffset.UtcNow;
    public bool Usado => UsedAt is not null;
    public bool Disponivel => !Usado && !Vencido;
    /// <summary>
    /// Null both when there is no expiry and when it has passed. For example, an expiry two hours
    /// ahead gives about two hours.
    /// </summary>
    public TimeSpan? TempoRestante => ExpiresAt is { } limite && limite > DateTimeOffset.UtcNow
        ? limite - DateTimeOffset.UtcNow
        : null;

    /// <summary>
    /// Unknown kinds fall back to the raw Kind code. "free_task" uses the singular only when Amount
    /// is exactly 1.
    /// </summary>
    public string Titulo => Kind switch
    {
        "shop_discount" => $"{Amount}% de desconto na Loja",
        "boost_hours" => $"{Amount}h de impulso grátis",
        "free_task" => Amount == 1 ? "1 tarefa grátis" : $"{Amount} tarefas grátis",
        _ => Kind,
    };

    public string Descricao => Kind switch
    {
        "shop_discount" => "Escolha na Loja na hora de assinar um plano. Some quando vencer.",
        "boost_hours" => "Impulsiona seu canal sem gastar crédito nenhum.",
        "free_task" => "Conclui uma tarefa sem precisar cumprir o objetivo.",
        _ => "",
    };

    /// <summary>
    /// Unknown sources are shown as the raw Source code.
    /// </summary>
    public string Origem => Source switch
    {
        "wheel" => "Roleta de prêmios",
        "battle_pass" => "Passe de Batalha",
        "admin" => "Ajuste do admin",
        "plano" => "Plano Diamante",
        _ => Source,
    };
}
