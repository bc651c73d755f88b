/*
 * Renders the static rules page at /regras as a Blazor component whose tree is built by hand in
 * BuildRenderTree. It emits a fixed hero block as raw markup, then one numbered card for each
 * entry of a string array. The component has no parameters, state or event handlers, so its output
 * depends only on the constant and the array.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZenneLor.Shared.Pages;

[Route("/regras")]
public class Regras : ComponentBase
{
    /// <summary>
    /// AddMarkupContent inserts this text verbatim as HTML, so it must stay well-formed. Its
    /// trailing line breaks and spaces reach the page as whitespace.
    /// </summary>
    private const string HeroMarkup =
        "<div class=\"info-hero\"><div class=\"info-hero__badge\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M4 5a2 2 0 0 1 2-2h11v18H6a2 2 0 0 1-2-2Z\" stroke=\"currentColor\" stroke-width=\"2\"></path><path d=\"M17 3v18M8 8h5M8 12h5\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg></div>\r\n"
        + "        <div><p class=\"info-hero__eyebrow\">Comunidade ZenneLor</p>\r\n"
        + "            <h1 class=\"info-hero__title\">Regras</h1>\r\n"
        + "            <p class=\"info-hero__hint\">Pra manter o app justo pra todo mundo. Quebrar qualquer uma dessas regras pode levar a advertência, perda de créditos, banimento ou revogação de acesso, dependendo da gravidade.</p></div></div>\r\n"
        + "\r\n"
        + "    ";

    /// <summary>
    /// Array order sets the displayed numbers, so inserting, removing or reordering an entry
    /// renumbers every card after it.
    /// </summary>
    private static readonly string[] Rules = new[]
    {
        "Não crie múltiplas contas pra acumular mais créditos, recompensas ou indicações.",
        "Não deixe o app aberto artificialmente sem assistir de verdade (bots, scripts ou qualquer automação).",
        "Indique só pessoas de verdade • contas criadas só pra pegar bônus de indicação são banidas.",
        "Respeite os outros membros: sem discurso de ódio, assédio, spam ou conteúdo ofensivo.",
        "Não use o app pra promover conteúdo ilegal ou que viole os termos de uso da Kick.",
        "Sua conta da Kick vinculada precisa ser sua • não vincule contas de terceiros.",
        "Créditos, pontos e recompensas não têm valor monetário e não podem ser trocados por dinheiro real.",
        "Não explore bugs ou falhas do sistema de créditos/pontos • reporte em vez de abusar.",
        "Indicações só valem pra pessoas de verdade, não pra contas fantasmas ou duplicadas.",
        "Usar VPN ou trocar de IP pra burlar um banimento é motivo de banimento permanente.",
        "O conteúdo transmitido pelos canais listados é de responsabilidade de cada streamer, não do ZenneLor.",
        "Não é permitido revender, alugar ou repassar acesso à sua conta ou ao seu convite.",
        "Mantenha seu e-mail de cadastro atualizado • é por ele que sua conta é identificada.",
        "O suporte não é obrigado a restaurar créditos perdidos por uso indevido do app.",
        "As recompensas do Passe de Batalha podem mudar de uma temporada pra outra.",
        "A equipe pode ajustar valores de créditos, prazos e recompensas a qualquer momento.",
        "Contas inativas por longos períodos podem ter os créditos zerados.",
        "Denúncias falsas feitas contra outros membros também são passíveis de penalidade.",
        "O acesso ao app é por convite • não é permitido compartilhar o app fora da comunidade.",
        "Violações graves ou repetidas podem levar à revogação imediata de acesso, sem aviso prévio.",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site, not counters. Blazor's diffing
        // matches nodes by them, which is why every loop pass reuses 5 through 13 instead of
        // incrementing.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "info-page");
        builder.AddMarkupContent(2, HeroMarkup);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rule-list");
        for (var index = 0; index < Rules.Length; index++)
        {
            var ruleIndex = index;
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "rule-card");

            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "rule-card__num");
            // The "00" format pads to two digits: the first rule shows "01" and the twentieth
            // "20", while a hundredth would show "100".
            builder.AddContent(9, (ruleIndex + 1).ToString("00"));
            builder.CloseElement();

            // This emits the line break and indentation between the number span and the text
            // paragraph as raw markup.
            builder.AddMarkupContent(10, "\r\n                ");

            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "rule-card__text");
            // AddContent adds the rule as text rather than markup, so characters such as the
            // bullet or accented letters are displayed as written.
            builder.AddContent(13, Rules[ruleIndex]);
            builder.CloseElement();

            // Each CloseElement ends the most recently opened element, so this one closes the
            // rule-card. The two after the loop close the rule-list and then the info-page.
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
