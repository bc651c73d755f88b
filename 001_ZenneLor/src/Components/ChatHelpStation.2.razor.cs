/*
 * Shows the live, boosted channels from the shared store as a queue, plays the active one in an
 * embedded player and moves to the next one every 25 seconds. The active channel is kept as an id
 * in _slugSelecionado and resolved through SlugAtivo and Ativo, which fall back to the first in
 * the queue whenever that id is missing from it. A background one-second loop, started in
 * OnInitialized and cancelled in Dispose, counts _segundosParaTrocar down and calls
 * PassarParaProxima when it reaches zero. Reactions and typed text both go through Enviar to the
 * chat service, and the result fills the notice below the form. Store changes trigger a re-render
 * through AoMudar.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Components;

/// <summary>
/// A estação de chat: lives entram em sequência na tela.
///
/// Alimentada pela mesma fonte da barra lateral (ChannelRail) — quem aparece como
/// impulsionado e ao vivo entra aqui.
///
/// Uma live por vez, 25s cada — tempo pra ler o chat, digitar e ver se a mensagem foi
/// aceita. O rodízio segue a ordem em que as lives aparecem.
/// </summary>
public class ChatHelpStation : ComponentBase, IDisposable
{
    // Variamos pra não parecer spam repetido.
    private static readonly string[] Reacoes = ["Salve!", "Boa live!", "Tmj", "🔥", "Bora!", "GG", "👏"];

    /// <summary>Slug da live colocada em destaque. Quem cuida de tirar do ar é o <see cref="SlugAtivo"/>: se esse slug não está mais na lista, o destaque migra sozinho.</summary>
    private string? _slugSelecionado;

    /// <summary>
    /// Bound to the free-text field; cleared only after a successful send.
    /// </summary>
    private string _texto = string.Empty;
    /// <summary>
    /// Set for the whole await in Enviar; disables all reaction buttons, the field and the submit
    /// button, and makes further Enviar calls return at once.
    /// </summary>
    private bool _enviando;
    private string? _aviso;
    private bool _avisoOk;
    /// <summary>
    /// Starts at the full 25 seconds and is reset to it each time the queue advances.
    /// </summary>
    private int _segundosParaTrocar = SegundosPorLive;

    /// <summary>
    /// 25s por live: o suficiente pra ler o chat e escrever algo.
    /// </summary>
    private const int SegundosPorLive = 25;

    /// <summary>
    /// Owned by this component: created in ComecarRodizio, then cancelled and disposed in Dispose
    /// to end the rotation loop.
    /// </summary>
    private CancellationTokenSource? _rodizioCts;

    [Inject]
    private PointsService Points { get; set; } = default!;

    [Inject]
    private SupabaseAuthService Auth { get; set; } = default!;

    [Inject]
    private ChatHelpService Help { get; set; } = default!;

    [Inject]
    private ChannelStore Store { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "estacao");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "estacao__topo");
        builder.AddMarkupContent(4, "<div><h2 class=\"info-section-title\">Ajude agora</h2>\r\n            <p class=\"info-section-hint\">\r\n                As lives giram sozinhas, uma de cada vez. Mande uma mensagem\r\n                pra quem estiver no ar sem sair daqui.\r\n            </p></div>");
        // The live count in the header is shown only when at least one boosted live exists, before
        // the load check runs.
        if (AoVivo.Count > 0)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "estacao__contagem");
            builder.AddMarkupContent(7, "<span class=\"estacao__ponto\" aria-hidden=\"true\"></span> ");
            builder.AddContent(8, AoVivo.Count);
            builder.AddMarkupContent(9, " ao vivo");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!Store.HasLoaded)
        {
            builder.AddMarkupContent(10, "<p class=\"estacao__vazio\">Carregando parceiros…</p>");
        }
        else if (AoVivo.Count == 0)
        {
            builder.AddMarkupContent(11, "<p class=\"estacao__vazio\">\r\n            Nenhuma live impulsionada agora. Assim que alguém ao vivo impulsionar,\r\n            aparece aqui automaticamente.\r\n        </p>");
        }
        else
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "estacao__fila");
            builder.AddAttribute(14, "aria-label", "Ordem das lives");
            foreach (Channel c in AoVivo)
            {
                builder.OpenElement(15, "div");
                // Marks the queue entry for the channel now playing, by Id.
                builder.AddAttribute(16, "class", "estacao__vez " + (c.Id == SlugAtivo ? "is-active" : ""));

                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "estacao__vez-foto");
                if (c.AvatarUrl != null)
                {
                    builder.OpenElement(19, "img");
                    builder.AddAttribute(20, "src", c.AvatarUrl);
                    builder.AddAttribute(21, "alt");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(22, c.Slug.Substring(0, 1).ToUpperInvariant());
                }
                builder.CloseElement();
                builder.AddMarkupContent(23, " ");

                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "estacao__vez-nome");
                builder.AddContent(26, c.Slug);
                builder.CloseElement();
                builder.AddMarkupContent(27, " ");

                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "estacao__vez-gente");
                builder.AddContent(30, FormatarPublico(c.ViewerCount));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // Read once so the iframe, the name, every reaction button and the form in this render
            // all refer to the same channel.
            Channel? ativo = Ativo;
            if (ativo is not null)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "estacao__palco");

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "estacao__live");

                builder.OpenElement(35, "iframe");
                builder.AddAttribute(36, "src", UrlDaLive(ativo));
                builder.AddAttribute(37, "title", "Live de " + ativo.Slug);
                builder.AddAttribute(38, "allow", "autoplay; encrypted-media; fullscreen");
                builder.AddAttribute(39, "allowfullscreen");
                // Keyed by channel Id, so when the active channel changes Blazor replaces the
                // iframe element instead of only updating its src.
                builder.SetKey("live-" + ativo.Id);
                builder.CloseElement();
                builder.AddMarkupContent(40, " ");

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "estacao__nome-live");
                builder.AddContent(43, ativo.Slug);
                builder.CloseElement();

                // With a single live there is nothing to rotate to, so the countdown and the
                // progress bar are hidden.
                if (AoVivo.Count > 1)
                {
                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "estacao__rodizio");

                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "estacao__rodizio-texto");
                    builder.AddMarkupContent(48, "Próxima em ");
                    builder.AddContent(49, _segundosParaTrocar);
                    builder.AddMarkupContent(50, " s · ");
                    builder.AddContent(51, Proxima?.Slug ?? "");
                    builder.CloseElement();
                    builder.AddMarkupContent(52, " ");

                    // Integer math turns the remaining seconds into the elapsed share, for example
                    // 20 seconds left gives 100 - 2000/25 = 20%, and 25 left gives 0%.
                    int progresso = 100 - _segundosParaTrocar * 100 / SegundosPorLive;
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "estacao__rodizio-barra");
                    builder.AddAttribute(55, "style", "width: " + progresso + "%");
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(56, " ");

                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "estacao__acoes");
                builder.AddMarkupContent(59, "<p class=\"estacao__acoes-titulo\">Reagir</p> ");

                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "estacao__reacoes");
                foreach (string reacao in Reacoes)
                {
                    builder.OpenElement(62, "button");
                    builder.AddAttribute(63, "type", "button");
                    builder.AddAttribute(64, "class", "estacao__reacao");
                    builder.AddAttribute(65, "disabled", _enviando);
                    // Each button sends its own fixed reaction text to the channel captured in
                    // this render.
                    builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Enviar(ativo, reacao)));
                    builder.AddContent(67, reacao);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(68, " ");

                builder.OpenElement(69, "form");
                builder.AddAttribute(70, "class", "estacao__forma");
                // The form sends whatever _texto holds when it is submitted; Enviar trims and
                // checks it.
                builder.AddAttribute(71, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => Enviar(ativo, _texto)));
                builder.AddEventPreventDefaultAttribute(72, "onsubmit", true);

                builder.OpenElement(73, "input");
                builder.AddAttribute(74, "class", "estacao__campo");
                builder.AddAttribute(75, "maxlength", "140");
                builder.AddAttribute(76, "placeholder", "Ou escreva do seu jeito…");
                builder.AddAttribute(77, "value", _texto);
                builder.AddAttribute(78, "disabled", _enviando);
                builder.AddAttribute(79, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _texto = e.Value?.ToString() ?? string.Empty;
                }));
                builder.CloseElement();
                builder.AddMarkupContent(80, " ");

                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "type", "submit");
                builder.AddAttribute(83, "class", "estacao__enviar");
                builder.AddAttribute(84, "disabled", _enviando);
                builder.AddContent(85, _enviando ? "Enviando…" : "Enviar");
                builder.CloseElement();
                builder.CloseElement();

                if (_aviso != null)
                {
                    builder.OpenElement(86, "p");
                    builder.AddAttribute(87, "class", "estacao__aviso " + (_avisoOk ? "is-ok" : "is-error"));
                    builder.AddContent(88, _aviso);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// O que o usuário vê: só o que está ao vivo e impulsionado, na ordem da lista
    /// de canais. Offline fica de fora — a estação existe pra quem assiste agora.
    /// </summary>
    private List<Channel> AoVivo => Store.Channels.Where(c => c.IsLive && c.IsBoosted).ToList();

    protected override void OnInitialized()
    {
        Store.OnChange += AoMudar;
        ComecarRodizio();
    }

    /// <summary>
    /// InvokeAsync runs the re-render on the renderer's dispatcher, whatever thread raises
    /// OnChange.
    /// </summary>
    private void AoMudar() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Returns the stored id while that channel is still a boosted live, otherwise the first
    /// channel's Id, and null when the queue is empty.
    /// </summary>
    private string? SlugAtivo => AoVivo.Any(c => c.Id == _slugSelecionado)
        ? _slugSelecionado
        : AoVivo.FirstOrDefault()?.Id;

    private Channel? Ativo => AoVivo.FirstOrDefault(c => c.Id == SlugAtivo);

    private static string UrlDaLive(Channel c) =>
        $"https://player.kick.com/{c.Slug}?autoplay=true&muted=true";

    /// <summary>
    /// Quem entra depois, na ordem da fila.
    /// Null quando só há uma live — aí não tem próxima vez e o cronômetro some.
    /// </summary>
    private Channel? Proxima
    {
        get
        {
            var fila = AoVivo;
            if (fila.Count < 2) return null;
            // SlugAtivo always resolves to a queue member when two or more exist, so the index is
            // valid and the modulo wraps the last entry back to the first.
            var i = fila.FindIndex(c => c.Id == SlugAtivo);
            return fila[(i + 1) % fila.Count];
        }
    }

    /// <summary>
    /// Rodízio no tempo real, independente do que o usuário faz na página:
    /// uma live por vez, um ciclo completo a cada N × 25s, mesma ordem da fila.
    /// </summary>
    private void ComecarRodizio()
    {
        // Created before the loop starts so Dispose can always stop it.
        _rodizioCts = new CancellationTokenSource();
        var token = _rodizioCts.Token;
        // The loop runs on a pool thread and is not awaited, so every render it asks for goes
        // through InvokeAsync.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancelling during the wait throws, which ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                // Covers a cancel that arrives just after the delay completes.
                if (token.IsCancellationRequested) break;

                // With fewer than two lives the countdown freezes at its current value instead of
                // resetting; it resumes from there when a second live appears.
                await InvokeAsync(() =>
                {
                    if (AoVivo.Count >= 2)
                    {
                        _segundosParaTrocar--;
                        // After 25 one-second ticks the counter hits zero, goes back to 25, and the
                        // next channel becomes active in the same step.
                        if (_segundosParaTrocar <= 0)
                        {
                            _segundosParaTrocar = SegundosPorLive;
                            PassarParaProxima();
                        }
                        StateHasChanged();
                    }
                });
            }
        }, token);
    }

    /// <summary>
    /// Advances in queue order with wraparound: with three lives and the third active, index (2 +
    /// 1) % 3 = 0 selects the first.
    /// </summary>
    private void PassarParaProxima()
    {
        var fila = AoVivo;
        if (fila.Count < 2) return;
        var i = fila.FindIndex(c => c.Id == SlugAtivo);
        _slugSelecionado = fila[(i + 1) % fila.Count].Id;
    }

    private async Task Enviar(Channel canal, string mensagem)
    {
        // Stops a second reaction or submit from starting while one send is still awaited.
        if (_enviando)
        {
            return;
        }

        // Leading and trailing spaces are dropped before both the length check and the send.
        string texto = mensagem.Trim();

        // Length counts UTF-16 units, so "Tmj" and "GG" pass, and a single emoji such as 🔥, which
        // takes two units, also passes; one plain letter is rejected locally without calling the
        // service.
        if (texto.Length < 2)
        {
            _aviso = "Escreva uma mensagem de verdade.";
            _avisoOk = false;
            return;
        }

        _enviando = true;
        // Clears the previous notice so it is not shown while the new send is pending.
        _aviso = null;

        ChatHelpResult result = await Help.HelpAsync(Auth, Points, canal.Slug, texto);

        _avisoOk = result.Ok;
        // A first message on a channel gets the double-credit notice; a failure shows the
        // service's error text.
        _aviso = result.Ok
            ? result.FirstTimeOnChannel
                ? $"Estreia no {canal.Slug}. +{result.Credits} créditos, o dobro."
                : $"Mensagem enviada. +{result.Credits} créditos."
            : result.Error;

        // On failure the typed text stays in the field so the user can retry.
        if (result.Ok)
        {
            _texto = string.Empty;
        }

        _enviando = false;
    }

    /// <summary>"1.240" → "1,2 mil"; abaixo de mil mostra o número inteiro.</summary>
    private static string FormatarPublico(int n) => n < 1000 ? n.ToString() : $"{n / 1000.0:0.#} mil";

    /// <summary>
    /// Unsubscribes first, then cancels the loop before disposing its token source and clearing the
    /// field.
    /// </summary>
    public void Dispose()
    {
        Store.OnChange -= AoMudar;
        _rodizioCts?.Cancel();
        _rodizioCts?.Dispose();
        _rodizioCts = null;
    }
}
