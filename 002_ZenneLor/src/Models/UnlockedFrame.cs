using System.Text.Json.Serialization;

namespace ZenneLor.Models;

/// Uma moldura que a conta já desbloqueou (linha de get_my_frames).
public record UnlockedFrame([property: JsonPropertyName("frame_key")] string FrameKey);
