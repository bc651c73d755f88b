/*
 * Shows a member's picture when Url is non-empty, otherwise a placeholder span with Nome's first
 * letter, and both elements carry the caller's Classe.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZenneLor.Shared.Components;

public class Avatar : ComponentBase
{
	[Parameter]
	public string? Url { get; set; }

	[Parameter]
	public string? Nome { get; set; }

	// Extra CSS classes to attach to whichever element gets rendered (the image
	// or the placeholder), so callers keep full control of size and shape.
	[Parameter]
	public string Classe { get; set; } = "";

	/// <summary>
	/// Blank or null gives "?"; " ana " trims to "ana" and yields "A".
	/// </summary>
	private string Inicial =>
		string.IsNullOrWhiteSpace(Nome) ? "?" : Nome.Trim().Substring(0, 1).ToUpperInvariant();

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (!string.IsNullOrEmpty(Url))
		{
			builder.OpenElement(0, "img");
			builder.AddAttribute(1, "class", Classe);
			builder.AddAttribute(2, "src", Url);
			builder.AddAttribute(3, "alt");
			builder.AddAttribute(4, "loading", "lazy");
			builder.CloseElement();
			return;
		}

		builder.OpenElement(5, "span");
		// Even with an empty Classe the placeholder keeps the rk-avatar--placeholder class.
		builder.AddAttribute(6, "class", Classe + " rk-avatar--placeholder");
		builder.AddContent(7, Inicial);
		builder.CloseElement();
	}
}
