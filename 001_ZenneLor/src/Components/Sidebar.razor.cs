/*
 * Backs the shell's navigation: one link per page of the program, plus the values the layout hands
 * in. The live count shows only once the channels and their live status are loaded, Eventos gets a
 * marker while a chat event runs, and the hourly block shows the minutes of the current hour and
 * the credits that hour pays. Nothing is loaded here; the layout re-renders it when those change.
 */
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Components;

public partial class Sidebar : ComponentBase
{
    // Lives ao vivo agora (Store.LiveCount).
    [Parameter] public int ChannelCount { get; set; }
    // Canais e status ao vivo já carregados; antes disso a contagem não vale.
    [Parameter] public bool HasLoaded { get; set; }
    // Algum evento de chat acontecendo agora.
    [Parameter] public bool HasLiveEvent { get; set; }
    // Minutos já assistidos na hora atual; null enquanto os pontos carregam.
    [Parameter] public int? MinutosNaHora { get; set; }
    // Créditos que a hora completa rende: plano mais o bônus do tier.
    [Parameter] public int CreditosPorHora { get; set; }

    /// <summary>
    /// Before loading a bullet shows instead of a zero that is not final yet.
    /// </summary>
    private string ContagemAoVivo => HasLoaded ? ChannelCount.ToString("N0", Formatos.PtBr) : "•";
}
