/*
 * Connects the streaming account if needed and then links it. Any earlier link error is cleared
 * first. ConnectAsync runs only when not connected, and the flow stops if the account is still not
 * connected. Linking runs only while no slug is linked, so repeated calls then do nothing.
 */
using System.Threading.Tasks;

namespace ZenneLor.Services;

/// <summary>IKickLogin do app desktop — conecta o Kick e vincula a conta.</summary>
public class DesktopKickLogin : IKickLogin
{
    private readonly KickOAuthService _oauth;
    private readonly KickAuthService _kickAuth;

    public DesktopKickLogin(KickOAuthService oauth, KickAuthService kickAuth)
    {
        _oauth = oauth;
        _kickAuth = kickAuth;
    }

    public void AbrirLogin(SupabaseAuthService auth) => _ = EntrarAsync(auth);

    private async Task EntrarAsync(SupabaseAuthService auth)
    {
        _kickAuth.ClearLinkError();

        if (!_oauth.IsConnected)
        {
            await _oauth.ConnectAsync(auth);
            if (!_oauth.IsConnected) return;
        }
        if (_kickAuth.LinkedSlug == null)
            await _kickAuth.LinkFromAuthorizationAsync(auth);
    }
}
