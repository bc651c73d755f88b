/*
 * Draws a member's cosmetics next to their name from the shared CosmeticosService.DeTodos map,
 * keyed by UserId. That map is read on every render, and the component subscribes to the service's
 * OnChange so it redraws when the data changes. A user with no entry renders nothing, and the
 * title also needs MostrarTitulo.
 */
using System;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Components;

/// <summary>
/// Selo, emote e título do Passe mostrados junto ao nome de um membro.
/// O título fica atrás do parâmetro MostrarTitulo.
/// </summary>
public class EnfeitesMembro : ComponentBase, IDisposable
{
    [Inject]
    private ZenneLor.Services.CosmeticosService Cosmeticos { get; set; } = null!;

    [Parameter, EditorRequired]
    public string UserId { get; set; } = "";

    [Parameter]
    public bool MostrarTitulo { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // With no entry for this user, the method returns without output, so unknown users show no
        // cosmetics.
        ZenneLor.Services.CosmeticosService.Publico? dados = Dados;
        if (dados == null)
        {
            return;
        }

        (string, string)? selo = ZenneLor.Services.CosmeticosService.Selo(dados.Selo);
        // Selo returns a nullable pair: Item1 becomes the tooltip and Item2 the visible content. A
        // null result skips the seal.
        if (selo.HasValue)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "enfeite enfeite--selo");
            builder.AddAttribute(2, "title", selo.Value.Item1);
            builder.AddContent(3, selo.Value.Item2);
            builder.CloseElement();
        }

        if (dados.Emote)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "enfeite enfeite--emote");
            builder.AddAttribute(6, "title", "Emote exclusivo do Passe");
            builder.AddContent(7, "🍀");
            builder.CloseElement();
        }

        // Both the parameter and the member's own data must allow the title.
        if (MostrarTitulo && dados.Titulo)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "enfeite enfeite--titulo");
            builder.AddContent(10, "Veterano do Passe");
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        Cosmeticos.OnChange += Redesenhar;
    }

    /// <summary>
    /// A fresh lookup on each access, so the component keeps no copy that could go stale.
    /// </summary>
    private ZenneLor.Services.CosmeticosService.Publico? Dados =>
        Cosmeticos.DeTodos.TryGetValue(UserId, out ZenneLor.Services.CosmeticosService.Publico? y) ? y : null;

    /// <summary>
    /// Uses InvokeAsync because the service's OnChange may fire outside the renderer's context.
    /// </summary>
    private void Redesenhar() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Cosmeticos.OnChange -= Redesenhar;
    }
}
