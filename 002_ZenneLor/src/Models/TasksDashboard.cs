/*
 * Record read from tasks dashboard JSON, holding available tasks, the user's own tasks, a
 * completed count, and taken versus total active slots.
 */
using System.Text.Json.Serialization;

namespace ZenneLor.Models;

public record TasksDashboard(
    [property: JsonPropertyName("available")]          List<AvailableTask> Available,
    [property: JsonPropertyName("mine")]               List<MyTask> Mine,
    [property: JsonPropertyName("completed_count")]    int CompletedCount,
    [property: JsonPropertyName("active_slots_taken")] int ActiveSlotsTaken,
    [property: JsonPropertyName("active_slots_total")] int ActiveSlotsTotal);
