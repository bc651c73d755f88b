/*
 * Holds the fixed rule texts for the page routed at "/regras". The markup walks this array by
 * index and renders one card per entry. Each card shows the entry's one-based position as a
 * two-digit number beside the text. Because the field is static, every instance of the component
 * shares the same array.
 */
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Pages;

public partial class Regras : ComponentBase
{
    /// <summary>
    /// Numbers come only from array position, so inserting or removing an entry renumbers every
    /// later card. With the "00" format, index 0 shows "01" and index 19 shows "20". A 100th entry
    /// would show "100". An empty array renders the header with no cards. The readonly modifier
    /// stops reassignment of the field, but not changes to its elements.
    /// </summary>
    private static readonly string[] Rules =
    {
        "Não crie mais de uma conta no ZenneLor pra acumular créditos, recompensas ou indicações (as duas contas da Twitch, principal e de apoio, ficam na mesma conta do ZenneLor).",
        "Não deixe o app aberto artificialmente sem assistir de verdade (bots, scripts ou qualquer automação).",
        "Indique só pessoas de verdade • contas criadas só pra pegar bônus de indicação são banidas.",
        "Respeite os outros membros: sem discurso de ódio, assédio, spam ou conteúdo ofensivo.",
        "Não use o app pra promover conteúdo ilegal ou que viole os termos de uso da Twitch.",
        "As duas contas da Twitch conectadas (principal e de apoio) precisam ser suas • não conecte contas de terceiros.",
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
        "Violações graves ou repetidas podem levar à revogação imediata de acesso, sem aviso prévio."
    };
}
