/*
 * Screen asking the user to link a second Twitch account, shown beside the already connected main
 * account. The connect button calls ITwitchConta.ConnectApoioAsync and shows any error text it
 * returns. Busy state and login come from the injected service and are re-read on every render.
 * The service's OnChange event triggers re-renders, from the subscription in OnInitialized until
 * Dispose.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

public class ConectarApoioTwitch : ComponentBase, IDisposable
{
    [Inject] private ITwitchConta Twitch { get; set; } = null!;
    [Inject] private SupabaseAuthService Auth { get; set; } = null!;
    [Inject] private ITutorial Tutorial { get; set; } = null!;
    /// <summary>
    /// Raised by the "Sair" button. The parent decides what leaving means.
    /// </summary>
    [Parameter] public EventCallback OnSair { get; set; }

    /// <summary>
    /// Holds the text returned by the last connect attempt. Null means no error is shown.
    /// </summary>
    private string? _erro;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-screen");
        builder.AddMarkupContent(2, "<img class=\"auth-screen__logo\" src=\"images/logo.png\" alt aria-hidden=\"true\">\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "auth-card auth-card--apoio");
        builder.AddMarkupContent(5, "<span class=\"header__mark\" aria-hidden=\"true\"></span>\n        ");
        builder.AddMarkupContent(6, "<h1 class=\"auth-card__title\">Agora, a sua conta de apoio</h1>\n        ");
        builder.AddMarkupContent(7, "<p class=\"auth-card__subtitle\">O ZenneLor usa duas contas da Twitch.</p>\n\n        ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "apoio-contas");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "apoio-conta apoio-conta--ok");
        builder.AddMarkupContent(12, "<span class=\"apoio-conta__rotulo\">1 · Principal</span>\n                ");
        builder.OpenElement(13, "strong");
        builder.AddAttribute(14, "class", "apoio-conta__nome");
        var login = Twitch.Login;
        // A null Login still counts as connected and shows "Conectada" instead of a handle.
        builder.AddContent(15, login != null ? "@" + login : "Conectada");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n                ");
        builder.AddMarkupContent(17, "<span class=\"apoio-conta__texto\">O seu canal. É com ela que você entra, e é ela que recebe as views e o impulso.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n            ");
        builder.AddMarkupContent(19, "<div class=\"apoio-conta apoio-conta--falta\"><span class=\"apoio-conta__rotulo\">2 · De apoio</span>\n                <strong class=\"apoio-conta__nome\">Falta conectar</strong>\n                <span class=\"apoio-conta__texto\">Uma segunda conta sua, só para assistir e conversar no chat dos parceiros. A Ajuda no chat manda as mensagens por ela.</span></div>");
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n\n        ");
        builder.AddMarkupContent(21, "<p class=\"empty-state__hint apoio-porque\">\n            Separar as duas protege o seu canal: tudo o que você faz nos parceiros\n            sai pela conta de apoio, nunca pela conta do seu canal.\n        </p>\n\n        ");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "tutorial-botao tutorial-botao--apoio");
        // Clicking only calls Tutorial.Abrir. What opens is up to that service.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Tutorial.Abrir));
        builder.AddMarkupContent(26, "<span aria-hidden=\"true\">▶</span> Ver o tutorial em vídeo (1 min)\n        ");
        builder.CloseElement();

        builder.AddMarkupContent(27, "\n\n        ");
        builder.AddMarkupContent(28, "<ol class=\"apoio-passos\"><li>Não tem uma segunda conta? Crie uma de graça em <strong>twitch.tv/signup</strong>.</li>\n            <li>No navegador, <strong>saia da Twitch principal</strong> e entre com a conta de apoio.</li>\n            <li>Clique no botão abaixo e, na tela da Twitch, <strong>confira o nome da conta de apoio</strong> antes de autorizar.</li></ol>\n\n        ");

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "kick-button twitch-button auth-form__submit");
        // The button is never disabled, even while Twitch.Busy is true. A second click calls
        // ConnectApoioAsync again, and the hint below invites exactly that.
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Conectar));
        builder.AddContent(33, Twitch.Busy ? "Aguardando a Twitch no navegador…" : "Conectar conta de apoio");
        builder.CloseElement();

        // The hint is shown only while the service reports Busy. It disappears when OnChange
        // triggers a render with Busy false.
        if (Twitch.Busy)
            builder.AddMarkupContent(34, "<p class=\"empty-state__hint\" style=\"margin-top: var(--space-2);\">Não abriu ou travou? Clique de novo pra recomeçar.</p>");

        if (_erro != null)
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "auth-form__error");
            builder.AddContent(37, _erro);
            builder.CloseElement();
        }

        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "class", "auth-forgot__back");
        // The parent's callback is wrapped directly, so a click invokes OnSair with no local
        // handling.
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSair));
        builder.AddMarkupContent(42, "\n            Sair\n        ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribing here and removing in Dispose must stay paired. Otherwise the service keeps
    /// calling a removed component.
    /// </summary>
    protected override void OnInitialized() => Twitch.OnChange += Redesenhar;
    /// <summary>
    /// The callback goes through InvokeAsync so a render requested from any thread runs on the
    /// component's dispatcher.
    /// </summary>
    private void Redesenhar() => _ = InvokeAsync(StateHasChanged);
    public void Dispose() => Twitch.OnChange -= Redesenhar;

    private async Task Conectar()
    {
        // The old error is cleared before the await. The first render of the click handler runs
        // before the async call finishes, so the old message is gone while the connection is
        // attempted.
        _erro = null;
        // The service's result replaces the message: null clears it, any text is shown as the
        // error.
        _erro = await Twitch.ConnectApoioAsync(Auth);
    }
}
