using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZenneLor.Services;

namespace ZenneLor.Shared.Components;

/// Aplica (ou tira) a identidade visual do passe na página inteira.
public class TemaPasse : ComponentBase, IDisposable
{
    /// Chave da escolha de aplicar (ou não) o tema do passe no site.
    public const string ChavePreferencia = "ltl-tema-passe";

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private CosmeticosService Cosmeticos { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Both services raise these events outside the render cycle, so Mudou marshals the call to
        // the dispatcher.
        Cosmeticos.OnChange += Mudou;
        Auth.OnChange += Mudou;
    }

    private void Mudou() => InvokeAsync(() => AplicarAsync(JS, Cosmeticos, Auth));

    /// Liga o tema quando o usuário está logado, tem o tema e não o
    /// desligou na preferência local.
    public static async Task AplicarAsync(
        IJSRuntime js, CosmeticosService cosmeticos, SupabaseAuthService auth)
    {
        // A logged-in user whose cosmetics have not loaded yet would otherwise get the theme
        // switched off for a moment. Logged-out users go straight through and get it turned off.
        if (auth.IsAuthenticated && !cosmeticos.HasLoaded) return;   // ainda carregando

        try
        {
            var pref = await js.InvokeAsync<string?>("appStorage.get", ChavePreferencia);
            // Only the exact value "off" disables the theme. A null or any other stored value
            // leaves it on.
            var ativo = auth.IsAuthenticated && cosmeticos.TemTema && pref != "off";
            // The result is stored before it is applied, presumably so a page script can read it
            // early.
            await js.InvokeVoidAsync("appStorage.set", "ltl-tema-ativo", ativo ? "1" : "0");
            await js.InvokeVoidAsync("appTema.aplicar", ativo);
        }
        catch (JSException) { /* JS indisponível */ }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Without unsubscribing, the services would keep calling into a disposed component.
    /// </summary>
    public void Dispose()
    {
        Cosmeticos.OnChange -= Mudou;
        Auth.OnChange -= Mudou;
    }
}
