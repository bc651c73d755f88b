/*
 * Lists partner channels from the shared channel store as a side rail and lets the user post a
 * chat message to one of them for credits. Each render reads the store through the sorted Online
 * list and the capped Visible view, so the rail always follows the store's current contents. Only
 * one channel at a time has its composer open. Its text, its sending flag and the last send's
 * feedback live in fields that SendHelp fills after awaiting the chat service. Clicking a channel
 * promotes it in the store first and only then navigates home. The store's change event is
 * subscribed in OnInitialized and released in Dispose.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Components;

/// <summary>
/// Canais que o usuário ajuda.
///
/// O site mostra <b>tudo o que está ao vivo</b> na plataforma, com os impulsionados
/// e os de mais público primeiro.
///
/// Offline: só aparecem quando ligados pela variável de ambiente LTL_MOSTRAR_OFFLINE;
/// aí o canal vinculado do usuário vem na frente.
/// </summary>
public class ChannelRail : ComponentBase, IDisposable
{
    /// <summary>
    /// Number of channels shown while collapsed; the "show more" button appears only when Online
    /// has more than this.
    /// </summary>
    private const int CollapsedCount = 8;

    /// <summary>
    /// Read once per process, so changing the variable after startup has no effect; only the exact
    /// value "1" turns it on.
    /// </summary>
    private static readonly bool MostrarOffline = Environment.GetEnvironmentVariable("LTL_MOSTRAR_OFFLINE") == "1";

    /// <summary>
    /// Toggled by the "show more" button; switches Visible between the first eight channels and the
    /// whole Online list.
    /// </summary>
    private bool _expanded;

    // Quem está com o painel de chat aberto, e o que está sendo enviado.
    private string? _composerFor;
    /// <summary>
    /// Bound to the input of the open composer and cleared whenever a composer opens or a send
    /// succeeds.
    /// </summary>
    private string _message = string.Empty;
    /// <summary>
    /// True while a send is awaited; disables the input and the button and swaps the button label
    /// to "…".
    /// </summary>
    private bool _sending;

    // Resultado do último envio.
    private string? _feedbackFor;
    /// <summary>
    /// A null value hides the feedback paragraph even when _feedbackFor matches.
    /// </summary>
    private string? _feedback;
    private bool _feedbackOk;

    [Inject]
    private PointsService Points { get; set; } = default!;

    [Inject]
    private SupabaseAuthService Auth { get; set; } = default!;

    [Inject]
    private ChatHelpService Help { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private KickAuthService KickAuth { get; set; } = default!;

    [Inject]
    private ChannelStore Store { get; set; } = default!;

    /// <summary>
    /// Quando true, a barra é desenhada como parte do conteúdo central.
    /// Mantém a mesma barra em qualquer tela sem duplicar markup.
    /// </summary>
    [Parameter]
    public bool Embutido { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "rail " + (Embutido ? "rail--embutido" : "rail--channels"));
        builder.AddMarkupContent(2, "<div class=\"rail__header\"><p class=\"rail__title\">Canais que você ajuda</p></div>");

        // The store's load state is checked before its contents, so an empty list still shows
        // "loading" until the first load finishes.
        if (!Store.HasLoaded)
        {
            builder.AddMarkupContent(3, "<p class=\"rail__empty\">Carregando…</p>");
        }
        else if (Store.Channels.Count == 0)
        {
            builder.AddMarkupContent(4, "<p class=\"rail__empty\">Nenhum parceiro cadastrado ainda.</p>");
        }
        else if (Online.Count == 0)
        {
            builder.AddMarkupContent(5, "<p class=\"rail__empty\">Nenhum parceiro ao vivo agora.</p>");
        }
        else
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "rail__list");

            // Sequence numbers are fixed constants, so every item reuses the same numbers, as the
            // diff expects inside a loop.
            foreach (Channel channel in Visible)
            {
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "type", "button");
                builder.AddAttribute(10, "class", "rail-channel");
                builder.AddAttribute(11, "title", "Assistir @" + channel.Slug);
                // The lambda captures the loop variable, so each button opens its own channel.
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenChannel(channel)));

                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "rail-channel__avatar");
                if (channel.AvatarUrl != null)
                {
                    builder.OpenElement(15, "img");
                    builder.AddAttribute(16, "src", channel.AvatarUrl);
                    // Adding the attribute without a value renders an empty alt, which marks the
                    // avatar as decorative because the name is shown beside it.
                    builder.AddAttribute(17, "alt");
                    builder.CloseElement();
                }
                else
                {
                    // With no avatar, the first letter of the slug stands in, for example "gaules"
                    // gives "G".
                    builder.AddContent(18, channel.Slug.Substring(0, 1).ToUpperInvariant());
                }
                builder.CloseElement();
                builder.AddMarkupContent(19, " ");

                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "rail-channel__body");
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "rail-channel__name");
                builder.AddContent(24, channel.Slug);
                builder.CloseElement();
                builder.AddMarkupContent(25, " ");
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "rail-channel__sub");
                // Boosted channels show the boost badge in place of their uptime.
                if (channel.IsBoosted)
                {
                    builder.AddMarkupContent(28, "<span class=\"rail-channel__boost\">⚡ Impulso</span>");
                }
                else
                {
                    builder.AddContent(29, FormatUptime(channel.StartedAt));
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(30, " ");

                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "rail-channel__count");
                builder.AddMarkupContent(33, "<span class=\"rail-channel__dot\" aria-hidden=\"true\"></span> ");
                builder.AddContent(34, FormatViewers(channel.ViewerCount));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "rail-help");
                // Only the channel whose Id equals _composerFor gets the form; every other channel
                // shows the open button.
                if (_composerFor == channel.Id)
                {
                    builder.OpenElement(37, "form");
                    builder.AddAttribute(38, "class", "rail-help__form");
                    builder.AddAttribute(39, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => SendHelp(channel)));
                    // Stops the browser's own form submission, so only SendHelp handles the
                    // submit.
                    builder.AddEventPreventDefaultAttribute(40, "onsubmit", true);

                    builder.OpenElement(41, "input");
                    builder.AddAttribute(42, "class", "rail-help__input");
                    builder.AddAttribute(43, "maxlength", "140");
                    builder.AddAttribute(44, "placeholder", "Escreva no chat dele…");
                    builder.AddAttribute(45, "value", _message);
                    // A bool attribute is left out when false, so the input is editable except
                    // while sending.
                    builder.AddAttribute(46, "disabled", _sending);
                    // Updates _message on every keystroke, so SendHelp always reads the latest
                    // text and a re-render does not wipe what was typed.
                    builder.AddAttribute(47, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                    {
                        _message = e.Value?.ToString() ?? string.Empty;
                    }));
                    builder.CloseElement();
                    builder.AddMarkupContent(48, " ");

                    builder.OpenElement(49, "button");
                    builder.AddAttribute(50, "type", "submit");
                    builder.AddAttribute(51, "class", "rail-help__send");
                    builder.AddAttribute(52, "disabled", _sending);
                    builder.AddContent(53, _sending ? "…" : "Enviar");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(54, "button");
                    builder.AddAttribute(55, "type", "button");
                    builder.AddAttribute(56, "class", "rail-help__open");
                    builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenComposer(channel)));
                    builder.AddMarkupContent(58, "✎ Ajudar no chat");
                    builder.CloseElement();
                }

                // Feedback stays under the channel it was for, even after that channel's composer
                // closes on success.
                if (_feedbackFor == channel.Id && _feedback != null)
                {
                    builder.OpenElement(59, "p");
                    builder.AddAttribute(60, "class", "rail-help__feedback " + (_feedbackOk ? "is-ok" : "is-error"));
                    builder.AddContent(61, _feedback);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();

            if (Online.Count > CollapsedCount)
            {
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "type", "button");
                builder.AddAttribute(64, "class", "rail__more");
                builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _expanded = !_expanded; }));
                // The label counts the hidden channels, for example 11 online gives "Mostrar mais
                // (3)".
                builder.AddContent(66, _expanded ? "Mostrar menos" : $"Mostrar mais ({Online.Count - CollapsedCount})");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>Abre o painel de mensagem de um canal.</summary>
    private void OpenComposer(Channel channel)
    {
        // Opening a composer for another channel drops its unsent text, because _message is shared
        // by all channels.
        _composerFor = channel.Id;
        _message = string.Empty;
        _feedback = null;
        _feedbackFor = null;
    }

    /// <summary>Envia a mensagem no chat do canal e mostra o resultado.</summary>
    private async Task SendHelp(Channel channel)
    {
        // StateHasChanged runs before the await so the disabled input and the "…" label show while
        // the request is in flight.
        _sending = true;
        _feedback = null;
        StateHasChanged();

        ChatHelpResult result = await Help.HelpAsync(Auth, Points, channel.Slug, _message);

        _sending = false;
        // Feedback is tied to the channel from the call, not to _composerFor, so it lands under
        // the channel that was sent to.
        _feedbackFor = channel.Id;
        _feedbackOk = result.Ok;

        if (result.Ok)
        {
            _feedback = result.FirstTimeOnChannel
                ? $"+{result.Credits} créditos · dobro por ser canal novo pra você!"
                : $"+{result.Credits} créditos · valeu por ajudar!";
            // Success closes the composer and clears the text; on failure both stay so the user
            // can edit and retry.
            _composerFor = null;
            _message = string.Empty;
        }
        else
        {
            _feedback = result.Error;
        }
    }

    /// <summary>
    /// Quem de fato aparece na barra: o que está ao vivo (e, se ligado via variável
    /// de ambiente, também o que está offline, com o canal vinculado do usuário na
    /// frente). Depois vêm os impulsionados e os de maior público.
    /// </summary>
    private List<Channel> Online => Store.Channels
        .Where(c => c.IsLive || MostrarOffline)
        .OrderByDescending(c => MostrarOffline && string.Equals(c.Slug, KickAuth.LinkedSlug, StringComparison.OrdinalIgnoreCase))
        .ThenByDescending(c => c.IsLive)
        .ThenByDescending(c => c.IsBoosted)
        .ThenByDescending(c => c.ViewerCount)
        .ToList();

    /// <summary>
    /// Online is rebuilt on every read.
    /// </summary>
    private IEnumerable<Channel> Visible =>
        _expanded ? Online : Online.Take(CollapsedCount);

    protected override void OnInitialized() => Store.OnChange += OnStoreChanged;
    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's dispatcher, whatever thread raises
    /// OnChange.
    /// </summary>
    private void OnStoreChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The promote call is awaited before navigating, so the home page finds the chosen channel
    /// already in the main player.
    /// </summary>
    private async Task OpenChannel(Channel channel)
    {
        // Primeiro coloca a live no player principal.
        await Store.PromoteToHeroAsync(channel.Id);

        // Depois navega para a página principal.
        Nav.NavigateTo("/", false, false);
    }

    /// <summary>
    /// Cultura pt-BR fixa para a vírgula decimal (1,2 mil) — sem isso o mesmo
    /// número aparece como 1.2 mil se o idioma estiver em inglês.
    /// </summary>
    private static string FormatViewers(int count) => count < 1000
        ? count.ToString()
        : (count / 1000m).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " mil";

    /// <summary>"há 2min" / "há 1h" a partir do momento em que a live começou.</summary>
    private static string FormatUptime(DateTimeOffset? startedAt)
    {
        if (startedAt is null)
        {
            return "ao vivo";
        }

        TimeSpan elapsed = DateTimeOffset.UtcNow - startedAt.Value;

        if (elapsed < TimeSpan.Zero)
        {
            return "ao vivo";
        }

        // Whole hours are truncated once past an hour, for example 90 minutes gives "há 1h", while
        // 45 minutes gives "há 45min".
        return elapsed.TotalHours >= 1
            ? $"há {(int)elapsed.TotalHours}h"
            : $"há {elapsed.Minutes}min";
    }

    /// <summary>
    /// Without this unsubscribe, the store keeps a reference to the component and keeps calling its
    /// handler after it leaves the page.
    /// </summary>
    public void Dispose() => Store.OnChange -= OnStoreChanged;
}
