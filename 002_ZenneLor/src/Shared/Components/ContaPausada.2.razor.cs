/*
 * The screen for a paused account. It asks for an e-mail, requests a reactivation link through
 * ContaService.PedirReativacaoAsync, and then lets the user confirm via VerificarAsync, which is
 * judged by reading Conta.Pausada. _enviado switches between the e-mail form and the "link sent"
 * view, and _erro shows in both. The e-mail field starts from Conta.EmailSugerido, and Sair clears
 * the service state before signing out.
 */
using System;
using System.Threading.Tasks;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

public class ContaPausada : ComponentBase
{
    [Inject]
    private SupabaseAuthService Auth { get; set; } = null!;

    [Inject]
    private ContaService Conta { get; set; } = null!;

    /// <summary>
    /// Filled from EmailSugerido on start and updated on every keystroke by the oninput handler.
    /// </summary>
    private string _email = string.Empty;
    /// <summary>
    /// Set only when the reactivation request returns no error. "Usar outro e-mail" resets it and
    /// keeps the typed address.
    /// </summary>
    private bool _enviado;
    private bool _ocupado;
    private string? _erro;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "conta-pausada");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "conta-pausada__card");
        builder.AddMarkupContent(4, "<div class=\"conta-pausada__icone\" aria-hidden=\"true\">⏸\uFE0F</div>\n        ");
        builder.AddMarkupContent(5, "<h1 class=\"conta-pausada__titulo\">Sua conta está pausada</h1>\n        ");
        builder.AddMarkupContent(6, "<p class=\"conta-pausada__texto\">\n            Ela ficou mais de 7 dias sem uso, então saiu do ranking e parou de render créditos.\n            Seus créditos e itens continuam guardados. Para voltar, confirme pelo e-mail.\n        </p>");

        if (_enviado)
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "conta-pausada__ok");
            builder.AddMarkupContent(9, "\n                Enviamos um link para ");
            builder.OpenElement(10, "strong");
            builder.AddContent(11, _email);
            builder.CloseElement();
            builder.AddMarkupContent(12, ". Abra o e-mail (olhe também o spam), clique no link\n                e depois volte aqui.\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n            ");

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "kick-button conta-pausada__botao");
            builder.AddAttribute(17, "disabled", _ocupado);
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JaConfirmei));
            builder.AddContent(19, _ocupado ? "Conferindo…" : "Já confirmei pelo e-mail");
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n            ");

            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "conta-pausada__link");
            // Goes back to the form without clearing _email or _erro.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _enviado = false));
            builder.AddContent(25, "Usar outro e-mail");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "form");
            builder.AddAttribute(27, "class", "conta-pausada__form");
            // Enviar handles the submit, and preventDefault below stops the browser from doing its
            // own form post and reloading.
            builder.AddAttribute(28, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Enviar));
            builder.AddEventPreventDefaultAttribute(29, "onsubmit", true);

            builder.OpenElement(30, "label");
            builder.AddAttribute(31, "class", "auth-form__label");
            builder.AddMarkupContent(32, "\n                    Seu e-mail\n                    ");
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "class", "auth-form__input");
            builder.AddAttribute(35, "type", "email");
            // This 200-character limit is enforced only by the browser; Enviar does not recheck
            // length.
            builder.AddAttribute(36, "maxlength", "200");
            builder.AddAttribute(37, "placeholder", "voce@email.com");
            builder.AddAttribute(38, "value", _email);
            builder.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => _email = e.Value?.ToString() ?? string.Empty));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                ");

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "submit");
            builder.AddAttribute(43, "class", "kick-button conta-pausada__botao");
            builder.AddAttribute(44, "disabled", _ocupado);
            builder.AddContent(45, _ocupado ? "Enviando…" : "Enviar link de reativação");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_erro != null)
        {
            builder.OpenElement(46, "p");
            builder.AddAttribute(47, "class", "auth-form__error");
            builder.AddContent(48, _erro);
            builder.CloseElement();
        }

        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "type", "button");
        builder.AddAttribute(51, "class", "conta-pausada__link");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Sair));
        builder.AddContent(53, "Sair da conta");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // A null suggestion becomes an empty string, so the input never binds to null.
        _email = Conta.EmailSugerido ?? string.Empty;
    }

    /// <summary>
    /// Only blank or whitespace input is rejected here; for "   " the message appears and no
    /// request is sent. _enviado follows the returned error, so any error keeps the form visible.
    /// </summary>
    private async Task Enviar()
    {
        _erro = null;
        if (string.IsNullOrWhiteSpace(_email))
        {
            _erro = "Digite seu e-mail.";
            return;
        }
        _ocupado = true;
        _erro = await Conta.PedirReativacaoAsync(Auth, _email);
        _ocupado = false;
        _enviado = _erro == null;
    }

    /// <summary>
    /// After the check, only a still-paused account sets a message. When the account is no longer
    /// paused, nothing here changes.
    /// </summary>
    private async Task JaConfirmei()
    {
        _ocupado = true;
        _erro = null;
        await Conta.VerificarAsync(Auth);
        _ocupado = false;
        if (Conta.Pausada)
        {
            _erro = "Ainda não vimos a confirmação. Clique no link do e-mail e tente de novo.";
        }
    }

    /// <summary>
    /// Clears ContaService's state first, then signs out, passing null to SignOutAsync.
    /// </summary>
    private async Task Sair()
    {
        Conta.Limpar();
        await Auth.SignOutAsync(null);
    }
}
