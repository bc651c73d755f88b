/*
 * Shows a running chat-raid event: the target channel, the word to post, the reward, the
 * participant count and the countdown. It can also show an embedded chat. Clicking the button runs
 * two steps in order: the word is sent through ChatHelp, and only if that succeeds are the credits
 * claimed through Events. Two things trigger re-renders: the shared ChatEventService raises
 * OnChange, and a private 20-second timer ticks. Dispose tears both down.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

public class ChatEventBanner : ComponentBase, IDisposable
{
    [Inject] private ChatHelpService ChatHelp { get; set; } = null!;
    [Inject] private PointsService Points { get; set; } = null!;
    [Inject] private SupabaseAuthService Auth { get; set; } = null!;
    [Inject] private ChatEventService Events { get; set; } = null!;

    /// <summary>
    /// Marked EditorRequired and read without a null check in every render, so the parent must
    /// always supply it.
    /// </summary>
    [Parameter, EditorRequired] public ChatEvent Event { get; set; } = null!;
    [Parameter] public bool ShowChat { get; set; } = true;

    private bool _busy;
    /// <summary>
    /// Set only after a successful claim in this instance. The view also treats ev.AlreadyClaimed
    /// as done, which covers claims made earlier.
    /// </summary>
    private bool _claimed;
    private string _busyLabel = "Aguarde…";
    private string? _error;
    /// <summary>
    /// Stops the tick loop that OnInitialized starts. It is cancelled and disposed only in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _tickCts = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var ev = Event;
        // Once the event stops running, nothing is emitted. The 20-second tick makes the banner
        // vanish by itself within that interval.
        if (!ev.IsRunning)
            return;

        builder.OpenElement(0, "div");
        // When not claimed, the class ends with a trailing space ("invasion "). The --done
        // modifier is added only after the claim succeeds here.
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
            // A null RotationMinutes is shown as 5, so the label reads "5min cada" when the event
            // sets no duration.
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

        // Either flag hides the button for good. A successful claim therefore cannot be repeated
        // from this instance, even if the service later reports AlreadyClaimed as false.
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
            // The event captured at render time is passed on, so a click uses the Word and
            // KickSlug shown on screen at that moment.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Participate(ev)));
            // While busy, the label shows the current step, which Participate switches between the
            // sending and the claiming texts.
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
            // The slug is escaped because it is placed in the URL path. A slug with a space or a
            // slash cannot break the path.
            builder.AddAttribute(59, "src", "https://www.twitch.tv/embed/" + Uri.EscapeDataString(ev.KickSlug) + "/chat?parent=localhost&darkpopout");
            builder.AddAttribute(60, "title", "Chat de " + ev.KickSlug);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Subscribing here must be matched by the removal in Dispose. Otherwise the service keeps
        // a reference to a removed component and keeps calling it.
        Events.OnChange += OnEventsChanged;
        _ = RunTickAsync(_tickCts.Token);
    }

    private void OnEventsChanged()
    {
        // The callback is routed through InvokeAsync so the render runs on the component's
        // dispatcher, whatever thread raises OnChange.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task RunTickAsync(CancellationToken token)
    {
        try
        {
            // The loop re-renders so the countdown text and the IsRunning check stay current
            // without any service event. The countdown therefore steps in 20-second jumps.
            while (!token.IsCancellationRequested)
            {
                // Cancelling the token during the delay throws TaskCanceledException, which ends
                // the loop through the catch below.
                await Task.Delay(TimeSpan.FromSeconds(20), token);
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (TaskCanceledException)
        {
            // encerrado com o componente.
        }
    }

    private async Task Participate(ChatEvent ev)
    {
        _error = null;
        _busy = true;
        _busyLabel = "Enviando no chat…";
        // An explicit render is needed before the first await so the disabled button and the
        // sending label appear at once. The handler's automatic re-render only comes after the
        // method returns.
        StateHasChanged();

        // Palavra → chat da Twitch, pela conta do participante. Ninguém recebe sem
        // ter de fato mandado a palavra.
        var error = await ChatHelp.EnviarTwitchAsync(Auth, ev.KickSlug, ev.Word);
        // If the send fails, the claim is never attempted, so credits depend on the word actually
        // being sent.
        if (error != null)
        {
            _busy = false;
            _error = error;
            return;
        }

        _busyLabel = "Recebendo os créditos…";
        StateHasChanged();
        var claimError = await Events.ClaimAsync(Auth, ev, Points);
        _busy = false;
        // Only a null result counts as success. Any text is shown as the error and leaves the
        // button enabled for a retry.
        if (claimError == null)
            _claimed = true;
        else
            _error = claimError;
    }

    /// <summary>
    /// Whole minutes are shown from one minute up, with the fraction cut off: 90 seconds gives
    /// "1min", 3 hours gives "180min". Below a minute it shows seconds, so 45 seconds gives "45s".
    /// </summary>
    private static string FormatLeft(TimeSpan left)
    {
        if (left.TotalMinutes >= 1)
            return $"{(int)left.TotalMinutes}min";
        return $"{left.Seconds}s";
    }

    public void Dispose()
    {
        Events.OnChange -= OnEventsChanged;
        // Cancel runs before Dispose. Calling Cancel on an already disposed source would throw
        // ObjectDisposedException.
        _tickCts.Cancel();
        _tickCts.Dispose();
    }
}
