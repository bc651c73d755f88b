/*
 * Feeds the member badges from the shared cosmetics cache, looked up by UserId on each render, and
 * redraws when the cache changes so new cosmetics appear without a reload.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Components;

// Selo, emote e titulo do Passe ao lado do nome de um membro. Le do cache de
// cosmeticos, entao nao faz consulta propria.
public partial class EnfeitesMembro : IDisposable
{
    [Inject] CosmeticosService Cosmeticos { get; set; } = null!;

    [Parameter, EditorRequired] public string UserId { get; set; } = "";

    // O titulo "Veterano do Passe" repetido em toda linha de uma tabela virava
    // ruido; por isso so aparece onde for pedido. Selo e emote seguem iguais.
    [Parameter] public bool MostrarTitulo { get; set; }

    /// <summary>
    /// Null when the member has no entry, which makes the markup render nothing at all.
    /// </summary>
    CosmeticosService.Publico? Dados =>
        Cosmeticos.DeTodos.TryGetValue(UserId, out var c) ? c : null;

    protected override void OnInitialized() => Cosmeticos.OnChange += Redesenhar;
    void Redesenhar() => InvokeAsync(StateHasChanged);
    public void Dispose() => Cosmeticos.OnChange -= Redesenhar;
}
