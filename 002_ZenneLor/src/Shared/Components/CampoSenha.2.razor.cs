/*
 * A password field with a show/hide toggle. Typed text is not stored here. Each input event goes
 * through Mudou to ValueChanged, and the field shows whatever Value the parent passes back in. The
 * private _visivel flag, flipped only by the eye button, decides three things together: the input
 * type, the button's tooltip and aria-label, and which of the two inline icons is drawn.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

public class CampoSenha : ComponentBase
{
    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Turns a null event value into an empty string, so ValueChanged listeners never receive null.
    /// </summary>
    private Task Mudou(ChangeEventArgs e) => ValueChanged.InvokeAsync(e.Value?.ToString() ?? string.Empty);

    /// <summary>
    /// Starts false, so the field opens masked. The click handler flips it, and because the
    /// callback is created with this as receiver, Blazor re-renders after the click with no
    /// explicit StateHasChanged.
    /// </summary>
    private bool _visivel;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once so the aria-label and the title always show the same text for the current
        // state.
        string dica = _visivel ? "Esconder senha" : "Mostrar senha";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "senha-campo");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "class", "auth-form__input senha-campo__input");
        // Switching between text and password is the only thing that reveals or hides the
        // characters; the value attribute stays the same.
        builder.AddAttribute(4, "type", _visivel ? "text" : "password");
        // This overload adds required as a bare boolean attribute, so the browser blocks
        // submitting the enclosing form while the field is empty.
        builder.AddAttribute(5, "required");
        builder.AddAttribute(6, "minlength", MinLength);
        builder.AddAttribute(7, "autocomplete", Autocomplete);
        builder.AddAttribute(8, "value", Value);
        // oninput fires on every keystroke, not on blur, so the parent's Value follows each
        // character as it is typed.
        builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Mudou));
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n    ");

        builder.OpenElement(11, "button");
        // type="button" keeps the toggle from submitting an enclosing form when clicked.
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "senha-campo__olho");
        builder.AddAttribute(14, "aria-label", dica);
        builder.AddAttribute(15, "title", dica);
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _visivel = !_visivel));
        // The two icon branches use different sequence numbers (17 and 18), so the diff replaces
        // the markup instead of patching one into the other.
        if (_visivel)
        {
            builder.AddMarkupContent(17, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M3 3l18 18\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path>\n                <path d=\"M10.6 5.1A10 10 0 0 1 12 5c5 0 9 4.5 10 7-.4 1-1.3 2.4-2.6 3.7M6.6 6.6C4.4 8 2.9 10.1 2 12c1 2.5 5 7 10 7 1.9 0 3.6-.6 5-1.5\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>\n                <path d=\"M9.9 9.9a3 3 0 0 0 4.2 4.2\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg>");
        }
        else
        {
            builder.AddMarkupContent(18, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M2 12c1-2.5 5-7 10-7s9 4.5 10 7c-1 2.5-5 7-10 7S3 14.5 2 12Z\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linejoin=\"round\"></path>\n                <circle cx=\"12\" cy=\"12\" r=\"3\" stroke=\"currentColor\" stroke-width=\"2\"></circle></svg>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    [Parameter]
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Sets the browser-side minlength check. With the default of 6, a 5-character entry fails form
    /// validation.
    /// </summary>
    [Parameter]
    public int MinLength { get; set; } = 6;

    /// <summary>
    /// Passed straight to the autocomplete attribute. A sign-up form can pass "new-password"
    /// instead of the default.
    /// </summary>
    [Parameter]
    public string Autocomplete { get; set; } = "current-password";
}
