using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Components;

/// <summary>
/// Mostra a foto do parceiro (ou a inicial do nome, se ele ainda não tem uma).
/// </summary>
public partial class Avatar
{
    [Parameter] public string? Url { get; set; }
    [Parameter] public string? Nome { get; set; }
    [Parameter] public string Classe { get; set; } = "";

    private string Inicial =>
        string.IsNullOrWhiteSpace(Nome) ? "?" : Nome.Trim()[..1].ToUpperInvariant();
}
