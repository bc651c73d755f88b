using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

/// <summary>Assinatura do usuario.</summary>
public record MySubscription(
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("plan_name")] string PlanName,
    [property: JsonPropertyName("price")] decimal Price,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("current_period_end")] DateTime? PeriodEnd,
    [property: JsonPropertyName("since")] DateTimeOffset? Since)
{
    /// <summary>Plano gratuito (ferro).</summary>
    public bool IsFree => Plan == "ferro";

    /// <summary>Indica se o status da assinatura e "active".</summary>
    public bool Ativa => Status == "active";
}
