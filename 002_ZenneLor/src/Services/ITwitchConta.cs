namespace ZenneLor.Services;

/// <summary>
/// The Twitch accounts of the signed-in user (main and support), as the shared pages see them;
/// the desktop app implements it with its browser OAuth flow.
/// </summary>
public interface ITwitchConta
{
    bool HasChecked { get; }
    bool IsConnected { get; }
    bool Busy { get; }
    string? Login { get; }
    string? Avatar { get; }
    string? LoginError { get; }
    TwitchStatus? Apoio { get; }
    bool ApoioConectada { get; }
    event Action? OnChange;
    void Limpar();
    Task RefreshStatusAsync(SupabaseAuthService auth);
    Task<string?> ConnectAsync(SupabaseAuthService auth);
    Task EntrarAsync(SupabaseAuthService auth);
    Task<string?> ConnectApoioAsync(SupabaseAuthService auth);
}
