/*
 * Renders the sign-in card and sends each way of signing in through one shared
 * SupabaseAuthService. The email form calls SignInAsync or SignUpAsync, and the Twitch, Kick and
 * Google buttons each pass that same Auth object to their own service. All form state lives in
 * private fields, and the _showForgotPassword flag swaps the whole form area for a separate reset
 * form that calls RequestPasswordResetAsync. Blazor re-renders after each of this component's
 * handlers, so they only set fields, while the three login services raise OnChange, which is
 * subscribed in OnInitialized and must be dropped in Dispose. An invite code saved from a link is
 * read at start, switches the card to sign-up and hides the code field.
 */
using System;
using System.Threading.Tasks;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

/// <summary>
/// Owns no auth logic of its own: every outcome comes back from Auth or the login services as a
/// string that is null on success and a message to show otherwise.
/// </summary>
public class AuthScreen : ComponentBase, IDisposable
{
	/// <summary>
	/// Picks the active tab, which Auth call the submit makes, the submit label and the password
	/// autocomplete hint.
	/// </summary>
	private enum Mode
	{
		SignIn,
		SignUp
	}

	[Inject]
	private ZenneLor.Services.ITutorial Tutorial { get; set; } = null!;

	[Inject]
	private ZenneLor.Services.IKickEntrar KickEntrar { get; set; } = null!;

	[Inject]
	private ZenneLor.Services.ITwitchConta Twitch { get; set; } = null!;

	[Inject]
	private ZenneLor.Services.IGoogleLogin GoogleAuth { get; set; } = null!;

	[Inject]
	private SupabaseAuthService Auth { get; set; } = null!;

	/// <summary>
	/// Starts as SignIn, the enum's default value, until OnInitializedAsync switches it to SignUp
	/// for an invite that came from a link.
	/// </summary>
	private Mode _mode;

	private string _email = string.Empty;

	private string _password = string.Empty;

	/// <summary>
	/// Null means nothing to show; otherwise it holds the message returned by SignInAsync or
	/// SignUpAsync.
	/// </summary>
	private string? _error;

	/// <summary>
	/// True only while HandleSubmit awaits Auth; it disables the submit button and changes its
	/// label to "Aguarde…".
	/// </summary>
	private bool _loading;

	/// <summary>
	/// Filled either by typing or from the saved link invite; it is trimmed only at the moment it
	/// is sent.
	/// </summary>
	private string _inviteCode = string.Empty;

	private bool _showForgotPassword;

	private string _forgotEmail = string.Empty;

	private string? _forgotError;

	private bool _forgotBusy;

	private bool _forgotSent;

	/// <summary>
	/// Copied once from Auth at start and cleared only after a successful email sign-in; it shows
	/// above both the login view and the reset view.
	/// </summary>
	private string? _bannedMessage;

	/// <summary>
	/// Set after a sign-up that needs email confirmation; cleared by switching tabs or by the next
	/// submit.
	/// </summary>
	private string? _confirmationMessage;

	/// <summary>
	/// True when the invite came from a link; it hides the code field and shows the referral note
	/// instead.
	/// </summary>
	private bool _conviteDoLink;

	/// <summary>
	/// Each numeric sequence argument marks one call site for Blazor's diffing, so every number
	/// must stay unique and unchanged at its position, even inside the if branches.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "auth-screen");
		builder.AddMarkupContent(2, "<img class=\"auth-screen__logo\" src=\"images/logo.png\" alt aria-hidden=\"true\">\n    ");
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "auth-card");
		builder.AddMarkupContent(5, "<span class=\"header__mark\" aria-hidden=\"true\"></span>\n        ");
		builder.AddMarkupContent(6, "<h1 class=\"auth-card__title\">ZenneLor</h1>\n        ");
		builder.AddMarkupContent(7, "<p class=\"auth-card__subtitle\">De parceiros, para parceiros.</p>\n        ");

		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "auth-card__idioma");
		builder.OpenComponent<SeletorIdioma>(10);
		builder.AddComponentParameter(11, "Compacto", true);
		builder.CloseComponent();
		builder.CloseElement();

		if (_bannedMessage is not null)
		{
			builder.OpenElement(12, "p");
			builder.AddAttribute(13, "class", "auth-form__error");
			builder.AddAttribute(14, "style", "margin-bottom: var(--space-4);");
			builder.AddMarkupContent(15, "🚫 ");
			builder.AddContent(16, _bannedMessage);
			builder.CloseElement();
		}

		if (_confirmationMessage is not null)
		{
			builder.OpenElement(17, "p");
			builder.AddAttribute(18, "class", "auth-form__success");
			builder.AddAttribute(19, "style", "margin-bottom: var(--space-4);");
			builder.AddContent(20, _confirmationMessage);
			builder.CloseElement();
		}

		// The referral note is hidden while the reset form is open, so that view shows only reset
		// content.
		if (_conviteDoLink && !_showForgotPassword)
		{
			builder.AddMarkupContent(21, "<p class=\"auth-form__success\" style=\"margin-bottom: var(--space-4);\">Você foi indicado por um membro! É só criar a conta.</p>");
		}

		// Exactly one of the two views is built: the full login area here, or the reset form in
		// the else branch.
		if (!_showForgotPassword)
		{
			builder.OpenElement(22, "div");
			builder.AddAttribute(23, "class", "auth-duas-contas");
			builder.AddMarkupContent(24, "<strong>Você vai precisar de duas contas da Twitch:</strong>\n                ");
			builder.AddMarkupContent(25, "<ul><li><strong>Principal</strong>: o seu canal. É com ela que você entra, e é ela que recebe as views e o impulso.</li>\n                    <li><strong>De apoio</strong>: uma segunda conta sua, para assistir e conversar no chat dos parceiros. Você conecta ela logo depois de entrar.</li></ul>\n                ");
			builder.OpenElement(26, "button");
			builder.AddAttribute(27, "type", "button");
			builder.AddAttribute(28, "class", "tutorial-botao");
			builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Tutorial.Abrir));
			builder.AddMarkupContent(30, "<span aria-hidden=\"true\">▶</span> Ver o tutorial em vídeo (1 min)\n                ");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(31, "div");
			builder.AddAttribute(32, "class", "auth-tabs");
			builder.AddAttribute(33, "role", "tablist");
			builder.OpenElement(34, "button");
			builder.AddAttribute(35, "type", "button");
			builder.AddAttribute(36, "role", "tab");
			builder.AddAttribute(37, "aria-selected", _mode == Mode.SignIn);
			builder.AddAttribute(38, "class", "auth-tab " + (_mode == Mode.SignIn ? "is-active" : ""));
			// Switching tabs goes through SetMode, which keeps what was typed but clears the error
			// and confirmation messages.
			builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Mode.SignIn)));
			builder.AddMarkupContent(40, "\n                    Entrar\n                ");
			builder.CloseElement();
			builder.AddMarkupContent(41, "\n                ");
			builder.OpenElement(42, "button");
			builder.AddAttribute(43, "type", "button");
			builder.AddAttribute(44, "role", "tab");
			builder.AddAttribute(45, "aria-selected", _mode == Mode.SignUp);
			builder.AddAttribute(46, "class", "auth-tab " + (_mode == Mode.SignUp ? "is-active" : ""));
			builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Mode.SignUp)));
			builder.AddMarkupContent(48, "\n                    Criar conta\n                ");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(49, "form");
			builder.AddAttribute(50, "class", "auth-form");
			builder.AddAttribute(51, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
			// preventDefault stops the browser's own form submission and page reload, leaving the
			// work to HandleSubmit.
			builder.AddEventPreventDefaultAttribute(52, "onsubmit", true);

			builder.OpenElement(53, "label");
			builder.AddAttribute(54, "class", "auth-form__label");
			builder.AddMarkupContent(55, "\n                    Email\n                    ");
			builder.OpenElement(56, "input");
			builder.AddAttribute(57, "class", "auth-form__input");
			builder.AddAttribute(58, "type", "email");
			builder.AddAttribute(59, "required");
			builder.AddAttribute(60, "value", _email);
			// Updating on every keystroke keeps _email current both for submit and for
			// ShowForgotPassword, which copies it.
			builder.AddAttribute(61, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _email = e.Value?.ToString() ?? string.Empty));
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(62, "\n\n                ");

			builder.OpenElement(63, "div");
			builder.AddAttribute(64, "class", "auth-form__label");
			builder.AddMarkupContent(65, "\n                    Senha\n                    ");
			builder.OpenComponent<CampoSenha>(66);
			// The hint changes with the tab so password managers offer to save a new password on
			// sign-up and fill a stored one on sign-in.
			builder.AddComponentParameter(67, "Autocomplete", _mode == Mode.SignUp ? "new-password" : "current-password");
			builder.AddComponentParameter(68, "Value", _password);
			// CampoSenha reports edits through ValueChanged, and _password is passed back in as
			// Value on the next render.
			builder.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _password = value));
			builder.CloseComponent();
			builder.CloseElement();

			if (_mode == Mode.SignIn)
			{
				builder.OpenElement(70, "button");
				builder.AddAttribute(71, "type", "button");
				builder.AddAttribute(72, "class", "auth-form__forgot");
				builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowForgotPassword));
				builder.AddMarkupContent(74, "\n                        Esqueceu a senha?\n                    ");
				builder.CloseElement();
			}

			// The required attribute makes the browser block submit while the code is empty; a
			// link invite skips the field entirely.
			if (_mode == Mode.SignUp && !_conviteDoLink)
			{
				builder.OpenElement(75, "label");
				builder.AddAttribute(76, "class", "auth-form__label");
				builder.AddMarkupContent(77, "\n                            Código de indicação\n                            ");
				builder.OpenElement(78, "input");
				builder.AddAttribute(79, "class", "auth-form__input");
				builder.AddAttribute(80, "type", "text");
				builder.AddAttribute(81, "required");
				builder.AddAttribute(82, "value", _inviteCode);
				builder.AddAttribute(83, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _inviteCode = e.Value?.ToString() ?? string.Empty));
				builder.CloseElement();
				builder.CloseElement();
			}

			if (_error is not null)
			{
				builder.OpenElement(84, "p");
				builder.AddAttribute(85, "class", "auth-form__error");
				builder.AddContent(86, _error);
				builder.CloseElement();
			}

			builder.OpenElement(87, "button");
			builder.AddAttribute(88, "type", "submit");
			builder.AddAttribute(89, "class", "kick-button auth-form__submit");
			// Disabling the button while _loading is set prevents a second submit during the
			// await.
			builder.AddAttribute(90, "disabled", _loading);
			builder.AddContent(91, _loading ? "Aguarde…" : _mode == Mode.SignIn ? "Entrar" : "Criar conta");
			builder.CloseElement();
			builder.CloseElement();

			builder.AddMarkupContent(92, "<div class=\"auth-divider\"><span>ou</span></div>");

			builder.OpenElement(93, "button");
			builder.AddAttribute(94, "type", "button");
			builder.AddAttribute(95, "class", "auth-google-button auth-twitch-button");
			// The three external logins all receive the same Auth service; their Busy and
			// LoginError values are read straight from the services on each render, and OnChange
			// keeps those reads fresh.
			builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Twitch.EntrarAsync(Auth)));
			builder.AddMarkupContent(97, "<svg class=\"auth-twitch-button__mark\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path fill=\"currentColor\" d=\"M4.3 2 3 5.4V20h4.9v2.7h2.8l2.7-2.7h4L22 15.4V2H4.3Zm15.9 12.5-3.1 3.1h-4.9l-2.7 2.7v-2.7H5.5V3.8h14.7v10.7ZM17.1 7.3h-1.8v5.3h1.8V7.3Zm-4.9 0h-1.8v5.3h1.8V7.3Z\"></path></svg>\n                ");
			builder.AddContent(98, Twitch.Busy ? "Aguardando a Twitch no navegador…" : "Entrar com a Twitch");
			builder.CloseElement();

			if (Twitch.LoginError is not null)
			{
				builder.OpenElement(99, "p");
				builder.AddAttribute(100, "class", "auth-form__error");
				builder.AddContent(101, Twitch.LoginError);
				builder.CloseElement();
			}

			builder.OpenElement(102, "p");
			builder.AddAttribute(103, "class", "empty-state__hint auth-kick-antiga");
			builder.AddMarkupContent(104, "\n                Tinha conta pela Kick?\n                ");
			builder.OpenElement(105, "button");
			builder.AddAttribute(106, "type", "button");
			builder.AddAttribute(107, "class", "auth-form__forgot");
			// Only the Kick button is disabled while its service is busy; the Twitch button
			// changes only its label.
			builder.AddAttribute(108, "disabled", KickEntrar.Busy);
			builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KickEntrar.AbrirLogin(Auth)));
			builder.AddContent(110, KickEntrar.Busy ? "Aguardando a Kick…" : "Entre pela Kick uma última vez");
			builder.CloseElement();
			builder.AddMarkupContent(111, "\n                e conecte a sua Twitch: os créditos continuam na conta.\n            ");
			builder.CloseElement();

			if (KickEntrar.LoginError is not null)
			{
				builder.OpenElement(112, "p");
				builder.AddAttribute(113, "class", "auth-form__error");
				builder.AddContent(114, KickEntrar.LoginError);
				builder.CloseElement();
			}

			builder.OpenElement(115, "button");
			builder.AddAttribute(116, "type", "button");
			builder.AddAttribute(117, "class", "auth-google-button");
			builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoogleAuth.AbrirLogin(Auth)));
			builder.AddMarkupContent(119, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path fill=\"#4285F4\" d=\"M23.49 12.27c0-.79-.07-1.54-.2-2.27H12v4.51h6.47a5.53 5.53 0 0 1-2.4 3.63v3h3.870c2.27-2.09 3.55-5.17 3.55-8.87Z\"></path>\n                    <path fill=\"#34A853\" d=\"M12 24c3.24 0 5.95-1.08 7.93-2.91l-3.87-3c-1.08.72-2.45 1.15-4.06 1.15-3.13 0-5.78-2.11-6.73-4.96H1.27v3.09A12 12 0 0 0 12 24Z\"></path>\n                    <path fill=\"#FBBC05\" d=\"M5.27 14.28A7.2 7.2 0 0 1 4.89 12c0-.79.14-1.56.38-2.28V6.63H1.27A12 12 0 0 0 0 12c0 1.94.46 3.77 1.27 5.37l4-3.09Z\"></path>\n                    <path fill=\"#EA4335\" d=\"M12 4.75c1.77 0 3.35.61 4.6 1.8l3.43-3.43C17.94 1.19 15.24 0 12 0 7.31 0 3.26 2.69 1.27 6.63l4 3.09C6.22 6.86 8.87 4.75 12 4.75Z\"></path></svg>\n                Entrar com o Google\n            ");
			builder.CloseElement();

			if (GoogleAuth.LoginError is not null)
			{
				builder.OpenElement(120, "p");
				builder.AddAttribute(121, "class", "auth-form__error");
				builder.AddContent(122, GoogleAuth.LoginError);
				builder.CloseElement();
			}
		}
		else
		{
			builder.OpenElement(123, "div");
			builder.AddAttribute(124, "class", "auth-forgot");
			builder.AddMarkupContent(125, "<p class=\"auth-forgot__title\">Redefinir senha</p>\n                ");
			builder.AddMarkupContent(126, "<p class=\"auth-forgot__hint\">Digite seu email e a gente manda um link pra você criar uma senha nova.</p>\n\n                ");

			// The reset form is a separate form with its own submit handler, so Enter here never
			// triggers a sign-in.
			builder.OpenElement(127, "form");
			builder.AddAttribute(128, "class", "auth-form");
			builder.AddAttribute(129, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleForgotSubmit));
			builder.AddEventPreventDefaultAttribute(130, "onsubmit", true);

			builder.OpenElement(131, "label");
			builder.AddAttribute(132, "class", "auth-form__label");
			builder.AddMarkupContent(133, "\n                        Email\n                        ");
			builder.OpenElement(134, "input");
			builder.AddAttribute(135, "class", "auth-form__input");
			builder.AddAttribute(136, "type", "email");
			builder.AddAttribute(137, "required");
			builder.AddAttribute(138, "value", _forgotEmail);
			builder.AddAttribute(139, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _forgotEmail = e.Value?.ToString() ?? string.Empty));
			builder.CloseElement();
			builder.CloseElement();

			if (_forgotError is not null)
			{
				builder.OpenElement(140, "p");
				builder.AddAttribute(141, "class", "auth-form__error");
				builder.AddContent(142, _forgotError);
				builder.CloseElement();
			}

			// HandleForgotSubmit sets either _forgotSent or _forgotError, never both, so only one
			// of these two messages shows.
			if (_forgotSent)
			{
				builder.AddMarkupContent(143, "<p class=\"auth-form__success\">Link enviado! Confira seu email (e a caixa de spam).</p>");
			}

			builder.OpenElement(144, "button");
			builder.AddAttribute(145, "type", "submit");
			builder.AddAttribute(146, "class", "kick-button auth-form__submit");
			// Disabled while the reset request is in flight so the email cannot be sent twice at
			// once.
			builder.AddAttribute(147, "disabled", _forgotBusy);
			builder.AddContent(148, _forgotBusy ? "Enviando…" : "Enviar link de redefinição");
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(149, "\n\n                ");

			builder.OpenElement(150, "button");
			builder.AddAttribute(151, "type", "button");
			builder.AddAttribute(152, "class", "auth-forgot__back");
			// Going back only hides the reset view; its fields are reset by ShowForgotPassword the
			// next time it opens.
			builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideForgotPassword));
			builder.AddMarkupContent(154, "\n                    ← Voltar para o login\n                ");
			builder.CloseElement();
			builder.CloseElement();
		}

		// Closes the auth-card div, then the outer auth-screen div.
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Blazor runs this after OnInitialized and renders once while it awaits, so a link invite can
	/// make the card appear first on the sign-in tab and then switch to sign-up when the read
	/// completes.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		var saved = await Auth.LerConviteDoLinkAsync();
		if (saved is not null) { _inviteCode = saved; _conviteDoLink = true; _mode = Mode.SignUp; }
	}

	/// <summary>
	/// The ban message is copied locally before Auth.ClearBannedMessage is called, so the copy
	/// survives here until a successful sign-in clears it.
	/// </summary>
	protected override void OnInitialized()
	{
		if (Auth.BannedMessage is not null)
		{
			_bannedMessage = Auth.BannedMessage;
			Auth.ClearBannedMessage();
		}
		// One handler serves all three services, since each only needs a re-render.
		GoogleAuth.OnChange += HandleGoogleAuthChange;
		Twitch.OnChange += HandleGoogleAuthChange;
		KickEntrar.OnChange += HandleGoogleAuthChange;
	}

	/// <summary>
	/// The events can fire outside Blazor's render context, so InvokeAsync moves StateHasChanged
	/// back onto it.
	/// </summary>
	private void HandleGoogleAuthChange() => InvokeAsync(StateHasChanged);

	/// <summary>
	/// Without these removals, the services would keep a reference to this component and go on
	/// calling StateHasChanged after it is disposed.
	/// </summary>
	public void Dispose()
	{
		GoogleAuth.OnChange -= HandleGoogleAuthChange;
		Twitch.OnChange -= HandleGoogleAuthChange;
		KickEntrar.OnChange -= HandleGoogleAuthChange;
	}

	/// <summary>
	/// Keeps email, password and invite code across tabs, so switching does not lose typing.
	/// </summary>
	private void SetMode(Mode mode)
	{
		_mode = mode;
		_error = null;
		_confirmationMessage = null;
	}

	/// <summary>
	/// Blazor re-renders at the first await, so the disabled "Aguarde…" state appears while Auth
	/// works. A null result means success.
	/// </summary>
	private async Task HandleSubmit()
	{
		_error = null;
		_confirmationMessage = null;
		_loading = true;

		if (_mode == Mode.SignIn)
		{
			_error = await Auth.SignInAsync(_email, _password);
			// A successful sign-in removes the ban banner copied at start.
			if (_error is null) { _bannedMessage = null; }
		}
		else
		{
			// Only the invite is trimmed, e.g. " ABC12 " is sent as "ABC12"; email and password go
			// through as typed.
			_error = await Auth.SignUpAsync(_email, _password, _inviteCode.Trim(), null);
			// When the account must be confirmed, the card moves to the sign-in tab with the email
			// kept and the password cleared, ready for use once the link is followed.
			if (_error is null && Auth.RequiresEmailConfirmation)
			{
				_confirmationMessage = "Conta criada! Confira seu email e clique no link de confirmação antes de entrar.";
				_mode = Mode.SignIn;
				_password = string.Empty;
			}
		}

		_loading = false;
	}

	// "Esqueceu a senha?" first reveals a small inline email form; that form is
	// what actually asks Supabase to send the recovery email (the system won't
	// assume the email already typed for sign-in is the one to email this time).
	private void ShowForgotPassword()
	{
		_forgotEmail = _email; // sensible default; they can change it before sending
		// Clearing the old result before showing the form keeps a "Link enviado" or error from an
		// earlier visit from reappearing.
		_forgotError = null;
		_forgotSent = false;
		_showForgotPassword = true;
	}

	private void HideForgotPassword() => _showForgotPassword = false;

	/// <summary>
	/// Both result flags are cleared first, so a repeated send shows only the latest outcome.
	/// </summary>
	private async Task HandleForgotSubmit()
	{
		_forgotError = null;
		_forgotSent = false;
		_forgotBusy = true;

		var error = await Auth.RequestPasswordResetAsync(_forgotEmail);

		// Busy is cleared before branching, so the button comes back in both the success and error
		// cases.
		_forgotBusy = false;

		if (error is null)
		{
			_forgotSent = true;
		}
		else
		{
			_forgotError = error;
		}
	}
}
