/*
 * Shows a bell dropdown of notices, loading them on the first open and redrawing whenever the
 * notices service raises its change event.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Components;

public partial class AvisosSino : IDisposable
{
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private AvisosService Avisos { get; set; } = default!;

    private bool _aberto;

    protected override void OnInitialized() => Avisos.OnChange += Redesenhar;

    private async Task Alternar()
    {
        _aberto = !_aberto;
        // A fetch happens only on opening, and only until the service reports it has loaded once.
        if (_aberto && !Avisos.HasLoaded) await Avisos.RefreshAsync(Auth);
    }

    private void Fechar() => _aberto = false;

    private Task MarcarLidos() => Avisos.MarcarLidosAsync(Auth);

    private static string Quando(DateTimeOffset quando)
    {
        // Each unit truncates, so 90 minutes ago gives "há 1 h" and 1.5 days gives "há 1 dia".
        // Times in the future give a negative span and read "agora".
        var passado = DateTimeOffset.UtcNow - quando;
        if (passado.TotalMinutes < 1) return "agora";
        if (passado.TotalHours < 1) return $"há {(int)passado.TotalMinutes} min";
        if (passado.TotalDays < 1) return $"há {(int)passado.TotalHours} h";
        if (passado.TotalDays < 7) return $"há {(int)passado.TotalDays} dia{(passado.TotalDays >= 2 ? "s" : "")}";
        return quando.ToLocalTime().ToString("dd/MM/yyyy");
    }

    private void Redesenhar() => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => Avisos.OnChange -= Redesenhar;
}
