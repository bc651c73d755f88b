/*
 * Renders, through a hand-built render tree, the account sessions returned by a REST RPC and lets
 * the user disconnect any session except the one marked current. OnInitializedAsync calls
 * Carregar, which posts to get_meus_acessos with the bearer token from SupabaseAuthService and
 * fills _acessos. Each disconnect button calls Encerrar, which posts the session id to
 * encerrar_acesso and then reloads through Carregar. The three fields carry the state between
 * these calls and the render: the loaded list, the id whose disconnect is in flight, and the
 * message to show.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

public class AcessosConta : ComponentBase
{
    /// <summary>
    /// Maps one JSON row of the RPC result by its explicit property names; when Atual is true the
    /// row shows "Este" instead of a disconnect button.
    /// </summary>
    private record Acesso(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("user_agent")] string UserAgent,
        [property: JsonPropertyName("criado")] DateTimeOffset Criado,
        [property: JsonPropertyName("ultimo")] DateTimeOffset Ultimo,
        [property: JsonPropertyName("atual")] bool Atual);

    /// <summary>
    /// The list also stays null after a failed first load, and the render then shows _erro where
    /// "Carregando…" would be.
    /// </summary>
    private List<Acesso>? _acessos;  // null = carregando
    /// <summary>
    /// Only one id is tracked, so starting a second disconnect before the first ends moves the busy
    /// state to the newer row.
    /// </summary>
    private Guid? _ocupado;
    private string? _erro;

    [Inject] private SupabaseAuthService Auth { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "acessos");

        // Three mutually exclusive states: not loaded, loaded but empty, and loaded with rows.
        if (_acessos is null)
        {
            builder.OpenElement(2, "p");
            builder.AddAttribute(3, "class", "acessos__vazio");
            builder.AddContent(4, _erro ?? "Carregando…");
            builder.CloseElement();
        }
        else if (_acessos.Count == 0)
        {
            builder.AddMarkupContent(5, "<p class=\"acessos__vazio\">Nenhum acesso nos últimos 60 dias.</p>");
        }
        else
        {
            foreach (var acesso in _acessos)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "acessos__item " + (acesso.Atual ? "is-atual" : ""));
                builder.AddMarkupContent(8, "<span class=\"acessos__marca\" aria-hidden=\"true\"></span>\n                ");

                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "acessos__info");
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "acessos__nome");
                builder.AddContent(13, Aparelhos.Descrever(acesso.UserAgent));
                builder.CloseElement();
                builder.AddMarkupContent(14, "\n                    ");
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "acessos__quando");
                builder.AddContent(17, acesso.Atual ? "agora" : "Último uso " + Quando(acesso.Ultimo));
                builder.CloseElement();
                builder.CloseElement();

                if (acesso.Atual)
                {
                    builder.AddMarkupContent(18, "<span class=\"acessos__este\">Este</span>");
                }
                else
                {
                    var saindo = _ocupado == acesso.Id;
                    builder.OpenElement(19, "button");
                    builder.AddAttribute(20, "type", "button");
                    builder.AddAttribute(21, "class", "acessos__sair");
                    builder.AddAttribute(22, "disabled", saindo);
                    // The foreach variable is scoped to each iteration, so each button's lambda
                    // keeps its own row's id.
                    builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Encerrar(acesso.Id)));
                    builder.AddContent(24, saindo ? "Saindo…" : "Desconectar");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.AddMarkupContent(25, "<p class=\"acessos__dica\">O aparelho desconectado perde o acesso em até 1 hora e precisa entrar de novo.</p>");
        }

        // Shows the error under a loaded list only; when the list is null, the same text has
        // already replaced the loading message.
        if (_erro is not null && _acessos is not null)
        {
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "auth-form__error");
            builder.AddContent(28, _erro);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await Carregar();

    private async Task Carregar()
    {
        // Without a token, no request is made and every field is left as it was, so a first load
        // keeps showing "Carregando…".
        if (Auth.AccessToken is null)
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_meus_acessos")
            {
                Content = JsonContent.Create(new { })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Auth.AccessToken);
            using var response = await Http.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                _erro = "Não deu pra carregar os acessos agora.";
                return;
            }

            // A JSON null body becomes an empty list, which renders the "Nenhum acesso" message
            // rather than loading text.
            _acessos = await response.Content.ReadFromJsonAsync<List<Acesso>>() ?? [];
            _erro = null;
        }
        catch (Exception err) when (err is HttpRequestException or JsonException or TaskCanceledException)
        {
            _erro = "Sem conexão. Tente de novo em instantes.";
        }
    }

    private async Task Encerrar(Guid id)
    {
        _ocupado = id;
        _erro = null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/encerrar_acesso")
            {
                Content = JsonContent.Create(new { p_session_id = id })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Auth.AccessToken);
            using var response = await Http.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                _erro = "Não deu pra desconectar agora. Tente de novo.";
            }
        }
        catch (Exception err) when (err is HttpRequestException or TaskCanceledException)
        {
            _erro = "Sem conexão. Tente de novo em instantes.";
        }

        // Clears the busy marker only if no newer disconnect replaced it while the request was
        // awaiting.
        if (_ocupado == id) _ocupado = null;
        var erroEncerrar = _erro;
        // Reloading after every attempt, successful or not, keeps the list in sync with the
        // server. Carregar clears _erro on success, so a disconnect error set above is restored
        // after a successful reload and shows under the list.
        await Carregar();
        _erro ??= erroEncerrar;
    }

    /// <summary>
    /// Negative spans from future timestamps also fall under five minutes. For example, 42.7
    /// minutes ago gives "há 42 min" and 5.9 hours gives "há 5 h", because the casts truncate; a
    /// day or more shows the date and time in local time.
    /// </summary>
    private static string Quando(DateTimeOffset quando)
    {
        var passado = DateTimeOffset.UtcNow - quando;
        if (passado.TotalMinutes < 5)
        {
            return "agora há pouco";
        }
        if (passado.TotalHours < 1)
        {
            return $"há {(int)passado.TotalMinutes} min";
        }
        if (passado.TotalDays < 1)
        {
            return $"há {(int)passado.TotalHours} h";
        }

        return $"em {quando.ToLocalTime():dd/MM/yyyy 'às' HH:mm}";
    }
}
