/*
 * Blazor page at /ranking with three tabs: weekly support, monthly referrals and a hall of
 * champions, all fed by the injected seasons service. On init it subscribes to the service's
 * change event and starts a one-second timer, then awaits a first points refresh. The timer
 * redraws each tick and refreshes every sixtieth tick. Dispose removes the subscription and stops
 * the timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZenneLor.Shared.Pages;

[Route("/ranking")]
public partial class Ranking : ComponentBase, IDisposable
{
    [Inject] private TemporadasService Temporadas { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;

    private static readonly CultureInfo PtBr = new("pt-BR");

    private Aba _aba;
    private string _busca = string.Empty;
    private string? _plano;            // null = todos os planos
    private Timer? _relogio;
    private int _segundos;

    private enum Aba
    {
        Apoio = 0,
        Indicacao = 1,
        Hall = 2,
    }

    // Os planos que aparecem como filtro nas duas abas.
    private static readonly (string? Plano, string Nome)[] Planos =
    {
        (null, "Todos"), ("diamante", "Diamante"), ("ouro", "Ouro"),
        ("prata", "Prata"), ("ferro", "Ferro"),
    };

    // Prêmios da temporada; cai pro padrão se faltar.
    private static List<int> PremiosDe(TemporadasService.Temporada t)
        => t.Premios ?? new List<int> { 500, 300, 150 };

    /// <summary>
    /// Null and any unlisted plan both fall through to "Ferro".
    /// </summary>
    private static string NomePlano(string? plano) => plano switch
    {
        "diamante" => "Diamante",
        "ouro" => "Ouro",
        "prata" => "Prata",
        "bronze" => "Bronze",
        _ => "Ferro"
    };

    /// <summary>
    /// The hall tab has no single current season, so it yields null.
    /// </summary>
    private TemporadasService.Temporada? TemporadaAtual => _aba switch
    {
        Aba.Apoio => Temporadas.Apoio,
        Aba.Indicacao => Temporadas.Indicacao,
        _ => null
    };

    private string Subtitulo => _aba switch
    {
        Aba.Apoio => "Quem mais apoiou a comunidade com o app aberto nesta semana.",
        Aba.Indicacao => "Quem mais trouxe streamers para a comunidade neste mês.",
        _ => "Os campeões das últimas semanas e os recordes da comunidade.",
    };

    private static string NotaSemana(TemporadasService.SemanaCampea s)
    {
        // The checks run in order, so a week still in progress never shows as a record.
        if (s.EmAndamento) return "em andamento";
        if (s.Recorde) return "recorde da comunidade";
        // A streak of 0 or 1 reads "primeira vitória"; 3 gives "3ª vitória seguida".
        return s.Sequencia <= 1 ? "primeira vitória" : $"{s.Sequencia}ª vitória seguida";
    }

    // A menor diferença em pontos entre dois vizinhos do top 10.
    private static (int Diferenca, int De, int Ate) DisputaMaisApertada(List<TemporadasService.Membro> membros)
    {
        // Points 100, 90, 85 give gaps 10 and 5, so the result is (5, 2, 3), with 1-based
        // positions.
        var melhor = (Diferenca: int.MaxValue, De: 0, Ate: 0);
        for (var i = 1; i < Math.Min(membros.Count, 10); i++)
        {
            var diferenca = membros[i - 1].Pontos - membros[i].Pontos;
            if (diferenca < melhor.Diferenca) melhor = (diferenca, i, i + 1);
        }
        // With fewer than two members the loop never runs, De stays 0 and the result is all zeros.
        return melhor.De == 0 ? (0, 0, 0) : melhor;
    }

    protected override async Task OnInitializedAsync()
    {
        Temporadas.OnChange += Redesenhar;

        // Relógio da temporada, e um refresh dos pontos a cada minuto.
        _relogio = new Timer(_ =>
        {
            // The timer fires off the renderer's thread, so both calls go through InvokeAsync.
            if (++_segundos % 60 == 0) _ = InvokeAsync(() => Temporadas.RefreshAsync(Auth));
            _ = InvokeAsync(StateHasChanged);
        }, null, 1000, 1000);

        await Temporadas.RefreshAsync(Auth);
    }

    private void Redesenhar() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Temporadas.OnChange -= Redesenhar;
        // Stopping the timer keeps ticks from redrawing a disposed component.
        _relogio?.Dispose();
    }
}
