/*
 * Shows a bell button with an unread badge and, when opened, a panel listing the notices held by
 * AvisosService. The service owns the list, the unread count and the loaded flag, and this
 * component only tracks whether the panel is open. It asks the service to load on the first open
 * and to mark everything read, passing the shared Auth service each time. The service's OnChange
 * event triggers a re-render; it is subscribed at start and removed in Dispose.
 */
using System;
using System.Threading.Tasks;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

public class AvisosSino : ComponentBase, IDisposable
{
	[Inject]
	private SupabaseAuthService Auth { get; set; } = null!;

	[Inject]
	private AvisosService Avisos { get; set; } = null!;

	/// <summary>
	/// Only local state: whether the panel and its backdrop are shown.
	/// </summary>
	private bool _aberto;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "avisos");

		builder.OpenElement(2, "button");
		builder.AddAttribute(3, "type", "button");
		// The tem-novos class and the badge both depend on NaoLidos being above zero.
		builder.AddAttribute(4, "class", "avisos__botao " + (Avisos.NaoLidos > 0 ? "tem-novos" : ""));
		builder.AddAttribute(5, "title", "Avisos");
		builder.AddAttribute(6, "aria-label", "Avisos");
		builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Alternar));
		builder.AddMarkupContent(8, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M6 9a6 6 0 1 1 12 0c0 5 2 6.5 2 6.5H4S6 14 6 9Z\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linejoin=\"round\"></path>\n            <path d=\"M10 19a2 2 0 0 0 4 0\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg>");
		if (Avisos.NaoLidos > 0)
		{
			builder.OpenElement(9, "span");
			builder.AddAttribute(10, "class", "avisos__contagem");
			// The badge stops at two characters: 12 unread shows "9+", 3 shows "3".
			builder.AddContent(11, Avisos.NaoLidos > 9 ? "9+" : Avisos.NaoLidos.ToString());
			builder.CloseElement();
		}
		builder.CloseElement();

		if (_aberto)
		{
			builder.OpenElement(12, "div");
			builder.AddAttribute(13, "class", "avisos__fundo");
			// The full-area backdrop closes the panel when clicked anywhere outside it.
			builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fechar));
			builder.CloseElement();
			builder.AddMarkupContent(15, "\n        ");

			builder.OpenElement(16, "div");
			builder.AddAttribute(17, "class", "avisos__painel");
			builder.AddAttribute(18, "role", "dialog");
			builder.AddAttribute(19, "aria-label", "Avisos");

			builder.OpenElement(20, "div");
			builder.AddAttribute(21, "class", "avisos__topo");
			builder.AddMarkupContent(22, "<span class=\"avisos__titulo\">Avisos</span>");
			if (Avisos.NaoLidos > 0)
			{
				builder.OpenElement(23, "span");
				builder.AddAttribute(24, "class", "avisos__novos");
				builder.AddContent(25, Avisos.NaoLidos);
				builder.AddContent(26, " novo");
				// Gives "1 novo" for one and, e.g., "4 novos" for four.
				builder.AddContent(27, Avisos.NaoLidos == 1 ? "" : "s");
				builder.CloseElement();
				builder.AddMarkupContent(28, "\n                    ");
				builder.OpenElement(29, "button");
				builder.AddAttribute(30, "type", "button");
				builder.AddAttribute(31, "class", "avisos__ler");
				builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarcarLidos));
				builder.AddContent(33, "Marcar como lidos");
				builder.CloseElement();
			}
			builder.CloseElement();

			// An empty list shows a single hint instead of an empty ul.
			if (Avisos.Avisos.Count == 0)
			{
				builder.AddMarkupContent(34, "<p class=\"avisos__vazio\">Nenhum aviso por enquanto.</p>");
			}
			else
			{
				builder.OpenElement(35, "ul");
				builder.AddAttribute(36, "class", "avisos__lista");
				foreach (var aviso in Avisos.Avisos)
				{
					builder.OpenElement(37, "li");
					// Unread items get is-novo until MarcarLidosAsync changes them; opening the
					// panel alone does not.
					builder.AddAttribute(38, "class", "avisos__item " + (aviso.Lido ? "" : "is-novo"));
					builder.OpenElement(39, "span");
					builder.AddAttribute(40, "class", "avisos__tipo");
					builder.AddContent(41, aviso.Titulo);
					builder.CloseElement();
					builder.AddMarkupContent(42, "\n                            ");
					builder.OpenElement(43, "span");
					builder.AddAttribute(44, "class", "avisos__texto");
					builder.AddContent(45, aviso.Texto);
					builder.CloseElement();
					builder.AddMarkupContent(46, "\n                            ");
					builder.OpenElement(47, "span");
					builder.AddAttribute(48, "class", "avisos__quando");
					builder.AddContent(49, Quando(aviso.Quando));
					builder.CloseElement();
					builder.CloseElement();
				}
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		builder.CloseElement();
	}

	protected override void OnInitialized()
	{
		Avisos.OnChange += Redesenhar;
	}

	// Opening the panel pulls the latest notices (or we already have them), and
	// closes it again on the second click. We don't mark them read right away: the
	// "novos" tag stays visible until they tap "Marcar como lidos".
	private async Task Alternar()
	{
		_aberto = !_aberto;
		// A load happens only when opening and only while HasLoaded is false; later opens reuse
		// the list held by the service.
		if (_aberto && !Avisos.HasLoaded)
		{
			await Avisos.RefreshAsync(Auth);
		}
	}

	private void Fechar() => _aberto = false;

	/// <summary>
	/// The updated counts arrive through the service's OnChange, and the re-render that follows
	/// this handler also picks them up.
	/// </summary>
	private Task MarcarLidos() => Avisos.MarcarLidosAsync(Auth);

	// "há 2 min" in plain language, since these are little notes the community
	// reads at a glance, not a log.
	private static string Quando(DateTimeOffset quando)
	{
		// Examples: 45 s gives "agora", 90 min (1.5 h) gives "há 1 h", 36 h gives "há 1 dia", 3.5
		// days gives "há 3 dias", and 10 days gives a local dd/MM/yyyy date. Because of the
		// truncating int casts, 59 min still reads "há 59 min". A time in the future makes the
		// difference negative and reads "agora".
		var agora = DateTimeOffset.UtcNow;
		var passado = agora - quando;
		if (passado.TotalMinutes < 1) { return "agora"; }
		if (passado.TotalHours < 1) { return $"há {(int)passado.TotalMinutes} min"; }
		if (passado.TotalDays < 1) { return $"há {(int)passado.TotalHours} h"; }
		if (passado.TotalDays < 7) { return $"há {(int)passado.TotalDays} dia" + ((int)passado.TotalDays == 1 ? "" : "s"); }
		return quando.ToLocalTime().ToString("dd/MM/yyyy");
	}

	/// <summary>
	/// OnChange may fire outside the renderer's context, so InvokeAsync moves StateHasChanged back
	/// onto it.
	/// </summary>
	private void Redesenhar() => InvokeAsync(StateHasChanged);

	/// <summary>
	/// Removing the handler keeps the service from calling into this component once it is gone.
	/// </summary>
	public void Dispose()
	{
		Avisos.OnChange -= Redesenhar;
	}
}
