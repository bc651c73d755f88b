/*
 * Shows a top-bar chip with the approximate number of community viewers a live would get if it
 * were boosted now, read from the snapshot in the injected TierService's Impulso property. It
 * renders nothing while that snapshot is null or its online count is not positive. The component
 * subscribes to the service's OnChange event on initialization and redraws through InvokeAsync
 * whenever it fires. Dispose removes that handler so the service's event no longer points at a
 * discarded component.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZenneLor.Shared.Components;

/// <summary>
/// Chip "≈ N se impulsionar" na top bar. Estima quantas pessoas da comunidade
/// assistiriam à live se ela fosse impulsionada agora; só aparece quando há
/// alguém com o app aberto.
/// </summary>
public class EstimativaChip : ComponentBase, IDisposable
{
    [Inject] private TierService Tiers { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var snap = Tiers.Impulso;
        // A zero or negative Online count hides the chip the same way a missing snapshot does, so
        // no estimate is shown when nobody has the app open.
        if (snap is not null && snap.Online > 0)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "estimativa");
            // Both suffixes depend on AoVivo alone, so 1 gives "1 live impulsionada" and 0 or 3
            // give "lives impulsionadas".
            __builder.AddAttribute(2, "title", $"Estimativa de quantas pessoas da comunidade assistiriam à sua live se você impulsionasse agora. Hoje há {snap.Online} com o app aberto e {snap.AoVivo} live{(snap.AoVivo == 1 ? "" : "s")} impulsionada{(snap.AoVivo == 1 ? "" : "s")}.");
            __builder.AddMarkupContent(3, @"<svg viewBox=""0 0 24 24"" fill=""none"" aria-hidden=""true""><rect x=""3"" y=""5"" width=""18"" height=""12"" rx=""2"" stroke=""currentColor"" stroke-width=""2""></rect><path d=""M8 21h8M12 17v4"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round""></path></svg>
        ");
            __builder.OpenElement(4, "strong");
            __builder.AddMarkupContent(5, "≈");
            __builder.AddContent(6, snap.Valor);
            __builder.CloseElement();
            __builder.AddMarkupContent(7, " se impulsionar\n    ");
            __builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        Tiers.OnChange += Redesenhar;
    }

    /// <summary>
    /// The event can be raised outside the renderer's context, so StateHasChanged is marshalled
    /// through InvokeAsync, and the returned task is discarded on purpose.
    /// </summary>
    private void Redesenhar() => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Tiers.OnChange -= Redesenhar;
    }
}
