/*
 * Shows every chat invasion currently running as a banner, or an empty notice when there is none,
 * above a fixed explanation of how an invasion works. The page subscribes to
 * ChatEventService.OnChange when it starts and re-renders on each change, so banners come and go
 * without leaving the screen. Dispose removes the subscription.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZenneLor.Pages
{
    /// <summary>
    /// Tela do sistema de eventos: as invasões de chat acontecendo agora e, embaixo,
    /// o passo a passo de como uma invasão funciona.
    /// </summary>
    [Route("/eventos")]
    public class Eventos : ComponentBase, IDisposable
    {
        [Inject] private ChatEventService Events { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "tasks-page");
            __builder.AddMarkupContent(2, "<div class=\"tasks-page__header\"><div><p class=\"empty-state__title\" style=\"margin: 0;\">Eventos</p>\n            <p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">\n                De vez em quando o app sorteia uma invasão de chat: todo mundo cai no chat do mesmo streamer ao mesmo tempo, escreve a palavra combinada e leva créditos.\n            </p></div></div>");
            // HasRunning decides between the banner list and the empty notice.
            if (Events.HasRunning)
            {
                foreach (ChatEvent evento in Events.Running)
                {
                    __builder.OpenComponent<ChatEventBanner>(3);
                    __builder.AddComponentParameter(4, "Event", evento);
                    // ShowChat is always true on this page.
                    __builder.AddComponentParameter(5, "ShowChat", true);
                    // Keying by evento.Id keeps each banner's component instance attached to its
                    // event when others start or end, instead of matching banners by list
                    // position.
                    __builder.SetKey(evento.Id);
                    __builder.CloseComponent();
                }
            }
            else
            {
                __builder.AddMarkupContent(6, "<div class=\"empty-state\"><p class=\"empty-state__title\">Nenhum evento acontecendo agora</p>\n            <p class=\"empty-state__hint\">\n                As invasões aparecem aqui sozinhas assim que começam · deixe o app aberto pra não perder.\n            </p></div>");
            }
            __builder.AddMarkupContent(7, "<div class=\"credits-card\"><h2 class=\"credits-card__title\">Como funciona a invasão</h2>\n        <ol class=\"invasion-steps\"><li>Um streamer parceiro e uma palavra são sorteados, e a invasão aparece aqui e na tela \"Ao vivo\".</li>\n            <li>Você clica no botão da palavra: o app manda a palavra no chat dele pela sua conta de apoio da Twitch.</li>\n            <li>A Twitch aceitando a mensagem, os créditos entram na hora. Palavra escrita direto na Twitch não conta.</li></ol>\n        <p class=\"credits-card__hint\" style=\"margin-top: var(--space-3);\">\n            A sua conta de apoio precisa estar conectada • é por ela que a mensagem sai, nunca pela do seu canal.\n            A janela é curta de propósito: a ideia é todo mundo chegar junto e movimentar o chat do parceiro.\n        </p></div>");
            __builder.CloseElement();
        }

        protected override void OnInitialized() => Events.OnChange += OnEventsChanged;

        /// <summary>
        /// Sent through InvokeAsync because the event may fire off the renderer's context.
        /// </summary>
        private void OnEventsChanged() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Without this removal the service would keep calling a closed page.
        /// </summary>
        public void Dispose() => Events.OnChange -= OnEventsChanged;
    }
}
