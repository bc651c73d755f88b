/*
 * Receives everything it shows from its parent and keeps no state; the Loaded flags hide the
 * online count and credits until real values arrive, and the connect button only raises
 * OnConectar.
 */
using System.Globalization;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

public partial class Header
{
    /// <summary>
    /// Formats credits with pt-BR grouping, so 12345 shows as 12.345.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    // Abaixo disso o contador nao aparece: "3 online" aponta pra um app vazio
    // e convida a nao entrar. So a partir de 5 passa uma leitura de presenca.
    private const int MinOnlineToShow = 5;

    [Parameter, EditorRequired] public EventCallback OnConectar { get; set; }
    [Parameter] public string? LinkedSlug { get; set; }
    // Avatar do canal da Twitch conectado.
    [Parameter] public string? LinkedAvatarUrl { get; set; }
    [Parameter] public string? LinkError { get; set; }
    [Parameter] public string? EquippedFrame { get; set; }

    /// <summary>
    /// Finds the equipped frame's label; the ?? turns a null label into an empty title.
    /// </summary>
    string FrameLabel => FramesService.Categories.FirstOrDefault(c => c.Key == EquippedFrame).Label ?? "";

    [Parameter] public int Points { get; set; }
    [Parameter] public bool PointsLoaded { get; set; }
    [Parameter] public int OnlineCount { get; set; }
    [Parameter] public bool OnlineCountLoaded { get; set; }
}
