using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Pages;

/// <summary>
/// Leilões saiu do app: a rota continua existindo e só redireciona pra
/// página inicial, substituindo a entrada no histórico.
/// </summary>
[Route("/leiloes")]
public class Leiloes : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// replace: true keeps the retired route out of history, so Back does not land on it and
    /// redirect again.
    /// </summary>
    protected override void OnInitialized() => Nav.NavigateTo("/", replace: true);
}
