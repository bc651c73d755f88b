/*
 * Lists partner channels from the shared ChannelStore, filtered and ordered by Online and cut to
 * eight by Visible unless the user expands the list. Clicking a row awaits promoting that channel
 * to the hero player, then navigates to the home page. Each row can open a chat composer. Only one
 * composer is open at a time, because _composerFor holds a single channel Id. A send goes through
 * the help service, and the outcome shows under the row that sent it. The component subscribes to
 * store changes in OnInitialized and unsubscribes in Dispose.
 */
using System.Globalization;
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Components;

/// <summary>
/// Rail of channels you can help.
/// </summary>
public partial class ChannelRail : ComponentBase, IDisposable
{
    /// <summary>
    /// Off by default: offline partners just aren't listed here.
    /// LTL_MOSTRAR_OFFLINE=1 lists them too.
    /// </summary>
    private static readonly bool MostrarOffline =
        Environment.GetEnvironmentVariable("LTL_MOSTRAR_OFFLINE") == "1";

    /// <summary>Rendered as an embedded card, without the roomier rail chrome.</summary>
    [Parameter] public bool Embutido { get; set; }

    [Inject] private ChannelStore Store { get; set; } = default!;
    [Inject] private KickAuthService KickAuth { get; set; } = default!;
    [Inject] private ITwitchConta Twitch { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private ChatHelpService Help { get; set; } = default!;
    [Inject] private PointsService Points { get; set; } = default!;

    // ── Help user chat ───────────────────────────────────────────────────

    private string _message = string.Empty;
    /// <summary>
    /// Id of the row whose composer is open; null means every row shows its open button instead.
    /// </summary>
    private string? _composerFor;
    private bool _sending;
    /// <summary>
    /// Ties the feedback text to one row, so a result appears only under the channel that produced
    /// it, even after the composer closes.
    /// </summary>
    private string? _feedbackFor;
    private string? _feedback;
    private bool _feedbackOk;

    /// <summary>
    /// Opens the composer under a row, closing whichever one was open.
    /// </summary>
    private void OpenComposer(Channel channel)
    {
        _composerFor = channel.Id;
        _message = string.Empty;
        _feedback = null;
        _feedbackFor = null;
    }

    private async Task SendHelp(Channel channel)
    {
        // Re-rendering before the await disables the input and shows the pending "…" button while
        // the request runs.
        _sending = true;
        _feedback = null;
        StateHasChanged();

        var result = await Help.HelpAsync(
            Auth, Points, channel.Slug, _message, twitch: true);

        _sending = false;
        _feedbackFor = channel.Id;
        _feedbackOk = result.Ok;
        // On success the composer closes and the text clears. On failure the composer stays open
        // with the typed message kept, so the user can retry.
        if (result.Ok)
        {
            _feedback = result.FirstTimeOnChannel ? $"+{result.Credits} créditos · dobro por ser canal novo pra você!" : $"+{result.Credits} créditos · valeu por ajudar!";
            _composerFor = null;
            _message = string.Empty;
        }
        else
        {
            _feedback = result.Error;
        }
    }

    /// <summary>
    /// Live channels only, unless MostrarOffline is on; then the channel you're
    /// logged in with goes first. After that live before offline, impulsionadas
    /// first, and among those the bigger audience first.
    /// </summary>
    private List<Channel> Online =>
        Store.Channels
            .Where(c => c.IsLive || MostrarOffline)
            .OrderByDescending(c => MostrarOffline && string.Equals(
                c.Slug, KickAuth.LinkedSlug ?? Twitch.Login, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(c => c.IsLive)
            .ThenByDescending(c => c.IsBoosted)
            .ThenByDescending(c => c.ViewerCount)
            .ToList();

    private const int CollapsedCount = 8;
    private bool _expanded;

    /// <summary>
    /// Online is rebuilt from the store on every access, so the count, the cut and the "Mostrar
    /// mais" total all reflect the current store contents.
    /// </summary>
    private IEnumerable<Channel> Visible =>
        _expanded ? Online : Online.Take(CollapsedCount);

    protected override void OnInitialized()
    {
        // Re-render whenever the shared store changes.
        Store.OnChange += OnStoreChanged;
    }

    /// <summary>
    /// InvokeAsync routes the re-render through the component's dispatcher, whichever thread raises
    /// OnChange.
    /// </summary>
    private void OnStoreChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Puxa o canal clicado pro player do topo do app e volta pra página inicial.
    /// </summary>
    private async Task OpenChannel(Channel channel)
    {
        // Awaited so the store has the new hero before the home page is shown.
        await Store.PromoteToHeroAsync(channel.Id);
        Nav.NavigateTo("/");
    }

    /// <summary>
    /// The pt-BR culture gives a comma decimal. For example, 1234 becomes 1.234m, which formats as
    /// "1,2 mil". 999 stays "999".
    /// </summary>
    private static string FormatViewers(int count) =>
        count < 1000
            ? count.ToString()
            : (count / 1000m).ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + " mil";

    private static string FormatUptime(DateTimeOffset? startedAt)
    {
        // No start time at all falls back to the generic label.
        if (startedAt is not { } started)
        {
            return "ao vivo";
        }

        var span = DateTimeOffset.UtcNow - started;
        // A start time later than now also falls back to the generic label instead of showing a
        // negative age.
        if (span < TimeSpan.Zero)
        {
            return "ao vivo";
        }
        // Under an hour shows the minutes component, so 45 minutes reads "há 45min". Otherwise
        // whole hours are truncated, so 2h30 (TotalHours 2.5) reads "há 2h".
        return span.TotalHours < 1 ? $"há {span.Minutes}min" : $"há {(int)span.TotalHours}h";
    }

    /// <summary>
    /// Detaches the handler so the store stops calling into a disposed component.
    /// </summary>
    public void Dispose() => Store.OnChange -= OnStoreChanged;
}
