namespace ZenneLor.Services;

/// <summary>
/// The Kick authorizations of the signed-in user (main and support account) and the actions on
/// them that the shared components call; the desktop app implements it.
/// </summary>
public interface IKickOAuthEstado
{
    KickAuthorization? Status { get; }
    KickAuthorization? Apoio { get; }
    bool Busy { get; }
    event Action? OnChange;
    void MarcarDesconectado();
    Task RefreshApoioAsync(SupabaseAuthService auth);
    Task<string?> ConnectApoioAsync(SupabaseAuthService auth);
    Task<string?> RemoverApoioAsync(SupabaseAuthService auth);
}
