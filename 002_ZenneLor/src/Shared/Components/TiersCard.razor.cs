/*
 * Shows the Kick tier program card. Without a linked Kick account it shows only a hint. Otherwise
 * it shows a grid of TierService.Tiers with the user's tier highlighted, a line with the active
 * subscriber count and check time, and a button that asks TierService to check again. It
 * subscribes to Tiers.OnChange on init and unsubscribes in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZenneLor.Services;

namespace ZenneLor.Shared.Components;

public class TiersCard : ComponentBase, IDisposable
{
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private TierService Tiers { get; set; } = default!;

    private bool _ocupado;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tiers");

        // This matches only when Meu is non-null and TemKick is false. A null Meu still draws the
        // grid.
        if (Tiers.Meu is { TemKick: false })
        {
            builder.AddMarkupContent(2, "<p class=\"credits-card__hint\">Conecte a sua conta da Kick para entrar no programa.</p>");
        }
        else
        {
            // With no data yet, tier 1 is highlighted.
            var meuTier = Tiers.Meu?.Tier ?? 1;

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "tiers__grade");
            foreach (var (numero, nome, inscritos, bonus) in TierService.Tiers)
            {
                var ehMeu = numero == meuTier;
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", $"tiers__opcao tiers__opcao--{numero} {(ehMeu ? "is-meu" : "")}");
                if (ehMeu)
                    builder.AddMarkupContent(7, "<span class=\"tiers__seu\">Seu tier</span>");
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "tiers__nome");
                builder.AddContent(10, $"Tier {numero} · {nome}");
                builder.CloseElement();
                builder.AddMarkupContent(11, " ");
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "tiers__regra");
                // A zero threshold means any channel qualifies. For example, 50 gives "50+
                // inscritos ativos".
                builder.AddContent(14, inscritos == 0 ? "Qualquer canal" : $"{inscritos}+ inscritos ativos");
                builder.CloseElement();
                builder.AddMarkupContent(15, " ");
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "tiers__bonus");
                builder.AddContent(18, bonus == 0 ? "Créditos normais" : $"+{bonus} créditos por hora");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "tiers__status");
            if (Tiers.Meu is { } meu)
            {
                // A count of 1 gives "1 inscrito ativo", and 3 gives "3 inscritos ativos".
                var plural = meu.Inscritos == 1 ? "" : "s";
                builder.AddContent(21, $"Seu canal tem {meu.Inscritos} inscrito{plural} ativo{plural} na Kick");
                if (meu.AtualizadoEm is { } quando)
                    builder.AddContent(22, $" · conferido em {quando.ToLocalTime():dd/MM 'às' HH:mm}");
            }
            else
            {
                builder.AddContent(23, "Ainda não conferimos os inscritos do seu canal.");
            }
            builder.CloseElement();

            builder.AddMarkupContent(24, " ");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "acessos__sair");
            // Blazor drops a boolean attribute that is false, so the button is enabled when not
            // busy.
            builder.AddAttribute(28, "disabled", _ocupado);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Atualizar));
            builder.AddContent(30, _ocupado ? "Conferindo na Kick…" : "Conferir agora");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        Tiers.OnChange += Redesenhar;
        // Data already held by the service is reused, and a fetch happens only when none exists.
        if (Tiers.Meu == null) await Tiers.RefreshAsync(Auth);
    }

    private async Task Atualizar()
    {
        // The event callback re-renders at the first await, so the disabled "Conferindo" state
        // shows while the check runs.
        _ocupado = true;
        await Tiers.AtualizarAgoraAsync(Auth);
        _ocupado = false;
    }

    /// <summary>
    /// The event may fire outside the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void Redesenhar() => InvokeAsync(StateHasChanged);

    public void Dispose() => Tiers.OnChange -= Redesenhar;
}
