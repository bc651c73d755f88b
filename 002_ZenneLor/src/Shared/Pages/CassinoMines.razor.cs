using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZenneLor.Services;

namespace ZenneLor.Shared.Pages;

/// <summary>
/// Mines — aqui o jogador é quem decide: pode parar a qualquer momento e
/// levar o que reuniu, mas cada casa aberta é uma chance da bomba aparecer.
/// Matematicamente continua sendo uma casa com 3% de ponta.
/// </summary>
[Route("/cassino/mines")]
public partial class CassinoMines : ComponentBase, IDisposable
{
    private const int Casas = 25;

    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Margem da casa: paga 97% do valor justo.</summary>
    private const decimal Rtp = 0.97m;

    private static readonly int[] BetOptions = { 10, 50, 100, 250, 500, 1000 };
    private static readonly int[] MineOptions = { 3, 5, 10 };

    /// <summary>Casas mostradas na tabela de prêmios.</summary>
    private static readonly int[] Marcos = { 1, 2, 3, 5, 8, 12, 15 };

    [Inject] private PointsService Points { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private CasinoService Casino { get; set; } = default!;
    [Inject] private MinesService Mines { get; set; } = default!;

    private int _bet = 50;
    private int _mines = 3;
    private bool _ocupado;
    private bool _won;
    private string? _message;
    private string? _error;

    private MinesRound? Rodada => Mines.Round;

    /// <summary>Tem uma partida em andamento deste visitante.</summary>
    private bool EmJogo => Rodada is { Settled: false };

    /// <summary>Quanto o resgate pagaria agora — cresce a cada casa aberta.</summary>
    private int GanhoAtual
        => Rodada is not { } r ? 0 : (int)Math.Floor(r.Bet * r.Multiplier);

    protected override void OnInitialized()
    {
        // Each subscription must be undone in Dispose, or the services keep calling
        // StateHasChanged on a removed page.
        Mines.OnChange += StateHasChanged;
        Points.OnChange += StateHasChanged;
        Casino.OnChange += StateHasChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Carrega o resumo do dia do cassino.
        if (firstRender)
        {
            // Runs only after the first render, so the daily summary appears once loaded rather
            // than delaying the page.
            await Casino.RefreshTodayAsync(Auth);
        }
    }

    /// <summary>
    /// Multiplicador: cada casa aberta multiplica pelo inverso da chance de
    /// ela estar livre, descontada a margem da casa. <see langword="null"/>
    /// quando não tem o que abrir (0 casas, ou mais casas do que as livres).
    /// </summary>
    private static decimal? Multiplicador(int k, int m)
    {
        // k beyond the free cells would make the divisor reach zero, so the pay table skips those
        // rows instead of dividing.
        if (k <= 0 || k > Casas - m)
        {
            return null;
        }

        var mult = 1m;
        for (var idx = 0; idx < k; idx++)
        {
            // Fair odds for the idx-th open: (25-idx) cells left over (25-m-idx) safe ones. With
            // m=3, k=2: 25/22 × 24/21 ≈ 1.2987, times 0.97 gives 1.26.
            mult *= (decimal)(Casas - idx) / (decimal)(Casas - m - idx);
        }
        return Math.Round(Rtp * mult, 2);
    }

    private static string Formatar(decimal valor) => valor.ToString("0.00", PtBr);

    /// <summary>
    /// Chance de abrir exatamente <paramref name="k"/> casas seguidas sem
    /// achar nenhuma bomba, em porcentagem.
    /// </summary>
    private static string ChanceDeChegar(int k, int m)
    {
        var pct = 1.0;
        for (var idx = 0; idx < k; idx++)
        {
            // Inverse of the multiplier's product before the margin: with m=3, k=1 it is 22/25 =
            // 88%, shown as "88%".
            pct *= (double)(Casas - m - idx) / (Casas - idx);
        }
        return Porcentagem(pct * 100);
    }

    private static string Porcentagem(double pct)
    {
        if (pct >= 10)
        {
            // Two-digit percentages drop a trailing zero ("88%"), while smaller ones keep a fixed
            // decimal so the column lines up.
            return pct.ToString("0.#", PtBr) + "%";
        }
        if (pct >= 1)
        {
            return pct.ToString("0.0", PtBr) + "%";
        }
        if (pct >= 0.01)
        {
            return pct.ToString("0.00", PtBr) + "%";
        }
        // Abaixo de 0.01% não dá pra escrever direito com um formato fixo —
        // mostra sempre um algarismo significativo com uma casa de sobra.
        var casas = (int)Math.Ceiling(-Math.Log10(pct)) + 1;
        // The clamp keeps at least 2 and at most 10 decimals, so a tiny chance never prints as
        // 0,00% or as an endless run of zeros.
        return pct.ToString("0." + new string('0', Math.Clamp(casas, 2, 10)), PtBr) + "%";
    }

    private bool PodeAbrir(int casa)
        => EmJogo && !_ocupado && Rodada is { } r && !r.Revealed.Contains(casa);

    private string CellClass(int casa)
    {
        if (Rodada is not { } r)
        {
            return "is-idle";
        }
        var aberta = r.Revealed.Contains(casa);
        // Layout may be null mid-round, so only a non-null layout can mark a cell as a bomb;
        // before settling every closed cell looks the same.
        var eraBomba = r.Layout?.Contains(casa) == true;

        if (r.Settled)
        {
            return eraBomba
                ? aberta ? "is-boom" : "is-mine"
                : aberta ? "is-safe" : "is-rest";
        }
        return aberta ? "is-safe" : "is-idle";
    }

    private string CellIcon(int casa)
    {
        if (Rodada is not { } r)
        {
            return "";
        }
        var aberta = r.Revealed.Contains(casa);
        var eraBomba = r.Layout?.Contains(casa) == true;

        if (r.Settled && eraBomba)
        {
            return "💣";
        }
        if (aberta)
        {
            return "💎";
        }
        // Casas que ficaram fechadas depois do fim da partida, mostradas pra
        // ninguém se perguntar "e essas aqui?" — estavam livres também.
        return r.Settled ? "·" : "";
    }

    private async Task Comecar()
    {
        _ocupado = true;
        _error = null;
        _message = null;

        // StartAsync returns an error text or null; the busy flag blocks further clicks until it
        // answers.
        _error = await Mines.StartAsync(Auth, _bet, _mines);

        _ocupado = false;
        if (_error is null && Mines.Round is { } r)
        {
            // A aposta saiu no ato — o visor mostra já o saldo atualizado.
            Points.ApplyExternalCredit(r.Balance);
        }
        StateHasChanged();
    }

    private async Task Abrir(int casa)
    {
        _ocupado = true;
        _error = null;

        _error = await Mines.RevealAsync(Auth, casa);

        _ocupado = false;
        // Only a settled round ends the game here; a safe open keeps the round going without a
        // result message.
        if (_error is null && Rodada is { Settled: true } fim)
        {
            Encerrar(fim);
        }
        StateHasChanged();
    }

    private async Task Sair()
    {
        _ocupado = true;
        _error = null;

        _error = await Mines.CashoutAsync(Auth);

        _ocupado = false;
        // Cashout ends the round, so any round present after success is treated as finished.
        if (_error is null && Rodada is { } fim)
        {
            Encerrar(fim);
        }
        StateHasChanged();
    }

    private void Encerrar(MinesRound fim)
    {
        _won = fim.Ganhou;
        _message = fim.Ganhou
            ? $"+{fim.Payout.ToString("N0", PtBr)} créditos em {Formatar(fim.Multiplier)}x!"
            : $"Bomba · -{fim.Bet.ToString("N0", PtBr)} créditos";

        Points.ApplyExternalCredit(fim.Balance);
        // Resumo do dia (rodadas, saldo e limite de perda) recarregado do
        // servidor — a rodada que acabou aqui mexe nele.
        Casino.RefreshTodayAsync(Auth);
    }

    public void Dispose()
    {
        Mines.OnChange -= StateHasChanged;
        Points.OnChange -= StateHasChanged;
        Casino.OnChange -= StateHasChanged;
    }
}
