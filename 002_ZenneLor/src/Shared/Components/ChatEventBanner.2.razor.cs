/*
 * Shows the banner for a running chat event: the word to type, the reward, the time left and how
 * many have joined, with an optional embedded Kick chat. The button first posts the word to the
 * channel through KickChat.SendAsync and only then claims the reward through Events.ClaimAsync.
 * Each call returns an error string or null. The banner re-renders when ChatEventService raises
 * OnChange, and on a 20-second loop started in OnInitialized and cancelled in Dispose, so the
 * countdown keeps moving.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

public class ChatEventBanner : ComponentBase, IDisposable
{
    /// <summary>
    /// BuildRenderTree dereferences this without a null check, so a parent must always supply it.
    /// </summary>
    [Parameter, EditorRequired]
    public ChatEvent Event { get; set; } = null!;

    /// <summary>
    /// When true, the Kick popout chat for the event's channel is embedded below the actions.
    /// </summary>
    [Parameter]
    public bool ShowChat { get; set; } = true;

    [Inject]
    private KickChatService KickChat { get; set; } = null!;

    [Inject]
    private PointsService Points { get; set; } = null!;

    [Inject]
    private SupabaseAuthService Auth { get; set; } = null!;

    [Inject]
    private ChatEventService Events { get; set; } = null!;

    /// <summary>
    /// While true, the button is disabled and shows _busyLabel instead of the call to action.
    /// </summary>
    private bool _busy;
    private string _busyLabel = "Aguarde…";
    /// <summary>
    /// A local success flag, so the confirmation shows right after a claim even before
    /// Event.AlreadyClaimed reflects it.
    /// </summary>
    private bool _claimed;
    private string? _error;
    /// <summary>
    /// Owned by this component; cancelling it ends the RunTickAsync loop.
    /// </summary>
    private readonly CancellationTokenSource _tickCts = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        ChatEvent ev = Event;
        // Returns before opening any element, so the banner renders nothing on any render where
        // the event is not running.
        if (!ev.IsRunning)
        {
            return;
        }

        builder.OpenElement(0, "div");
        // When not claimed, the class becomes "invasion " with a trailing space. The browser
        // ignores the space.
        builder.AddAttribute(1, "class", "invasion " + (_claimed ? "invasion--done" : ""));
        builder.AddMarkupContent(2, "<div class=\"invasion__flare\" aria-hidden=\"true\"></div>\n\n        ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "invasion__head");
        builder.AddMarkupContent(5, "<span class=\"invasion__tag\">⚔ Invasão de chat</span>");
        if (ev.IsRotation)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "invasion__tag invasion__tag--rotation");
            builder.AddMarkupContent(8, "\n                    ↻ Rodízio · ");
            builder.AddContent(9, ev.RotationSize);
            builder.AddMarkupContent(10, " canais · ");
            // A null RotationMinutes is shown as 5.
            builder.AddContent(11, ev.RotationMinutes.GetValueOrDefault(5));
            builder.AddMarkupContent(12, "min cada\n                ");
            builder.CloseElement();
        }
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "invasion__timer");
        builder.AddContent(15, "termina em ");
        builder.AddContent(16, FormatLeft(ev.TimeLeft));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n        ");

        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "class", "invasion__title");
        builder.AddMarkupContent(20, "\n            Todo mundo no chat de ");
        builder.OpenElement(21, "strong");
        builder.AddContent(22, "@");
        builder.AddContent(23, ev.KickSlug);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n\n        ");

        builder.OpenElement(25, "p");
        builder.AddAttribute(26, "class", "invasion__instruction");
        builder.AddMarkupContent(27, "\n            Escreva exatamente esta palavra no chat dele e ganhe ");
        builder.AddContent(28, ev.Reward);
        builder.AddMarkupContent(29, " créditos:\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n\n        ");

        builder.OpenElement(31, "p");
        builder.AddAttribute(32, "class", "invasion__word");
        builder.AddContent(33, ev.Word);
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n\n        ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "invasion__meta");
        builder.OpenElement(37, "span");
        builder.AddContent(38, ev.Participants);
        builder.AddMarkupContent(39, " já participaram");
        builder.CloseElement();
        builder.CloseElement();

        // Either the local flag or the server-side flag switches the button to the confirmation
        // line.
        if (_claimed || ev.AlreadyClaimed)
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "class", "invasion__done");
            builder.AddMarkupContent(42, "✓ Participação confirmada · +");
            builder.AddContent(43, ev.Reward);
            builder.AddMarkupContent(44, " créditos");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "invasion__actions");
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "invasion__button");
            builder.AddAttribute(50, "disabled", _busy);
            // The lambda captures the ev local, so the click acts on the event as it was rendered.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Participate(ev)));
            builder.AddContent(52, _busy ? _busyLabel : "Mandar \"" + ev.Word + "\" no chat");
            builder.CloseElement();
            builder.CloseElement();
            if (_error != null)
            {
                builder.OpenElement(53, "p");
                builder.AddAttribute(54, "class", "invasion__error");
                builder.AddContent(55, _error);
                builder.CloseElement();
            }
        }

        if (ShowChat)
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "invasion__chat");
            builder.OpenElement(58, "iframe");
            // The iframe URL is built by inserting the channel slug into the Kick popout chat
            // path.
            builder.AddAttribute(59, "src", "https://kick.com/popout/" + ev.KickSlug + "/chat");
            builder.AddAttribute(60, "title", "Chat de " + ev.KickSlug);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Unsubscribed in Dispose. Without that, the service would keep this component reachable
        // and keep calling it after removal.
        Events.OnChange += OnEventsChanged;
        // Fire-and-forget: the loop runs until _tickCts is cancelled, and its cancellation
        // exception is handled inside.
        _ = RunTickAsync(_tickCts.Token);
    }

    /// <summary>
    /// Goes through InvokeAsync because OnChange may be raised off the renderer's synchronization
    /// context.
    /// </summary>
    private void OnEventsChanged() => InvokeAsync(StateHasChanged);

    private async Task RunTickAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A delay passed a cancelled token throws TaskCanceledException, which the catch
                // below swallows, so Dispose ends the loop quietly. The timer text can lag by up
                // to 20 seconds.
                await Task.Delay(TimeSpan.FromSeconds(20), token);
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// The order matters: if sending fails, the claim is never tried. The explicit StateHasChanged
    /// calls show each busy label before its await. The final state needs no call because the
    /// click's EventCallback re-renders when this task completes.
    /// </summary>
    private async Task Participate(ChatEvent ev)
    {
        _error = null;
        _busy = true;
        _busyLabel = "Enviando no chat…";
        StateHasChanged();

        string? sendError = await KickChat.SendAsync(Auth, ev.KickSlug, ev.Word);
        if (sendError != null)
        {
            _busy = false;
            _error = sendError;
            return;
        }

        _busyLabel = "Recebendo os créditos…";
        StateHasChanged();
        // Reached only after a successful send. Points is handed to the event service along with
        // the auth service.
        string? claimError = await Events.ClaimAsync(Auth, ev, Points);
        _busy = false;
        if (claimError == null)
        {
            _claimed = true;
        }
        else
        {
            _error = claimError;
        }
    }

    /// <summary>
    /// Whole minutes are truncated and seconds are shown below one minute. For 150 s, TotalMinutes
    /// is 2.5, giving "2min". For 45 s, the result is "45s".
    /// </summary>
    private static string FormatLeft(TimeSpan left) =>
        left.TotalMinutes >= 1 ? $"{(int)left.TotalMinutes}min" : $"{left.Seconds}s";

    /// <summary>
    /// Unsubscribes first, then cancels before disposing the token source so the pending delay is
    /// released.
    /// </summary>
    public void Dispose()
    {
        Events.OnChange -= OnEventsChanged;
        _tickCts.Cancel();
        _tickCts.Dispose();
    }
}
