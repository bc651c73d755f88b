/*
 * Card that shows the main Kick account and an optional support account, with buttons to connect,
 * swap or remove the support account. Connecting takes two clicks: Conectar or Trocar only opens a
 * panel of instructions, and Continuar in that panel starts the OAuth flow through
 * IKickOAuthEstado. Remover unlinks the account. Each action writes either _erro or _ok. The
 * connection status shown comes from the service and is refreshed once on init; later OnChange
 * events from the service trigger re-renders until Dispose.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

public class ContaApoio : ComponentBase, IDisposable
{
    [Inject] private IKickOAuthEstado KickOAuth { get; set; } = null!;
    [Inject] private SupabaseAuthService Auth { get; set; } = null!;

    /// <summary>
    /// True while Continuar or Remover awaits the service. It disables the action buttons so a
    /// second request cannot start on top of the first.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// Controls the instructions panel. Conectar and Trocar set it, while a successful Continuar or
    /// the Cancelar button clears it.
    /// </summary>
    private bool _mostrarPassos;
    private string? _erro;
    /// <summary>
    /// Success message. Conectar clears it, and Remover clears it when removal fails.
    /// </summary>
    private string? _ok;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "apoio");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "apoio__linha");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "apoio__info");
        builder.AddMarkupContent(6, "<span class=\"apoio__papel\">Conta principal</span>\n            ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "apoio__nome");
        // The name is shown only when the account is connected and Username is not null. Any other
        // state reads "Não conectada".
        builder.AddContent(9, KickOAuth.Status is { Connected: true, Username: { } principal } ? "@" + principal : "Não conectada");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n            ");
        builder.AddMarkupContent(11, "<span class=\"apoio__dica\">O seu canal, o login com a Kick e as tarefas.</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(12, "\n\n    ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "apoio__linha");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "apoio__info");
        builder.AddMarkupContent(17, "<span class=\"apoio__papel\">Conta de apoio</span>");
        // Requires both Connected and a non-null Username to show the handle. A connected account
        // without a name falls to the not-connected text, yet the Trocar and Remover buttons below
        // still show, because that check looks only at Connected.
        if (KickOAuth.Apoio is { Connected: true, Username: { } apoio })
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "apoio__nome apoio__nome--ok");
            builder.AddContent(20, "@" + apoio);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n                ");
            builder.AddMarkupContent(22, "<span class=\"apoio__dica\">Escreve no chat dos outros canais por você.</span>");
        }
        else
        {
            builder.AddMarkupContent(23, "<span class=\"apoio__nome\">Não conectada</span>\n                ");
            builder.AddMarkupContent(24, "<span class=\"apoio__dica\">Opcional. Sem ela, as mensagens saem pela conta principal.</span>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(25, "\n        ");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "apoio__acoes");
        if (KickOAuth.Apoio is { Connected: true })
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "acessos__sair");
            builder.AddAttribute(31, "disabled", _ocupado);
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Trocar));
            builder.AddContent(33, "Trocar");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n                ");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "acessos__sair");
            builder.AddAttribute(38, "disabled", _ocupado);
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remover));
            builder.AddContent(40, "Remover");
            builder.CloseElement();
        }
        else
        {
            // Connecting a support account is blocked until a main account is connected. The
            // button is also disabled while busy here or in the service.
            var semPrincipal = KickOAuth.Status is not { Connected: true };
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "kick-button");
            builder.AddAttribute(44, "disabled", _ocupado || KickOAuth.Busy || semPrincipal);
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Conectar));
            builder.AddContent(46, KickOAuth.Busy ? "Aguardando a Kick…" : "Conectar conta de apoio");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_mostrarPassos)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "apoio__passos");
            builder.AddMarkupContent(49, "<p><strong>Antes de autorizar:</strong> a Kick usa a conta que estiver logada no navegador.</p>\n            ");
            builder.AddMarkupContent(50, "<ol><li>No navegador, abra kick.com, <strong>saia da sua conta principal</strong> e entre com a outra conta.</li>\n                <li>Volte aqui e clique em <strong>Continuar</strong>. Na tela da Kick, confira se aparece a conta de apoio e autorize.</li>\n                <li>Depois, se quiser, entre de novo com a principal no kick.com. A conta de apoio continua ligada.</li></ol>\n            ");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "apoio__acoes");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "kick-button");
            builder.AddAttribute(56, "disabled", _ocupado || KickOAuth.Busy);
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Continuar));
            builder.AddContent(58, KickOAuth.Busy ? "Aguardando a Kick…" : "Continuar");
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n                ");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "acessos__sair");
            // Closing the panel leaves _erro as it was, so an error from a failed Continuar stays
            // visible.
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mostrarPassos = false; }));
            builder.AddContent(64, "Cancelar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_erro != null)
        {
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "auth-form__error");
            builder.AddContent(67, _erro);
            builder.CloseElement();
        }

        if (_ok != null)
        {
            builder.OpenElement(68, "p");
            builder.AddAttribute(69, "class", "apoio__ok");
            builder.AddContent(70, _ok);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The subscription comes before the refresh, so an OnChange raised during
        // RefreshApoioAsync already triggers a re-render.
        KickOAuth.OnChange += Redesenhar;
        await KickOAuth.RefreshApoioAsync(Auth);
    }

    /// <summary>
    /// No connection starts here: the method only resets the messages and opens the instructions
    /// panel. The OAuth call happens in Continuar.
    /// </summary>
    private void Conectar()
    {
        _erro = null;
        _ok = null;
        _mostrarPassos = true;
    }

    /// <summary>
    /// Swapping uses the same steps as a first connection. The new authorization goes through
    /// Continuar.
    /// </summary>
    private void Trocar() => Conectar();

    private async Task Continuar()
    {
        _ocupado = true;
        // Null means no error. A previous error is replaced by this result either way.
        _erro = await KickOAuth.ConnectApoioAsync(Auth);
        _ocupado = false;
        // A null error alone is not enough. The panel closes and the success text appears only if
        // the service then reports Apoio as connected; otherwise the panel stays open with no
        // message.
        if (_erro == null && KickOAuth.Apoio is { Connected: true })
        {
            _mostrarPassos = false;
            _ok = "Conta de apoio ligada. As próximas mensagens no chat saem por ela.";
        }
    }

    private async Task Remover()
    {
        _ocupado = true;
        // The result replaces any earlier error. On failure the success text is cleared so the two
        // messages never show together.
        _erro = await KickOAuth.RemoverApoioAsync(Auth);
        _ocupado = false;
        _ok = _erro == null ? "Conta de apoio removida. As mensagens voltam a sair pela principal." : null;
    }

    /// <summary>
    /// The callback goes through InvokeAsync so the render runs on the component's dispatcher even
    /// when the service raises OnChange from another thread.
    /// </summary>
    private void Redesenhar() => _ = InvokeAsync(StateHasChanged);
    public void Dispose() => KickOAuth.OnChange -= Redesenhar;
}
