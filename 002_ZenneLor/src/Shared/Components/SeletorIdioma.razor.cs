/*
 * Renders a dropdown language picker by hand through BuildRenderTree. The chosen code lives in the
 * ltlI18n page script. The component reads that code once after its first render and writes it
 * back whenever an option is clicked. _idioma and _aberto are the only local state: the button
 * toggles the menu, while clicking an option or the backdrop closes it. Both the button and the
 * menu entries draw their icons from Bandeira.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZenneLor.Shared.Components;

/// Troca de idioma. O estado fica no script ltlI18n, que traduz a página.
public class SeletorIdioma : ComponentBase
{
    /// <summary>
    /// Compact mode shows the short code instead of the full name and adds the idioma--compacto
    /// class.
    /// </summary>
    [Parameter] public bool Compacto { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Stays "pt" until the script reports a code, or for good if JS fails.
    /// </summary>
    private string _idioma = "pt";
    private bool _aberto;

    /// <summary>
    /// The first entry is the fallback for any code not in this list.
    /// </summary>
    private static readonly (string Codigo, string Nome, string Sigla)[] Idiomas =
    {
        ("pt", "Português", "PT"),
        ("en", "English", "EN"),
        ("es", "Español", "ES")
    };

    private (string Codigo, string Nome, string Sigla) Atual
    {
        get
        {
            var atual = Idiomas.FirstOrDefault(i => i.Codigo == _idioma);
            // FirstOrDefault on a value tuple yields a default tuple whose Codigo is null when
            // nothing matches. So an unknown code such as "fr", or a null one, shows Português/PT.
            return atual.Codigo == null ? Idiomas[0] : atual;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Inactive flags leave empty pieces in the class string, which the browser ignores.
        builder.AddAttribute(1, "class", $"idioma {(Compacto ? "idioma--compacto" : "")} {(_aberto ? "is-aberto" : "")}");
        // The HTML translate="no" attribute asks translation tools to leave this element's text
        // alone.
        builder.AddAttribute(2, "translate", "no");

        if (_aberto)
        {
            // Clicar fora do menu fecha o menu.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "idioma__fundo");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aberto = false));
            builder.CloseElement();
        }

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "idioma__botao");
        // The button toggles, while the backdrop and the options only close.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aberto = !_aberto));
        builder.AddAttribute(10, "aria-haspopup", "listbox");
        builder.AddAttribute(11, "aria-expanded", _aberto ? "true" : "false");
        builder.AddAttribute(12, "title", "Idioma · Language");
        builder.AddContent(13, Bandeira(_idioma));
        builder.AddMarkupContent(14, " ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "idioma__nome");
        builder.AddContent(17, Compacto ? Atual.Sigla : Atual.Nome);
        builder.CloseElement();
        builder.AddMarkupContent(18, " ");
        builder.AddMarkupContent(19,
            "<svg class=\"idioma__seta\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.4\" " +
            "stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"m6 9 6 6 6-6\"></path></svg>");
        builder.CloseElement();

        if (_aberto)
        {
            builder.OpenElement(20, "ul");
            builder.AddAttribute(21, "class", "idioma__menu");
            builder.AddAttribute(22, "role", "listbox");
            // The short code is not needed here, because each option shows its full name.
            foreach (var (codigo, nome, _) in Idiomas)
            {
                // If the script returned a code outside the list, no option is marked selected,
                // even though the button falls back to Português.
                var atual = codigo == _idioma;
                builder.OpenElement(23, "li");
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "role", "option");
                builder.AddAttribute(27, "aria-selected", atual ? "true" : "false");
                builder.AddAttribute(28, "class", $"idioma__opcao {(atual ? "is-atual" : "")}");
                // Each foreach iteration has its own codigo, so every lambda calls Mudar with its
                // own option's code.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Mudar(codigo)));
                builder.AddContent(30, Bandeira(codigo));
                builder.AddMarkupContent(31, " ");
                builder.OpenElement(32, "span");
                builder.AddContent(33, nome);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The "en" and "es" codes have their own icons. The default branch covers "pt" and any other
    /// or null code.
    /// </summary>
    private static RenderFragment Bandeira(string codigo)
    {
        switch (codigo)
        {
            case "en":
                return b => b.AddMarkupContent(0,
                    "<svg class=\"idioma__bandeira\" viewBox=\"0 0 20 14\" aria-hidden=\"true\"><rect width=\"20\" height=\"14\" fill=\"#fff\"></rect>" +
                    "<path d=\"M0 0h20v1.08H0zM0 2.15h20v1.08H0zM0 4.31h20v1.08H0zM0 6.46h20v1.08H0zM0 8.62h20v1.08H0zM0 10.77h20v1.08H0zM0 12.92h20V14H0z\" fill=\"#b22234\"></path>" +
                    "<rect width=\"8.4\" height=\"7.54\" fill=\"#3c3b6e\"></rect>" +
                    "<g fill=\"#fff\"><circle cx=\"1.6\" cy=\"1.5\" r=\".45\"></circle><circle cx=\"3.6\" cy=\"1.5\" r=\".45\"></circle>" +
                    "<circle cx=\"5.6\" cy=\"1.5\" r=\".45\"></circle><circle cx=\"7.2\" cy=\"1.5\" r=\".45\"></circle>" +
                    "<circle cx=\"2.6\" cy=\"3.1\" r=\".45\"></circle><circle cx=\"4.6\" cy=\"3.1\" r=\".45\"></circle>" +
                    "<circle cx=\"6.6\" cy=\"3.1\" r=\".45\"></circle><circle cx=\"1.6\" cy=\"4.7\" r=\".45\"></circle>" +
                    "<circle cx=\"3.6\" cy=\"4.7\" r=\".45\"></circle><circle cx=\"5.6\" cy=\"4.7\" r=\".45\"></circle>" +
                    "<circle cx=\"7.2\" cy=\"4.7\" r=\".45\"></circle><circle cx=\"2.6\" cy=\"6.2\" r=\".45\"></circle>" +
                    "<circle cx=\"4.6\" cy=\"6.2\" r=\".45\"></circle><circle cx=\"6.6\" cy=\"6.2\" r=\".45\"></circle></g></svg>");
            case "es":
                return b => b.AddMarkupContent(0,
                    "<svg class=\"idioma__bandeira\" viewBox=\"0 0 20 14\" aria-hidden=\"true\"><rect width=\"20\" height=\"14\" fill=\"#c60b1e\"></rect>" +
                    "<rect y=\"3.5\" width=\"20\" height=\"7\" fill=\"#ffc400\"></rect></svg>");
            default:
                return b => b.AddMarkupContent(0,
                    "<svg class=\"idioma__bandeira\" viewBox=\"0 0 20 14\" aria-hidden=\"true\"><rect width=\"20\" height=\"14\" fill=\"#009c3b\"></rect>" +
                    "<path d=\"M10 1.6 18.2 7 10 12.4 1.8 7z\" fill=\"#ffdf00\"></path>" +
                    "<circle cx=\"10\" cy=\"7\" r=\"3.1\" fill=\"#002776\"></circle>" +
                    "<path d=\"M7.05 6.3c1.9-.35 4.1-.1 5.85.85\" stroke=\"#fff\" stroke-width=\".6\" fill=\"none\"></path></svg>");
        }
    }

    /// O idioma escolhido só é lido do script depois do primeiro render.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders skip this, so the script is asked only once per component instance.
        if (!firstRender) return;
        try
        {
            var cod = await JS.InvokeAsync<string>("ltlI18n.get");
            _idioma = cod;
            // OnAfterRenderAsync does not re-render by itself, so a render is requested to show
            // the code read from the script.
            StateHasChanged();
        }
        catch (JSException) { /* sem JS: fica em português */ }
    }

    private async Task Mudar(string codigo)
    {
        // Local state is updated before the JS call, so the menu closes and the new choice shows
        // even if the script call fails.
        _aberto = false;
        _idioma = codigo;
        // A failure is swallowed, which can leave the script's language different from the one
        // shown.
        try { await JS.InvokeVoidAsync("ltlI18n.set", _idioma); }
        catch (JSException) { }
    }
}
