using System.Text.Json.Serialization;

namespace ZenneLor.Services;

/// <summary>
/// A Twitch account as the twitch_*_status and twitch_*_exchange functions return it.
/// PodeSeguir tells whether the support account was authorized to read follows.
/// </summary>
public record TwitchStatus(
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("login")] string? Login,
    [property: JsonPropertyName("avatar")] string? Avatar,
    [property: JsonPropertyName("pode_seguir")] bool PodeSeguir);

/// <summary>
/// Texts for the error codes the Twitch functions send in "message".
/// </summary>
public static class TwitchErros
{
    public static readonly Dictionary<string, string> Mapa = new()
    {
        ["not_authenticated"] = "Sessão expirada. Entre de novo.",
        ["no_app_credentials"] = "O app da Twitch ainda não foi cadastrado no servidor.",
        ["twitch_rejected"] = "A Twitch recusou a autorização. Tenta de novo.",
        ["not_connected"] = "Sua conta da Twitch não está autorizada. Conecte de novo.",
        ["refresh_failed"] = "A autorização da Twitch expirou. Conecte de novo.",
    };
}
