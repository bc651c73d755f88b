/*
 * Backs a clickable channel card. A click passes the channel's Id to the parent through
 * OnAddToRotation, and viewer counts are grouped in pt-BR format.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using ZenneLor.Models;
using System.Threading.Tasks;

namespace ZenneLor.Components;

public partial class StreamCard : ComponentBase
{
    static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

    [Parameter, EditorRequired] public Channel Channel { get; set; } = default!;
    [Parameter] public EventCallback<string> OnAddToRotation { get; set; }

    /// <summary>
    /// An empty slug shows "?", and a slug "abc" shows "A".
    /// </summary>
    private string Initial =>
        Channel.Slug.Length > 0 ? Channel.Slug.Substring(0, 1).ToUpperInvariant() : "?";

    private Task HandleAdd() => OnAddToRotation.InvokeAsync(Channel.Id);
}
