/*
 * Renders a static help page that explains how chatting in partner channels earns credits, what
 * each help is worth, the daily limits and what does not count. It then hosts the ChatHelpStation
 * component below those sections. All figures are literal text in the markup; nothing here reads
 * them from services, so a change to the real rates or limits has to be mirrored in these strings
 * by hand.
 */
using Microsoft.AspNetCore.Components;
namespace ZenneLor.Pages;
/// <summary>
/// Reachable at /ajuda-no-chat through the router in App, which finds this class by scanning the
/// assembly for the Route attribute.
/// </summary>
[Route("/ajuda-no-chat")]
public class AjudaNoChat : ComponentBase
{
    /// <summary>
    /// Sequence numbers 0 to 7 identify each frame for Blazor's diffing and must stay constant and
    /// increasing; a new block needs its own number rather than reusing one. The line breaks and
    /// spaces inside the strings are emitted as-is, as whitespace text between elements.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    // The outer info-page div wraps every section and the station, and it is closed last, at the
    // end of the method.
    __builder.OpenElement(0, "div");
	// Attributes must be added right after OpenElement and before any child content, as the render
	// tree builder requires.
	__builder.AddAttribute(1, "class", "info-page");
	// Hero block; its hint points to the live partners at the bottom, which is where
	// ChatHelpStation is placed. The SVG is marked aria-hidden, so screen readers skip it.
	__builder.AddMarkupContent(2, "<div class=\"info-hero\">\r\n        <div class=\"info-hero__badge\">\r\n            <svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\">\r\n                <path d=\"M21 12a8 8 0 0 1-8 8H8l-4 3v-4.6A8 8 0 0 1 13 4a8 8 0 0 1 8 8Z\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" />\r\n                <path d=\"M9 12h6M9 9h4\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" />\r\n            </svg>\r\n        </div>\r\n        <div>\r\n            <p class=\"info-hero__eyebrow\">Comunidade</p>\r\n            <h1 class=\"info-hero__title\">Canais que você ajuda</h1>\r\n            <p class=\"info-hero__hint\">\r\n                No fim desta página ficam os parceiros ao vivo agora. Dá pra\r\n                ver a live e mandar uma mensagem no chat deles sem sair do\r\n                app, e cada mensagem vale créditos.\r\n            </p>\r\n        </div>\r\n    </div>\r\n\r\n    ");
	// Three-step guide; the step numbers are literal spans, not a counter, so reordering the cards
	// means editing the numbers too.
	__builder.AddMarkupContent(3, "<div>\r\n        <h2 class=\"info-section-title\">Como ganhar</h2>\r\n        <p class=\"info-section-hint\">São três cliques, tudo de dentro do app.</p>\r\n\r\n        <div class=\"steps-list\">\r\n            <div class=\"step-card\">\r\n                <span class=\"step-card__num\">1</span>\r\n                <div class=\"step-card__body\">\r\n                    <h3>Escolha um parceiro ao vivo</h3>\r\n                    <p>Só aparece quem está transmitindo agora. Canal offline não entra na lista, porque não dá pra assistir nem escrever no chat dele.</p>\r\n                </div>\r\n            </div>\r\n            <div class=\"step-card\">\r\n                <span class=\"step-card__num\">2</span>\r\n                <div class=\"step-card__body\">\r\n                    <h3>Escreva ou reaja</h3>\r\n                    <p>Abre um campo ali mesmo. O que você escrever vai pro chat da Twitch pela sua <strong>conta de apoio</strong>, nunca pela conta do seu canal.</p>\r\n                </div>\r\n            </div>\r\n            <div class=\"step-card\">\r\n                <span class=\"step-card__num\">3</span>\r\n                <div class=\"step-card__body\">\r\n                    <h3>Receba na hora</h3>\r\n                    <p>Os créditos caem no saldo assim que a mensagem sai. O app avisa ali embaixo do canal quanto você ganhou.</p>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n\r\n    ");
	// The bonus row carries the extra is-bonus class; its 30 is twice the normal 15 and is paid
	// once per channel.
	__builder.AddMarkupContent(4, "<div>\r\n        <h2 class=\"info-section-title\">Quanto vale</h2>\r\n        <p class=\"info-section-hint\">O dobro na estreia existe pra empurrar gente nova pros canais menores.</p>\r\n\r\n        <div class=\"limit-list\">\r\n            <div class=\"limit-row\">\r\n                <span class=\"limit-row__value\">15</span>\r\n                <div class=\"limit-row__body\">\r\n                    <h3>Créditos por ajuda</h3>\r\n                    <p>Valor normal, em qualquer canal parceiro ao vivo.</p>\r\n                </div>\r\n            </div>\r\n            <div class=\"limit-row is-bonus\">\r\n                <span class=\"limit-row__value\">30</span>\r\n                <div class=\"limit-row__body\">\r\n                    <h3>Na primeira vez em cada canal</h3>\r\n                    <p>O dobro, uma única vez por canal. Ajudar um parceiro que você nunca ajudou rende sempre mais do que repetir o de sempre.</p>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n\r\n    ");
	// The daily cap follows helps per plan × 15: Grátis 12 × 15 = 180, Prata 15 × 15 = 225, Ouro
	// 20 × 15 = 300, Diamante 30 × 15 = 450. The 180 to 450 range and the 12 to 30 range must
	// therefore change together with the plan list.
	__builder.AddMarkupContent(5, "<div>\r\n        <h2 class=\"info-section-title\">Os limites</h2>\r\n        <p class=\"info-section-hint\">\r\n            Sem eles bastaria escrever em looping pra imprimir crédito · e os\r\n            parceiros levariam uma enxurrada de spam, que é o contrário de ajudar.\r\n        </p>\r\n\r\n        <div class=\"limit-list\">\r\n            <div class=\"limit-row\">\r\n                <span class=\"limit-row__value\">30<small>min</small></span>\r\n                <div class=\"limit-row__body\">\r\n                    <h3>De espera por canal</h3>\r\n                    <p>Depois de ajudar um canal, esse canal só volta a pagar meia hora depois. Nesse meio tempo dá pra ajudar os outros normalmente.</p>\r\n                </div>\r\n            </div>\r\n            <div class=\"limit-row\">\r\n                <span class=\"limit-row__value\">12<small>a 30</small></span>\r\n                <div class=\"limit-row__body\">\r\n                    <h3>Ajudas pagas por dia</h3>\r\n                    <p>Depende do plano: Grátis 12, Prata 15, Ouro 20, Diamante 30. O contador zera à meia-noite (horário de Brasília). Passando disso você ainda pode escrever no chat, só não ganha mais créditos naquele dia.</p>\r\n                </div>\r\n            </div>\r\n            <div class=\"limit-row\">\r\n                <span class=\"limit-row__value\">180<small>a 450</small></span>\r\n                <div class=\"limit-row__body\">\r\n                    <h3>Teto de créditos por dia</h3>\r\n                    <p>Ajudas do seu plano × 15 créditos (no Grátis, 12 × 15 = 180; no Diamante, 30 × 15 = 450). A primeira ajuda em cada canal vale o dobro, mas isso só acontece uma vez por canal.</p>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n\r\n    ");
	// Exclusions grid; the amber and purple icon modifier classes are the only styling that
	// differs between cards.
	__builder.AddMarkupContent(6, "<div>\r\n        <h2 class=\"info-section-title\">O que não conta</h2>\r\n\r\n        <div class=\"feature-grid\">\r\n            <div class=\"feature-card\">\r\n                <div class=\"feature-card__icon feature-card__icon--amber\">\r\n                    <svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\">\r\n                        <circle cx=\"12\" cy=\"8\" r=\"4\" stroke=\"currentColor\" stroke-width=\"1.8\" />\r\n                        <path d=\"M4 20c0-4 3.5-6 8-6s8 2 8 6\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" />\r\n                    </svg>\r\n                </div>\r\n                <h3>Seu próprio canal</h3>\r\n                <p>Escrever no seu chat não paga. Seria só tirar crédito de um bolso e pôr no outro.</p>\r\n            </div>\r\n            <div class=\"feature-card\">\r\n                <div class=\"feature-card__icon feature-card__icon--amber\">\r\n                    <svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\">\r\n                        <circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"1.8\" />\r\n                        <path d=\"M8 8l8 8M16 8l-8 8\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" />\r\n                    </svg>\r\n                </div>\r\n                <h3>Canal de fora</h3>\r\n                <p>Só canal cadastrado como parceiro entra. Chat de qualquer outro streamer não gera crédito.</p>\r\n            </div>\r\n            <div class=\"feature-card\">\r\n                <div class=\"feature-card__icon feature-card__icon--purple\">\r\n                    <svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\">\r\n                        <path d=\"M12 2 4 6v6c0 5 3.4 8.4 8 10 4.6-1.6 8-5 8-10V6l-8-4Z\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linejoin=\"round\" />\r\n                    </svg>\r\n                </div>\r\n                <h3>Mensagem vazia ou repetida</h3>\r\n                <p>O chat da Twitch tem as regras dele e pode segurar repetição (e alguns canais só deixam seguidores escrever). Escreva algo que sirva pro streamer · é esse o ponto.</p>\r\n            </div>\r\n        </div>\r\n    </div>\r\n\r\n    ");
	// Opened with no parameters, so what it shows comes entirely from its own state; it renders
	// after all the static sections, inside the info-page div.
	__builder.OpenComponent<global::ZenneLor.Components.ChatHelpStation>(7);
	__builder.CloseComponent();
	__builder.CloseElement();
    }
}
