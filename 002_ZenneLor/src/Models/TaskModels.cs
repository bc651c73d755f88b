using System.Text.Json.Serialization;

namespace ZenneLor.Models;

// O que quem aceita a tarefa precisa fazer no canal do criador.
[JsonConverter(typeof(JsonStringEnumConverter<TaskRequirement>))]
public enum TaskRequirement { Follow, Subscribe }

/// <summary>
/// The type value the server stores for each requirement, and the label the cards show.
/// </summary>
public static class TaskKinds
{
    public static string ToDbValue(TaskRequirement requirement) =>
        requirement == TaskRequirement.Subscribe ? "subscribe" : "follow";

    public static string Label(TaskRequirement requirement) =>
        requirement == TaskRequirement.Subscribe ? "Inscrever-se" : "Seguir";
}

/// Uma tarefa de outro criador que ainda tem vagas.
public record AvailableTask(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("kick_slug")] string KickSlug,
    [property: JsonPropertyName("reward")] int Reward,
    [property: JsonPropertyName("slots_left")] int SlotsLeft,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("creator_avatar_url")] string? CreatorAvatarUrl,
    [property: JsonPropertyName("requirement")] TaskRequirement Requirement);

/// Uma tarefa que eu criei, com as vagas já tomadas.
public record MyTask(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("reward")] int Reward,
    [property: JsonPropertyName("slots_taken")] int SlotsTaken,
    [property: JsonPropertyName("max_slots")] int MaxSlots,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("requirement")] TaskRequirement Requirement)
{
    public bool IsFull => SlotsTaken >= MaxSlots;
    public bool IsExpired => ExpiresAt <= DateTimeOffset.UtcNow;
}
