/*
 * Maps the JSON fields "id" and "email" to an immutable user record.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

public record AuthUser(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email);
