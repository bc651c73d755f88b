/*
 * Maps a frame or reward category string to an inline 24×24 SVG icon drawn with currentColor, so
 * the icon takes the text color of the element that contains it. Matching is exact and
 * case-sensitive. The three "passe_" tiers share one icon, and any category beginning with
 * "streak_" shares another. Any other value, including the empty default, renders no markup at
 * all.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZenneLor.Shared.Components;

/// <summary>
/// Ícone SVG de cada categoria de moldura/recompensa, desenhado com
/// currentColor para herdar a cor de quem o usa.
/// </summary>
public class FrameIcon : ComponentBase
{
    /// <summary>
    /// EditorRequired only makes the compiler warn when a caller omits the parameter. An omitted
    /// value keeps "", which reaches the default branch, fails the StartsWith test and renders
    /// nothing. A null passed explicitly also reaches default, where the StartsWith call throws
    /// NullReferenceException.
    /// </summary>
    [Parameter, EditorRequired]
    public string Category { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        switch (Category)
        {
            case "horas":
                __builder.AddMarkupContent(0, @"<svg viewBox=""0 0 24 24"" aria-hidden=""true""><path d=""M2.8 6.6 7.4 10 12 3.2 16.6 10l4.6-3.4-1.5 10.1H4.3L2.8 6.6Z"" fill=""currentColor""></path><path d=""M4.6 18.4h14.8V21H4.6z"" fill=""currentColor""></path></svg>");
                break;
            case "passe":
                __builder.AddMarkupContent(1, @"<svg viewBox=""0 0 24 24"" aria-hidden=""true""><path d=""M7 2.6h10v5.2c0 2.8-2.2 5-5 5s-5-2.2-5-5V2.6Z"" fill=""currentColor""></path><path d=""M7 4.4H4v1.4c0 1.8 1.3 3.3 3 3.6M17 4.4h3v1.4c0 1.8-1.3 3.3-3 3.6"" stroke=""currentColor"" stroke-width=""1.8"" fill=""none"" stroke-linecap=""round""></path><path d=""M11 12.8h2v4.2h-2z"" fill=""currentColor""></path><path d=""M6.6 17h10.8v4H6.6z"" fill=""currentColor""></path></svg>");
                break;
            case "diario":
                __builder.AddMarkupContent(2, @"<svg viewBox=""0 0 24 24"" aria-hidden=""true""><path d=""m12 2.4 2.95 6.2 6.75.92-4.9 4.68 1.2 6.72L12 17.68 6 20.92l1.2-6.72-4.9-4.68 6.75-.92L12 2.4Z"" fill=""currentColor""></path></svg>");
                break;
            case "comunidade":
                __builder.AddMarkupContent(3, @"<svg viewBox=""0 0 24 24"" aria-hidden=""true""><path d=""M2.6 3.4h18.8v2.7H2.6zM2.6 19.3h18.8V22H2.6z"" fill=""currentColor""></path><path d=""M6.2 6.6h2.4v12.2H6.2zM10.8 6.6h2.4v12.2h-2.4zM15.4 6.6h2.4v12.2h-2.4z"" fill=""currentColor""></path></svg>");
                break;
            case "coroa":
                // Uses the same two paths as "horas" plus a circle filled #fff at .85 opacity.
                // That circle keeps its fixed white color instead of following currentColor.
                __builder.AddMarkupContent(4, @"<svg viewBox=""0 0 24 24"" aria-hidden=""true""><path d=""M2.8 6.6 7.4 10 12 3.2 16.6 10l4.6-3.4-1.5 10.1H4.3L2.8 6.6Z"" fill=""currentColor""></path><path d=""M4.6 18.4h14.8V21H4.6z"" fill=""currentColor""></path><circle cx=""12"" cy=""12.6"" r=""1.8"" fill=""#fff"" opacity="".85""></circle></svg>");
                break;
            // The three tiers fall through to one icon under a single sequence number. The tier
            // therefore cannot be told apart by this icon alone.
            case "passe_ouro":
            case "passe_bronze":
            case "passe_lenda":
                // Its second path is filled #fff rather than currentColor, so it stays white
                // whatever color the parent sets.
                __builder.AddMarkupContent(5, @"<svg viewBox=""0 0 24 24"" aria-hidden=""true""><path d=""M3 7.2A1.6 1.6 0 0 1 4.6 5.6h14.8A1.6 1.6 0 0 1 21 7.2v2.4a2.4 2.4 0 0 0 0 4.8v2.4a1.6 1.6 0 0 1-1.6 1.6H4.6A1.6 1.6 0 0 1 3 16.8v-2.4a2.4 2.4 0 0 0 0-4.8V7.2Z"" fill=""currentColor""></path><path d=""m12 8.6 1.1 2.2 2.4.3-1.8 1.7.4 2.4-2.1-1.1-2.1 1.1.4-2.4-1.8-1.7 2.4-.3L12 8.6Z"" fill=""#fff"" opacity="".85""></path></svg>");
                break;
            default:
                // Covers every "streak_" suffix with one icon, so "streak_7" and "streak_30" look
                // the same. "streak" without the underscore matches nothing and renders nothing.
                if (Category.StartsWith("streak_"))
                {
                    __builder.AddMarkupContent(6, @"<svg viewBox=""0 0 24 24"" aria-hidden=""true""><path d=""M12 1.8c.7 2.9-.7 4.4-2.1 5.9C8.3 9.3 6.8 10.9 6.8 13.4a5.2 5.2 0 0 0 2.4 4.4c-.5-1.7.1-3.2 1.4-4.5-.3 2 .7 3.2 2 4.1.9.7 1.4 1.5 1.4 2.5 0 .6-.2 1.2-.5 1.7a6.6 6.6 0 0 0 4-6.1c0-4.1-2.6-7.5-5.5-9.9Z"" fill=""currentColor""></path></svg>");
                }
                break;
        }
    }
}
