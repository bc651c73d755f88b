/*
 * Immutable user record; JSON keys "id" and "email" map to Id and Email.
 */
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

public record AuthUser(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email);
