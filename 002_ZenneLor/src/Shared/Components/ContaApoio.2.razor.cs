/*
 * Reads both Kick authorizations from the shared IKickOAuthEstado on every render: Status for the
 * main account and Apoio for the support account. On start it subscribes to that service's
 * OnChange and asks it to refresh the support account. Conectar and Trocar only open the steps
 * panel. Continuar calls ConnectApoioAsync and Remover calls RemoverApoioAsync, each setting
 * _ocupado around the await and putting any returned error into _erro or a success message into
 * _ok.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Components;

/// <summary>
/// Controle da conta de apoio da Kick: mostra a conta principal e a de apoio.
/// Conectar a de apoio é em dois passos: primeiro aparecem as instruções para trocar
/// de conta no kick.com, depois o Continuar pede a autorização.
/// </summary>
public class ContaApoio : ComponentBase, System.IDisposable
{
    [Inject]
    private SupabaseAuthService Auth { get; set; } = null!;

    /// <summary>
    /// Shared OAuth state. Its Busy flag and OnChange event both feed this component's rendering.
    /// </summary>
    [Inject]
    private IKickOAuthEstado KickOAuth { get; set; } = null!;

    /// <summary>
    /// True only while Continuar or Remover awaits the service; it disables the action buttons
    /// meanwhile.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// Controls the instructions panel. Conectar and Trocar set it, and Cancelar or a successful
    /// Continuar clear it.
    /// </summary>
    private bool _mostrarPassos;
    private string? _erro;
    private string? _ok;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        KickAuthorization? principal = KickOAuth.Status;
        // Needs both Connected and a non-null Username. A connected authorization with no username
        // still reads "Não conectada".
        string nomePrincipal = principal is { Connected: true, Username: not null }
            ? "@" + principal.Username
            : "Não conectada";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "apoio");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "apoio__linha");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "apoio__info");
        builder.AddMarkupContent(6, "<span class=\"apoio__papel\">Conta principal</span>\n            ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "apoio__nome");
        builder.AddContent(9, nomePrincipal);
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
        KickAuthorization? apoio = KickOAuth.Apoio;
        // Same two-part test as the main account, applied to the support account's name line.
        if (apoio is { Connected: true, Username: not null })
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "apoio__nome apoio__nome--ok");
            builder.AddContent(20, "@" + apoio.Username);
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
        // Only Connected decides which buttons appear; Username plays no part here.
        if (KickOAuth.Apoio is { Connected: true })
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "acessos__sair");
            builder.AddAttribute(31, "disabled", _ocupado);
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Trocar));
            builder.AddContent(33, "Trocar");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n                ");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "acessos__sair");
            builder.AddAttribute(38, "disabled", _ocupado);
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Remover));
            builder.AddContent(40, "Remover");
            builder.CloseElement();
        }
        else
        {
            // Connecting is blocked while this component or the OAuth service is busy, and
            // whenever the main account is not connected. The support account can only be added
            // after the main one.
            bool desativado = _ocupado || KickOAuth.Busy || KickOAuth.Status is not { Connected: true };
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "kick-button");
            builder.AddAttribute(44, "disabled", desativado);
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Conectar));
            builder.AddContent(46, KickOAuth.Busy ? "Aguardando a Kick…" : "Conectar conta de apoio");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The steps panel renders below the account rows and stays until Cancelar or a successful
        // Continuar hides it.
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
            // Continuar is disabled while busy. Cancelar is never disabled.
            builder.AddAttribute(56, "disabled", _ocupado || KickOAuth.Busy);
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Continuar));
            builder.AddContent(58, KickOAuth.Busy ? "Aguardando a Kick…" : "Continuar");
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n                ");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "acessos__sair");
            // Cancelar only hides the panel and leaves any _erro message on screen.
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _mostrarPassos = false));
            builder.AddContent(64, "Cancelar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The error and success paragraphs are independent checks, so both render if both happen
        // to be set.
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

    /// <summary>
    /// Subscribes before awaiting the refresh, so changes raised during RefreshApoioAsync already
    /// trigger a redraw.
    /// </summary>
    protected override async System.Threading.Tasks.Task OnInitializedAsync()
    {
        KickOAuth.OnChange += new System.Action(Redesenhar);
        await KickOAuth.RefreshApoioAsync(Auth);
    }

    /// <summary>
    /// Opens the steps panel without contacting Kick and clears old messages. The OAuth flow starts
    /// only from Continuar.
    /// </summary>
    private void Conectar()
    {
        _erro = null;
        _ok = null;
        _mostrarPassos = true;
    }

    /// <summary>
    /// Replacing a connected support account goes through exactly the same steps as connecting one.
    /// </summary>
    private void Trocar()
    {
        Conectar();
    }

    /// <summary>
    /// _erro takes the call's result directly, so a success also clears an earlier error. The panel
    /// closes and _ok is set only when there is no error and Apoio then reports connected.
    /// Otherwise the panel simply stays open.
    /// </summary>
    private async System.Threading.Tasks.Task Continuar()
    {
        _ocupado = true;
        _erro = await KickOAuth.ConnectApoioAsync(Auth);
        _ocupado = false;
        if (_erro != null)
        {
            return;
        }

        ZenneLor.Services.KickAuthorization? apoio = KickOAuth.Apoio;
        if (apoio != null && apoio.Connected)
        {
            _mostrarPassos = false;
            _ok = "Conta de apoio ligada. As próximas mensagens no chat saem por ela.";
        }
    }

    /// <summary>
    /// On failure _ok is cleared and the error shows. On success the message confirms that messages
    /// go back through the main account.
    /// </summary>
    private async System.Threading.Tasks.Task Remover()
    {
        _ocupado = true;
        _erro = await KickOAuth.RemoverApoioAsync(Auth);
        _ocupado = false;
        _ok = ((_erro == null) ? "Conta de apoio removida. As mensagens voltam a sair pela principal." : null);
    }

    private void Redesenhar()
    {
        // Routed through InvokeAsync because OnChange may be raised outside the renderer's
        // context.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Removing a freshly created delegate still works because delegate equality compares the
        // target and the method.
        KickOAuth.OnChange -= new System.Action(Redesenhar);
    }
}
