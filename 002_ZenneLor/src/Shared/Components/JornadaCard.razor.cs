/*
 * Renders the season journey card from TemporadasService.MinhaJornada. It shows the current level
 * and the days left to the next, a track of all levels with a progress line, a strip of recent
 * days, and counters for streak, best streak, active days and monthly hours. Nothing is rendered
 * while MinhaJornada is null. On initialization the card subscribes to the service's OnChange and,
 * if no journey is loaded yet, awaits a refresh with the auth service. Change events redraw
 * through InvokeAsync and Dispose unsubscribes. The level math assumes NiveisJornada is ordered by
 * ascending day threshold.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ZenneLor.Services;

namespace ZenneLor.Shared.Components;

/// <summary>
/// Jornada de temporada: trilha dos níveis, os últimos dias, sequência,
/// maior sequência, dias ativos e horas no mês.
/// </summary>
public class JornadaCard : ComponentBase, IDisposable
{
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private TemporadasService Temporadas { get; set; } = default!;

    /// <summary>
    /// PtBr formats weekday names and thousands. Css keeps CSS numbers with a dot decimal, since
    /// pt-BR would write "60,9" and produce an invalid width.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    private static readonly CultureInfo Css = CultureInfo.InvariantCulture;
    private static readonly (string nome, int dias)[] Niveis = TemporadasService.NiveisJornada;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var j = Temporadas.MinhaJornada;
        if (j is not null)
        {
            // Last with a predicate throws InvalidOperationException if no level's threshold is at
            // or below j.Dias, so the first threshold must not exceed any possible day count. With
            // example thresholds 0, 7, 30 and Dias 12, this picks the 7-day level.
            var nivel = Niveis.Last(n => j.Dias >= n.dias);
            // Niveis is an array of tuples, so when no level lies above j.Dias this yields the
            // default tuple with nome null and dias 0. The null nome is what marks the maximum
            // level below.
            var proximo = Niveis.FirstOrDefault(n => n.dias > j.Dias);
            // Progress within the current level, clamped to 0–100. With thresholds 7 and 30 and
            // Dias 12: (12−7)×100/(30−7) ≈ 21.7.
            var progresso = proximo.nome is null
                ? 100
                : Math.Clamp((j.Dias - nivel.dias) * 100d / (proximo.dias - nivel.dias), 0, 100);
            // A null list becomes empty, so the week strip then renders no days at all.
            var ultimos7 = j.Ultimos7 ?? [];
            // The track percentage that follows is (indiceNivel + progresso/100) × 100 / (levels −
            // 1). With three levels, index 1 and progress 21.7, that gives (1 + 0.217) × 100 / 2 ≈
            // 60.9%. At the maximum level it is fixed at 100.
            var indiceNivel = Array.FindIndex(Niveis, n => n.nome == nivel.nome);
            // Linha do progresso: até este marco, dentro do nível atual.
            var percTrilha = proximo.nome is null
                ? 100
                : (indiceNivel + progresso / 100d) * 100d / (Niveis.Length - 1);
            __builder.OpenElement(0, "section");
            __builder.AddAttribute(1, "class", "credits-card jornada " + TemporadasService.ClasseDoNivel(nivel.nome));
            // Topo: medalha + nível + quantos dias faltam
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "jornada__topo");
            __builder.AddMarkupContent(4, "<span class=\"jornada__medalha\" aria-hidden=\"true\"><svg viewBox=\"0 0 24 24\" fill=\"none\"><path d=\"M12 2.5 20.5 7v10L12 21.5 3.5 17V7L12 2.5Z\" fill=\"currentColor\" fill-opacity=\".18\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linejoin=\"round\"></path><path d=\"m12 7.2 1.5 3.1 3.4.5-2.5 2.4.6 3.4-3-1.6-3 1.6.6-3.4-2.5-2.4 3.4-.5L12 7.2Z\" fill=\"currentColor\"></path></svg></span>\n            ");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "jornada__titulo");
            __builder.AddMarkupContent(7, "<p class=\"jornada__rotulo\">Jornada · dias ativos</p>\n                ");
            __builder.OpenElement(8, "p");
            __builder.AddAttribute(9, "class", "jornada__nivel");
            __builder.AddContent(10, nivel.nome);
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\n                ");
            __builder.OpenElement(12, "p");
            __builder.AddAttribute(13, "class", "jornada__dica");
            if (proximo.nome is not null)
            {
                // Both suffixes follow the remaining count: 1 gives "Faltam 1 dia ativo", 3 gives
                // "Faltam 3 dias ativos".
                __builder.AddContent(14, $"Faltam {proximo.dias - j.Dias} dia{((proximo.dias - j.Dias) == 1 ? "" : "s")} ativo{((proximo.dias - j.Dias) == 1 ? "" : "s")} para {proximo.nome}");
            }
            else
            {
                __builder.AddContent(15, "Nível máximo!");
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // The warning appears only while j.AtivoHoje is false and disappears after a re-render
            // with the updated journey.
            if (!j.AtivoHoje)
            {
                __builder.AddMarkupContent(16, "<span class=\"jornada__aviso\">Hoje ainda não conta: deixe o app aberto 1 hora ou faça o check-in</span>");
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n\n        ");
            // Trilha dos níveis
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "jornada__trilha");
            // The --colunas CSS variable carries the level count, presumably so the stylesheet can
            // size the track to it.
            __builder.AddAttribute(20, "style", "--colunas: " + Niveis.Length + ";");
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "jornada__trilha-linha");
            __builder.AddAttribute(23, "aria-hidden", "true");
            __builder.OpenElement(24, "span");
            // "0.#" keeps at most one decimal, so 60.85 becomes "60.9" and 100 stays "100".
            __builder.AddAttribute(25, "style", "width: " + percTrilha.ToString("0.#", Css) + "%;");
            __builder.CloseElement();
            __builder.CloseElement();
            for (int i = 0; i < Niveis.Length; i++)
            {
                var (nome, dias) = Niveis[i];
                __builder.OpenElement(26, "div");
                // Markers before the current level get is-feito, the current one gets is-atual,
                // and later ones get no state class.
                __builder.AddAttribute(27, "class", "jornada__marco " + TemporadasService.ClasseDoNivel(nome) + " " + (i < indiceNivel ? "is-feito" : i == indiceNivel ? "is-atual" : ""));
                __builder.AddMarkupContent(28, "<span class=\"jornada__marco-ponto\" aria-hidden=\"true\"></span>\n                    ");
                __builder.OpenElement(29, "span");
                __builder.AddAttribute(30, "class", "jornada__marco-nome");
                __builder.AddContent(31, nome);
                __builder.CloseElement();
                __builder.AddMarkupContent(32, "\n                    ");
                __builder.OpenElement(33, "span");
                __builder.AddAttribute(34, "class", "jornada__marco-dias");
                // A 0-day threshold is labelled "Início" instead of "0 dias".
                __builder.AddContent(35, dias == 0 ? "Início" : $"{dias} dias");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\n\n        ");
            // A semana
            __builder.OpenElement(37, "div");
            __builder.AddAttribute(38, "class", "jornada__semana");
            // Entries are oldest first and the last one is always today. With 7 entries, i = 0
            // maps to six days before DateTime.Today, the machine's local date.
            for (int i = 0; i < ultimos7.Count; i++)
            {
                var dia = DateTime.Today.AddDays(i - (ultimos7.Count - 1));
                var ehHoje = i == ultimos7.Count - 1;
                __builder.OpenElement(39, "div");
                __builder.AddAttribute(40, "class", "jornada__dia " + (ultimos7[i] ? "is-ativo" : "") + " " + (ehHoje ? "is-hoje" : ""));
                __builder.OpenElement(41, "span");
                __builder.AddAttribute(42, "class", "jornada__quadrado");
                if (ultimos7[i])
                {
                    __builder.AddMarkupContent(43, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M5 12.5 10 17.5 19 7\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(44, "\n                    ");
                __builder.OpenElement(45, "span");
                __builder.AddAttribute(46, "class", "jornada__dia-nome");
                // The pt-BR "ddd" abbreviation ends with a dot, which TrimEnd strips.
                __builder.AddContent(47, ehHoje ? "Hoje" : dia.ToString("ddd", PtBr).TrimEnd('.'));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(48, "\n\n        ");
            // Números
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "jornada__numeros");
            __builder.OpenElement(51, "div");
            __builder.OpenElement(52, "strong");
            __builder.AddContent(53, j.Sequencia);
            __builder.CloseElement();
            __builder.OpenElement(54, "span");
            __builder.AddContent(55, "dia");
            // The suffixes follow Sequencia, so 1 reads "dia seguido" and 0 or 5 read "dias
            // seguidos".
            __builder.AddContent(56, j.Sequencia == 1 ? "" : "s");
            __builder.AddContent(57, " seguido");
            __builder.AddContent(58, j.Sequencia == 1 ? "" : "s");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\n            ");
            __builder.OpenElement(60, "div");
            __builder.OpenElement(61, "strong");
            __builder.AddContent(62, j.MaiorSequencia);
            __builder.CloseElement();
            __builder.AddMarkupContent(63, "<span>maior sequência</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(64, "\n            ");
            __builder.OpenElement(65, "div");
            __builder.OpenElement(66, "strong");
            __builder.AddContent(67, j.Dias);
            __builder.CloseElement();
            __builder.AddMarkupContent(68, "<span>dias ativos</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(69, "\n            ");
            __builder.OpenElement(70, "div");
            __builder.OpenElement(71, "strong");
            // N0 with pt-BR prints no decimals and uses dot group separators.
            __builder.AddContent(72, j.HorasMes.ToString("N0", PtBr));
            __builder.CloseElement();
            __builder.AddMarkupContent(73, "<span>horas neste mês</span>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// The handler is attached before the refresh so the change raised by that refresh triggers a
    /// redraw. A journey already loaded is reused without fetching. The first render happens while
    /// the await is pending and shows nothing.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Temporadas.OnChange += Redesenhar;
        if (Temporadas.MinhaJornada is null)
        {
            await Temporadas.RefreshAsync(Auth);
        }
    }

    /// <summary>
    /// StateHasChanged is marshalled through InvokeAsync because the event may come from outside
    /// the renderer's context.
    /// </summary>
    private void Redesenhar() => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Temporadas.OnChange -= Redesenhar;
    }
}
