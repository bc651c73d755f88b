/*
 * Shows both Twitch accounts and lets the member connect or replace the support one, redrawing on
 * every OnChange of the account service until disposed.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

// Quadro das duas contas da Twitch: o canal (principal) e a de apoio (a que
// assiste/conversa nos parceiros). Mostra cada uma e deixa conectar ou trocar
// a de apoio pelo navegador.
public partial class ContasTwitch : IDisposable
{
    [Inject] SupabaseAuthService Auth { get; set; } = null!;
    [Inject] ITwitchConta Twitch { get; set; } = null!;

    string? _erro;
    bool _ok;

    async Task Trocar()
    {
        _erro = null;
        _ok = false;
        _erro = await Twitch.ConnectApoioAsync(Auth);
        // Success needs both no error and a connected support account, so a return without a
        // linked account shows no message.
        _ok = _erro == null && Twitch.ApoioConectada;
    }

    protected override void OnInitialized() => Twitch.OnChange += Redesenhar;
    void Redesenhar() => InvokeAsync(StateHasChanged);
    public void Dispose() => Twitch.OnChange -= Redesenhar;
}
