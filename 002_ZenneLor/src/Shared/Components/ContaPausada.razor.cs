/*
 * Drives the paused-account screen: the e-mail starts from the service's suggestion, Enviar asks
 * for a reactivation link, and JaConfirmei asks the server whether the account is active again.
 * The fields _enviado, _ocupado and _erro decide which view, button state and message the markup
 * shows.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Components;

// Pagina da conta parada ha mais de 7 dias. Enquanto esta pausada ela sai do
// ranking e para de render creditos. Aqui ela explica isso e oferece a volta
// pelo link de reativacao enviado por e-mail.
public partial class ContaPausada
{
    [Inject] SupabaseAuthService Auth { get; set; } = null!;
    [Inject] ContaService Conta { get; set; } = null!;

    string _email = string.Empty;
    bool _enviado;
    bool _ocupado;
    string? _erro;

    protected override void OnInitialized()
    {
        _email = Conta.EmailSugerido ?? string.Empty;
    }

    async Task Enviar()
    {
        _erro = null;
        if (string.IsNullOrWhiteSpace(_email))
        {
            _erro = "Digite seu e-mail.";
            return;
        }

        _ocupado = true;
        // A null result means the link went out and switches to the sent view; any other string is
        // shown as the error.
        var email = _email;
        _erro = await Conta.PedirReativacaoAsync(Auth, email);
        _ocupado = false;
        _enviado = _erro == null;
        // The sent view names the address the link went to, even if the field changed meanwhile.
        if (_enviado) _email = email;
    }

    async Task JaConfirmei()
    {
        _ocupado = true;
        _erro = null;
        // So tira a tela depois de confirmar que o servidor ja reativou.
        await Conta.VerificarAsync(Auth);
        _ocupado = false;
        if (Conta.Pausada)
        {
            _erro = "Ainda não vimos a confirmação. Clique no link do e-mail e tente de novo.";
        }
    }

    async Task Sair()
    {
        Conta.Limpar();
        await Auth.SignOutAsync();
    }
}
