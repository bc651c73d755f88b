/*
 * Backs one tile in the rotation. It embeds the channel's player and raises parent callbacks for
 * mute, reorder and promote, each carrying the channel Id. The parent keeps the order and mute
 * state; Index and Total here only enable the move buttons, and the reorder offset is -1 or +1.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using ZenneLor.Models;
using System.Threading.Tasks;

namespace ZenneLor.Components;

public partial class StreamTile : ComponentBase
{
    static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

    [Parameter, EditorRequired] public Channel Channel { get; set; } = default!;
    [Parameter] public int Index { get; set; }
    [Parameter] public int Total { get; set; }
    [Parameter] public bool IsHero { get; set; }
    [Parameter, EditorRequired] public EventCallback<string> OnToggleMute { get; set; }
    [Parameter] public EventCallback<(string, int)> OnReorder { get; set; }
    [Parameter] public EventCallback<string> OnPromote { get; set; }

    private bool CanMoveLeft => Index > 0;
    private bool CanMoveRight => Index < Total - 1;

    /// <summary>
    /// The muted flag is lowercased, so True becomes true in the query string.
    /// </summary>
    private string EmbedUrl =>
        $"https://player.kick.com/{Channel.Slug}?autoplay=true&muted={Channel.IsMuted.ToString().ToLowerInvariant()}";

    private Task HandleToggleMute() => OnToggleMute.InvokeAsync(Channel.Id);
    private Task HandleMoveLeft() => OnReorder.InvokeAsync((Channel.Id, -1));
    private Task HandleMoveRight() => OnReorder.InvokeAsync((Channel.Id, 1));
    private Task HandlePromote() => OnPromote.InvokeAsync(Channel.Id);

    /// <summary>
    /// A missing or future start shows a bullet. Ninety minutes gives 1h30m, and 45 minutes gives
    /// 45min.
    /// </summary>
    private static string FormatDuration(DateTimeOffset? startedAt)
    {
        if (startedAt is not {} start) return "•";
        var diff = DateTimeOffset.UtcNow - start;
        if (diff < TimeSpan.Zero) return "•";
        if (diff.TotalHours >= 1)
            return $"{(int)diff.TotalHours}h{diff.Minutes:00}m";
        return $"{diff.Minutes}min";
    }
}
