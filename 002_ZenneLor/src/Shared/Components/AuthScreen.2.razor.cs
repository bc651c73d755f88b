/*
 * Drives a sign-in and sign-up form plus a separate forgot-password panel, keeping all form state
 * in fields that the markup binds to. Blazor runs OnInitialized first, which takes over any banned
 * message and subscribes to change events from both login services so the view redraws.
 * OnInitializedAsync then checks the link for an invite code and switches to sign-up when it finds
 * one. Submits go to the shared auth service, which returns an error string or null on success.
 */
using Microsoft.AspNetCore.Components;
using ZenneLor.Services;

namespace ZenneLor.Shared.Components;

public partial class AuthScreen : IDisposable
{
    [Inject] private ZenneLor.Services.IKickEntrar KickEntrar { get; set; } = default!;
    [Inject] private ZenneLor.Services.IGoogleLogin GoogleAuth { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;

    private Mode _mode = Mode.SignIn;
    private string _email = string.Empty;
    private string _password = string.Empty;
    private string _inviteCode = string.Empty;
    private string? _error;
    private string? _bannedMessage;
    private string? _confirmationMessage;
    private bool _loading;

    private bool _showForgotPassword;
    private string _forgotEmail = string.Empty;
    private string? _forgotError;
    private bool _forgotBusy;
    private bool _forgotSent;

    /// <summary>
    /// Set only when the invite code came from the link, not from typing.
    /// </summary>
    private bool _conviteDoLink;

    protected override async Task OnInitializedAsync()
    {
        var inviteCode = await Auth.LerConviteDoLinkAsync();
        if (inviteCode is not null)
        {
            _inviteCode = inviteCode;
            _conviteDoLink = true;
            _mode = Mode.SignUp;
        }
    }

    protected override void OnInitialized()
    {
        if (Auth.BannedMessage is not null)
        {
            _bannedMessage = Auth.BannedMessage;
            // The message is copied into the component before the service's copy is cleared.
            Auth.ClearBannedMessage();
        }

        GoogleAuth.OnChange += HandleGoogleAuthChange;
        KickEntrar.OnChange += HandleGoogleAuthChange;
    }

    /// <summary>
    /// Events may fire off the render thread, so the redraw is marshalled through InvokeAsync and
    /// its task discarded.
    /// </summary>
    private void HandleGoogleAuthChange() => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Both handlers must be removed, or the services keep the disposed component alive and
        // keep redrawing it.
        GoogleAuth.OnChange -= HandleGoogleAuthChange;
        KickEntrar.OnChange -= HandleGoogleAuthChange;
    }

    private void SetMode(Mode mode)
    {
        _mode = mode;
        _error = null;
        _confirmationMessage = null;
    }

    private async Task HandleSubmit()
    {
        _error = null;
        _confirmationMessage = null;
        _loading = true;

        if (_mode == Mode.SignIn)
        {
            _error = await Auth.SignInAsync(_email, _password);
            // A successful sign-in hides a banned message left from an earlier attempt.
            if (_error is null) _bannedMessage = null;
        }
        else
        {
            // The invite code is trimmed, so stray spaces around a pasted code don't fail sign-up.
            _error = await Auth.SignUpAsync(_email, _password, _inviteCode.Trim(), null);
            // When confirmation is needed, the form goes back to sign-in with the email kept and
            // the password cleared.
            if (_error is null && Auth.RequiresEmailConfirmation)
            {
                _confirmationMessage = "Conta criada! Confira seu email e clique no link de confirmação antes de entrar.";
                _mode = Mode.SignIn;
                _password = string.Empty;
            }
        }

        _loading = false;
    }

    private void ShowForgotPassword()
    {
        _forgotEmail = _email;
        _forgotError = null;
        _forgotSent = false;
        _showForgotPassword = true;
    }

    private void HideForgotPassword() => _showForgotPassword = false;

    private async Task HandleForgotSubmit()
    {
        _forgotError = null;
        _forgotSent = false;
        _forgotBusy = true;

        var error = await Auth.RequestPasswordResetAsync(_forgotEmail);
        _forgotBusy = false;

        if (error is null) _forgotSent = true;
        else _forgotError = error;
    }

    private enum Mode { SignIn, SignUp }
}
