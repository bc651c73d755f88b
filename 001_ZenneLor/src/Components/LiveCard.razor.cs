/*
 * Backs one playing live in the home grid. It embeds the channel's player, muted or not as the
 * channel says, and raises OnToggleMute with the channel Id; the parent keeps the mute state, and
 * the new flag reloads the player. Viewer count, live time and the avatar's initial come from
 * Formatos.
 */
using Microsoft.AspNetCore.Components;
using ZenneLor.Models;

namespace ZenneLor.Components;

public partial class LiveCard : ComponentBase
{
    [Parameter, EditorRequired] public Channel Channel { get; set; } = default!;
    [Parameter, EditorRequired] public EventCallback<string> OnToggleMute { get; set; }

    /// <summary>
    /// Same players as the chat-help station: the Twitch embed names localhost as its parent host.
    /// The muted flag is lowercased, so True becomes true in the query string.
    /// </summary>
    private string EmbedUrl
    {
        get
        {
            var mudo = Channel.IsMuted.ToString().ToLowerInvariant();
            return Channel.EhTwitch
                ? $"https://player.twitch.tv/?channel={Uri.EscapeDataString(Channel.Slug)}&parent=localhost&autoplay=true&muted={mudo}"
                : $"https://player.kick.com/{Channel.Slug}?autoplay=true&muted={mudo}";
        }
    }

    private Task HandleToggleMute() => OnToggleMute.InvokeAsync(Channel.Id);
}
