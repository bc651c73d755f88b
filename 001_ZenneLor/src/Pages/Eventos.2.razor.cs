/*
 * Lists the chat-raid events running now, each as a ChatEventBanner, or shows an empty-state
 * message when there are none. A fixed explanation of how joining works is always shown below. The
 * page redraws whenever ChatEventService raises OnChange, using a subscription made in
 * OnInitialized and removed in Dispose.
 */
using ZenneLor.Shared;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZenneLor.Pages;

/// <summary>
/// Página dos eventos de invasão de chat: mostra os que estão acontecendo agora e
/// explica como participar.
/// </summary>
[Route("/eventos")]
public class Eventos : ComponentBase, IDisposable
{
    [Inject] private ChatEventService Events { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tasks-page");
        builder.AddMarkupContent(2,
            "<div class=\"tasks-page__header\"><div>" +
            "<p class=\"empty-state__title\" style=\"margin: 0;\">Eventos</p>" +
            "<p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">" +
            "De vez em quando o app sorteia uma invasão de chat: todo mundo cai no chat do mesmo " +
            "streamer ao mesmo tempo, escreve a palavra combinada e leva créditos.</p>" +
            "</div></div>");

        // HasRunning picks between the banner list and the empty state; the explanation card below
        // renders in both cases.
        if (Events.HasRunning)
        {
            foreach (var evento in Events.Running)
            {
                builder.OpenComponent<ChatEventBanner>(3);
                builder.AddComponentParameter(4, "Event", evento);
                builder.AddComponentParameter(5, "ShowChat", true);
                // Keying each banner by event Id lets Blazor keep the same banner instance for an
                // event as others start, end or change order.
                builder.SetKey(evento.Id);
                builder.CloseComponent();
            }
        }
        else
        {
            builder.AddMarkupContent(6,
                "<div class=\"empty-state\">" +
                "<p class=\"empty-state__title\">Nenhum evento acontecendo agora</p>" +
                "<p class=\"empty-state__hint\">As invasões aparecem aqui sozinhas assim que começam · " +
                "deixe o app aberto pra não perder.</p></div>");
        }

        builder.AddMarkupContent(7,
            "<div class=\"credits-card\"><h2 class=\"credits-card__title\">Como funciona a invasão</h2>" +
            "<ol class=\"invasion-steps\">" +
            "<li>Um streamer parceiro e uma palavra são sorteados, e a invasão aparece aqui e na tela \"Ao vivo\".</li>" +
            "<li>Você clica em <strong>Participar</strong>: o app manda a palavra no chat dele pela sua conta da Kick.</li>" +
            "<li>A Kick aceitando a mensagem, os créditos entram na hora. Palavra escrita direto na Kick não conta.</li>" +
            "</ol>" +
            "<p class=\"credits-card__hint\" style=\"margin-top: var(--space-3);\">" +
            "Sua conta da Kick precisa estar autorizada • é por ela que a mensagem sai. " +
            "A janela é curta de propósito: a ideia é todo mundo chegar junto e movimentar o chat do parceiro.</p>" +
            "</div>");

        builder.CloseElement();
    }

    protected override void OnInitialized() => Events.OnChange += OnEventsChanged;

    /// <summary>
    /// InvokeAsync puts the re-render on the component's dispatcher, so the service can raise
    /// OnChange from any thread.
    /// </summary>
    private void OnEventsChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Events.OnChange -= OnEventsChanged;
}
