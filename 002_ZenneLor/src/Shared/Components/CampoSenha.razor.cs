/*
 * Renders a password input with a button that flips it between masked and plain text. Typed text
 * is not kept here: each keystroke is handed to the parent through ValueChanged, and the parent's
 * Value comes back on the next render. Only the visibility flag lives in the component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

/// <summary>
/// A hand-written render tree takes the place of Razor markup. The sequence numbers are fixed
/// constants, so Blazor's diff can match elements from one render to the next.
/// </summary>
public class CampoSenha : ComponentBase
{
    private const string IconeEsconder =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M3 3l18 18\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path>\n" +
        "                <path d=\"M10.6 5.1A10 10 0 0 1 12 5c5 0 9 4.5 10 7-.4 1-1.3 2.4-2.6 3.7M6.6 6.6C4.4 8 2.9 10.1 2 12c1 2.5 5 7 10 7 1.9 0 3.6-.6 5-1.5\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>\n" +
        "                <path d=\"M9.9 9.9a3 3 0 0 0 4.2 4.2\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg>";

    private const string IconeMostrar =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M2 12c1-2.5 5-7 10-7s9 4.5 10 7c-1 2.5-5 7-10 7S3 14.5 2 12Z\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linejoin=\"round\"></path>\n" +
        "                <circle cx=\"12\" cy=\"12\" r=\"3\" stroke=\"currentColor\" stroke-width=\"2\"></circle></svg>";

    /// <summary>
    /// Starts false, so the field first renders masked with type="password". It resets whenever the
    /// component is recreated.
    /// </summary>
    private bool _visivel;

    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    /// <summary>
    /// Written straight into the minlength attribute, so the browser, not this code, enforces the
    /// length when the form is submitted.
    /// </summary>
    [Parameter] public int MinLength { get; set; } = 6;
    [Parameter] public string Autocomplete { get; set; } = "current-password";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var rotulo = _visivel ? "Esconder senha" : "Mostrar senha";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "senha-campo");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "class", "auth-form__input senha-campo__input");
        // The same input element is kept and only its type attribute changes, so the typed text
        // and the focus survive the toggle.
        builder.AddAttribute(4, "type", _visivel ? "text" : "password");
        builder.AddAttribute(5, "required");
        builder.AddAttribute(6, "minlength", MinLength);
        builder.AddAttribute(7, "autocomplete", Autocomplete);
        builder.AddAttribute(8, "value", Value);
        // Fires on every keystroke, not on blur, so the parent's Value stays current while the
        // user types.
        builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Mudou));
        builder.CloseElement();

        builder.AddMarkupContent(10, "\n    ");

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "senha-campo__olho");
        builder.AddAttribute(14, "aria-label", rotulo);
        builder.AddAttribute(15, "title", rotulo);
        // No StateHasChanged call is needed here: an EventCallback created with this as receiver
        // re-renders the component after the lambda runs.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _visivel = !_visivel; }));
        // The two branches use different sequence numbers (17 and 18), so the diff swaps the icon
        // markup instead of patching one into the other.
        if (_visivel)
            builder.AddMarkupContent(17, IconeEsconder);
        else
            builder.AddMarkupContent(18, IconeMostrar);
        builder.CloseElement();

        builder.CloseElement();
    }

    private Task Mudou(ChangeEventArgs e)
    {
        // A null event value becomes an empty string, so the parent never receives null.
        return ValueChanged.InvokeAsync(e.Value?.ToString() ?? string.Empty);
    }
}
