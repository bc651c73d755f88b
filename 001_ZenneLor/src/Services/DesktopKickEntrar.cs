/*
 * Adapts the OAuth service to the sign-in interface. AbrirLogin starts sign-in without awaiting
 * it. LoginError is cleared, then set from the service's result. OnChange fires before and after,
 * and also whenever the service itself changes.
 */
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace ZenneLor.Services;

/// <summary>IKickEntrar do app desktop (Windows).</summary>
[SupportedOSPlatform("windows")]
public class DesktopKickEntrar : IKickEntrar
{
    private readonly KickOAuthService _oauth;

    public DesktopKickEntrar(KickOAuthService oauth)
    {
        _oauth = oauth;
        _oauth.OnChange += () => OnChange?.Invoke();
    }

    public string? LoginError { get; private set; }
    public bool Busy => _oauth.Busy;

    public event Action? OnChange;

    public void AbrirLogin(SupabaseAuthService auth) => _ = EntrarAsync(auth);

    private async Task EntrarAsync(SupabaseAuthService auth)
    {
        LoginError = null;
        OnChange?.Invoke();
        try { LoginError = await _oauth.EntrarAsync(auth); }
        catch (Exception) { LoginError = "Não deu pra entrar com a Kick. Tente de novo."; }
        OnChange?.Invoke();
    }
}
