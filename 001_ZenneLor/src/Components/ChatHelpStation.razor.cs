/*
 * Shows live, boosted channels as a queue and puts one on stage with embedded player and chat
 * iframes. A background loop started in OnInitialized moves the stage to the next channel every 25
 * seconds and is cancelled in Dispose. The stage is tracked by a stored channel Id, and SlugAtivo
 * falls back to the first remaining channel when that one leaves the list. Quick reactions and
 * typed text both go through Enviar, which validates, calls the help service and shows the result
 * in _aviso.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Components;

/// <summary>
/// A estação que troca sozinha quem está na vitrine.
///
/// As lives impulsionadas que estão ao vivo giram sozinhas, e dá pra mandar
/// mensagem pra quem estiver no ar sem sair daqui.
/// </summary>
public partial class ChatHelpStation : ComponentBase, IDisposable
{
    /// <summary>
    /// Holds a channel Id, not a slug. It stays null until the first rotation, so the first live
    /// channel holds the stage until then.
    /// </summary>
    private string? _slugSelecionado;
    private string _texto = string.Empty;
    private bool _enviando;
    private string? _aviso;
    private bool _avisoOk;

    /// <summary>
    /// 25s por live. A barra mostra o tempo até a próxima.
    /// </summary>
    private const int SegundosPorLive = 25;

    /// <summary>
    /// Every entry passes Enviar's two-character minimum. The emoji count because each is a
    /// surrogate pair, with a Length of 2.
    /// </summary>
    private static readonly string[] Reacoes = { "Salve!", "Boa live!", "Tmj", "🔥", "Bora!", "GG", "👏" };

    [Inject] private ChannelStore Store { get; set; } = default!;
    [Inject] private ChatHelpService Help { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private PointsService Points { get; set; } = default!;
    [Inject] private ITwitchConta Twitch { get; set; } = default!;

    /// <summary>
    /// Só impulsionadas e ao vivo.
    /// </summary>
    private List<Channel> AoVivo => Store.Channels
        .Where(c => c.IsLive && c.IsBoosted)
        .ToList();

    /// <summary>
    /// A que tem o palco. Quando ela some da lista (o parceiro caiu do ar),
    /// pega a primeira que restou e o rodízio segue de lá.
    /// </summary>
    private string? SlugAtivo =>
        AoVivo.Any(c => c.Id == _slugSelecionado)
            ? _slugSelecionado
            : AoVivo.FirstOrDefault()?.Id;

    /// <summary>
    /// Null only when no boosted channel is live.
    /// </summary>
    private Channel? Ativo => AoVivo.FirstOrDefault(c => c.Id == SlugAtivo);

    /// <summary>
    /// Both players start autoplaying and muted. The Twitch embed names localhost as its parent
    /// host.
    /// </summary>
    private static string UrlDaLive(Channel c) => c.EhTwitch
        ? $"https://player.twitch.tv/?channel={Uri.EscapeDataString(c.Slug)}&parent=localhost&autoplay=true&muted=true"
        : $"https://player.kick.com/{c.Slug}?autoplay=true&muted=true";

    /// <summary>
    /// Always builds the Twitch chat embed, with the same localhost parent.
    /// </summary>
    private static string UrlDoChat(Channel c) =>
        $"https://www.twitch.tv/embed/{Uri.EscapeDataString(c.Slug)}/chat?parent=localhost&darkpopout";

    private Channel? Proxima
    {
        get
        {
            var lives = AoVivo;
            if (lives.Count < 2)
            {
                return null;
            }

            // Wraps around. With three lives and the active one at index 2, (2+1) % 3 = 0, so the
            // first comes next.
            var i = lives.FindIndex(c => c.Id == SlugAtivo);
            return lives[(i + 1) % lives.Count];
        }
    }

    /// <summary>
    /// The overlay bar width is 100 - s*100/25. At s=25 the bar is 0%, and at s=10 it is 60%.
    /// </summary>
    private int _segundosParaTrocar = SegundosPorLive;

    private System.Threading.CancellationTokenSource? _rodizioCts;

    /// <summary>
    /// Conta os segundos, e vira a live quando chegam no zero.
    /// </summary>
    private void ComecarRodizio()
    {
        _rodizioCts = new System.Threading.CancellationTokenSource();
        var token = _rodizioCts.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token during the delay throws here and ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                // Cancellation can land just after the delay completes. This check stops the loop
                // from touching a disposed component.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // With fewer than two lives the counter freezes and the loop triggers no
                // re-render.
                // The loop runs on the thread pool, so the tick and the render are marshalled
                // through InvokeAsync.
                await InvokeAsync(() =>
                {
                    if (AoVivo.Count >= 2)
                    {
                        _segundosParaTrocar--;
                        // After 25 ticks the counter resets and the stage advances.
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
    /// Uses the same wrap as Proxima, so the channel announced as next is the one that takes the
    /// stage.
    /// </summary>
    private void PassarParaProxima()
    {
        var lives = AoVivo;
        if (lives.Count < 2)
        {
            return;
        }

        var atual = lives
            .FindIndex(c => c.Id == SlugAtivo);
        _slugSelecionado = lives[(atual + 1) % lives.Count].Id;
    }

    /// <summary>
    /// Formats with the current culture. For example, 1500 divided by 1000 is 1.5, which shows as
    /// "1.5 mil" or "1,5 mil" depending on the culture.
    /// </summary>
    private static string FormatarPublico(int n) => n < 1000
        ? n.ToString()
        : $"{n / 1000d:0.#} mil";

    private async Task Enviar(Channel canal, string mensagem)
    {
        // Drops extra clicks while a send is still pending.
        if (_enviando)
        {
            return;
        }

        var texto = mensagem.Trim();
        // Rejects input like "a" or all whitespace without calling the service. The trimmed text
        // is what gets sent.
        if (texto.Length < 2)
        {
            _aviso = "Escreva uma mensagem de verdade.";
            _avisoOk = false;
            return;
        }

        _enviando = true;
        _aviso = null;

        var resultado = await Help.HelpAsync(
            Auth, Points, canal.Slug, texto, twitch: true);

        _avisoOk = resultado.Ok;
        _aviso = resultado.Ok
            ? resultado.FirstTimeOnChannel
                ? $"Estreia no {canal.Slug}. +{resultado.Credits} créditos, o dobro."
                : $"Mensagem enviada. +{resultado.Credits} créditos."
            : resultado.Error;

        // A successful reaction also clears any text typed into the field.
        if (resultado.Ok)
        {
            // Limpa igual o composer do rail faz.
            _texto = string.Empty;
        }

        _enviando = false;
    }

    protected override void OnInitialized()
    {
        Store.OnChange += AoMudar;
        // The rotation starts once per component instance.
        ComecarRodizio();
    }

    private void AoMudar() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Store.OnChange -= AoMudar;
        // Stops the rotation loop before its token source is disposed.
        _rodizioCts?.Cancel();
        _rodizioCts?.Dispose();
        _rodizioCts = null;
    }
}
