/*
 * Renders a test page by hand through the render tree builder: the window's address, a channel
 * input bound to _canal, three buttons and, once a channel is loaded, a grid of three player
 * iframes. Carregar copies the cleaned input into _carregado, and the grid renders only while
 * _carregado is not null. After the first render, JS interop reads location.href and
 * location.hostname into _endereco and _host, which feed the address line and player B's parent
 * parameter. Recarregar clears _carregado and then restores it, so the iframes are dropped and
 * built again.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZenneLor.Pages;

/// <summary>
/// Teste temporario: monta o iframe da Twitch num dominio
/// real, no lugar do "about:blank", pra ver se o login e o player
/// funcionam. Tres iframes lado a lado: um com parent=localhost, um com
/// o host que a janela expoe pela URL, e um da Kick pra comparar. Nada
/// disto vira producao.
/// </summary>
[Route("/teste-twitch")]
public class TesteTwitch : ComponentBase
{
    /// <summary>
    /// Shows "…" until the JS call after the first render fills in the real address.
    /// </summary>
    private string _endereco = "…";
    /// <summary>
    /// Parent for player B until OnAfterRenderAsync replaces it with the hostname the window
    /// reports.
    /// </summary>
    private string _host = "localhost";
    /// <summary>
    /// Channel the players actually use. Null means no grid. It is kept apart from _canal, so
    /// typing re-renders the page but leaves every iframe src unchanged.
    /// </summary>
    private string _carregado;
    private string _canal = "";
    /// <summary>
    /// Fixed Kick channel for player C; nothing on the page changes it.
    /// </summary>
    private string _kick = "mino";

    [Inject]
    private IJSRuntime JS { get; set; }

    [Inject]
    private NavigationManager Nav { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "home-section");
        builder.AddMarkupContent(2, "<p class=\"home-section__title\">Teste do player da Twitch</p>\n    ");

        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "home-section__hint");
        builder.AddMarkupContent(5, "Endereço desta janela: ");
        builder.OpenElement(6, "code");
        builder.AddContent(7, _endereco);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n\n    ");

        builder.OpenElement(9, "p");
        builder.OpenElement(10, "label");
        builder.AddMarkupContent(11, "Canal da Twitch ao vivo:\n            ");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "style", "margin-left:8px");
        // Two-way binding written out by hand: value comes from _canal, the oninput binder writes
        // each keystroke back, and SetUpdatesAttributeName tells the renderer that the browser
        // already updated value.
        builder.AddAttribute(14, "value", BindConverter.FormatValue(_canal));
        builder.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this, valor => _canal = valor, _canal));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");
        // Outer sequence numbers jump (17, 23, 29) because each helper call uses only one slot for
        // its region, and everything inside the region is numbered from 0.
        AdicionarBotao(builder, 17, "Carregar", EventCallback.Factory.Create<MouseEventArgs>(this, Carregar));
        builder.AddMarkupContent(22, "\n        ");
        AdicionarBotao(builder, 23, "Entrar na Twitch", EventCallback.Factory.Create<MouseEventArgs>(this, EntrarNaTwitch));
        builder.AddMarkupContent(28, "\n        ");
        AdicionarBotao(builder, 29, "Recarregar players", EventCallback.Factory.Create<MouseEventArgs>(this, Recarregar));
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n    ");
        builder.AddMarkupContent(35, "<p class=\"home-section__hint\">\n        \"Entrar na Twitch\" abre o twitch.tv numa janela do próprio app. Entre, feche a janela e clique em \"Recarregar players\".\n    </p>");

        // An empty input still passes this check after Carregar, since "" trimmed is "" and not
        // null, which gives a src with channel= and no name.
        if (_carregado != null)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "aovivo-grade");

            builder.OpenElement(38, "div");
            builder.AddMarkupContent(39, "<p class=\"home-section__hint\">A: parent=localhost</p>\n                ");
            AdicionarPlayer(builder, 40, "https://player.twitch.tv/?channel=" + _carregado + "&parent=localhost&autoplay=true&muted=true");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n            ");

            builder.OpenElement(48, "div");
            builder.OpenElement(49, "p");
            builder.AddAttribute(50, "class", "home-section__hint");
            builder.AddContent(51, "B: parent=");
            builder.AddContent(52, _host);
            builder.AddContent(53, " (o que a janela diz)");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n                ");
            // Differs from player A only in the parent value, which is taken from _host.
            AdicionarPlayer(builder, 55, $"https://player.twitch.tv/?channel={_carregado}&parent={_host}&autoplay=true&muted=true");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n            ");

            builder.OpenElement(63, "div");
            builder.AddMarkupContent(64, "<p class=\"home-section__hint\">C: Kick, pra comparar</p>\n                ");
            AdicionarPlayer(builder, 65, "https://player.kick.com/" + _kick + "?autoplay=true&muted=true");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.AddMarkupContent(72, "<p><a href=\"/\">Voltar</a></p>");
        builder.CloseElement();
    }

    /// <summary>
    /// Wrapping the button in a region lets the helper number its frames from 0 wherever it is
    /// called. The caller's sequencia stands for the whole region.
    /// </summary>
    private static void AdicionarBotao(RenderTreeBuilder builder, int sequencia, string texto, EventCallback<MouseEventArgs> acao)
    {
        builder.OpenRegion(sequencia);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "hero__botao");
        builder.AddAttribute(3, "onclick", acao);
        builder.AddContent(4, texto);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses the same region approach for the video card. The allow and allowfullscreen attributes
    /// grant the frame autoplay and fullscreen.
    /// </summary>
    private static void AdicionarPlayer(RenderTreeBuilder builder, int sequencia, string src)
    {
        builder.OpenRegion(sequencia);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "livecard__video");
        builder.OpenElement(2, "iframe");
        builder.AddAttribute(3, "src", src);
        builder.AddAttribute(4, "allow", "autoplay; fullscreen");
        builder.AddAttribute(5, "allowfullscreen");
        builder.AddAttribute(6, "frameborder", "0");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        // Rota interna do app; se aparecer na barra, volta pra home.
        Nav.NavigateTo("/", false, false);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The JS runs only on the first render. Without this check, the StateHasChanged below
        // would cause another render, which would call back in here again and loop forever.
        if (!firstRender)
        {
            return;
        }

        // eval runs the expression in the page and returns its value as a string.
        _endereco = await JS.InvokeAsync<string>("eval", "location.href");
        _host = await JS.InvokeAsync<string>("eval", "location.hostname");
        // The component does not re-render on its own after these awaits, so the new address and
        // host would stay hidden without this call.
        StateHasChanged();
    }

    private void Carregar()
    {
        // " MiNo " and "mino" both load "mino". The click's automatic re-render then shows the
        // grid.
        _carregado = _canal.Trim().ToLowerInvariant();
    }

    // Player e login de assinante sao flows separados: o player decide
    // andar anonimo mesmo logado (o backend da Twitch nao da a ele o
    // token de assinante) e pede pra liberar o login de terceiros. Este
    // botao abre o login de verdade numa janela do proprio app; o window
    // open passa pelo tratamento de janela do Photino, que descobriu que
    // o iframe do accounts.twitch.tv, mesmo com URL e titulo, fica em
    // branco embutido. Depois de entrar, feche a janela e clique em
    // "Recarregar players".
    private async Task EntrarNaTwitch()
    {
        // Calls window.open with a popup size string and ignores the result.
        await JS.InvokeVoidAsync(
            "open",
            "https://www.twitch.tv/login",
            "_blank",
            "width=520,height=760");
    }

    // Remonta o iframe pra forcar um carregamento novo (cookies de
    // terceiros sao decididos no carregamento do frame).
    private async Task Recarregar()
    {
        // If no channel was ever loaded, canal is null and the grid stays hidden.
        var canal = _carregado;
        _carregado = null;
        StateHasChanged();
        // Gives the render that removed the iframes time to reach the page. The handler's
        // re-render after the await then builds fresh iframes with the restored channel.
        await Task.Delay(100);
        _carregado = canal;
    }
}
