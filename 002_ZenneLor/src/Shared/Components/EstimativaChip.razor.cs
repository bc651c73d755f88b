/*
 * Holds no state of its own: the markup reads the boost estimate straight from TierService, and
 * the component only redraws on each OnChange until it is disposed.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Components;

// A estimativa de espectadores se a live fosse impulsionada agora, separada do
// saldo em creditos porque sao grandezas diferentes. So aparece quando ha
// alguem com o app aberto.
public partial class EstimativaChip : IDisposable
{
    [Inject] TierService Tiers { get; set; } = null!;

    protected override void OnInitialized() => Tiers.OnChange += Redesenhar;
    void Redesenhar() => InvokeAsync(StateHasChanged);
    public void Dispose() => Tiers.OnChange -= Redesenhar;
}
