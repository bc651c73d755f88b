using ZenneLor.Services;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Pages;

/// <summary>Caça-níquel: rola os três roletes e conta o que pagaram.</summary>
public partial class CassinoSlots : IDisposable
{
    /// <summary>Símbolos, do jackpot à fruta, com o multiplicador de cada linha
    /// e a chance de cada rolete parar nele. Ordenado do mais raro pro mais comum.</summary>
    private static readonly (string Simbolo, int Multiplicador, double Peso)[] Paytable =
    [
        ("trevo", 200, 0.04),
        ("diamante", 80, 0.08),
        ("coroa", 40, 0.12),
        ("estrela", 20, 0.18),
        ("sino", 10, 0.26),
        ("cereja", 8, 0.32)
    ];

    private static readonly int[] BetOptions = [10, 50, 100, 250, 500, 1000];

    private const int AlturaCelula = 84;
    private const int Preenchimento = 12;

    private static readonly string[] Fita =
    [
        "cereja", "sino", "cereja", "estrela", "sino", "cereja",
        "coroa", "sino", "cereja", "estrela", "sino", "cereja",
        "diamante", "sino", "estrela", "cereja", "coroa", "sino",
        "cereja", "trevo", "estrela", "sino", "cereja"
    ];

    private static readonly Random Sorteio = new();

    private string[][] _strips = [["cereja"], ["sino"], ["estrela"]];
    private int _bet = 50;
    private bool _spinning;
    private bool _landing;
    private bool _won;
    private string? _message;
    private string? _error;

    [Inject] private PointsService Points { get; set; } = default!;
    [Inject] private SupabaseAuthService Auth { get; set; } = default!;
    [Inject] private CasinoService Casino { get; set; } = default!;

    /// <summary>Chance de os três roletes pararem no mesmo símbolo.</summary>
    private static double ChanceTrinca(double peso) => peso * peso * peso;

    /// <summary>Chance de sair um par (dois iguais e um diferente).</summary>
    private static double ChancePar() =>
        3 * Paytable.Sum(s => s.Peso * s.Peso * (1 - s.Peso));

    private static double ChanceAlgumPremio() =>
        Paytable.Sum(s => ChanceTrinca(s.Peso)) + ChancePar();

    /// <summary>Quanto a máquina devolve, em média, do que é apostado.</summary>
    private static double Rtp() =>
        Paytable.Sum(s => ChanceTrinca(s.Peso) * s.Multiplicador) + ChancePar() * 0.5;

    private static string Porcentagem(double fracao)
    {
        var valor = fracao * 100;
        var formato = valor < 0.1 ? "0.000" : valor < 10 ? "0.00" : "0.#";
        return valor.ToString(formato, PtBr) + "%";
    }

    /// <summary>Redesenha a tela quando a prévia de hoje ou o saldo mudam.</summary>
    protected override void OnInitialized()
    {
        Casino.OnChange += StateHasChanged;
        Points.OnChange += StateHasChanged;
    }

    /// <summary>A prévia do limite é consultada só aqui, na montagem da tela.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            await Casino.RefreshTodayAsync(Auth);
    }

    private static string Emoji(string simbolo) => simbolo switch
    {
        "trevo" => "🍀",
        "diamante" => "💎",
        "coroa" => "👑",
        "estrela" => "⭐",
        "sino" => "🔔",
        _ => "🍒"
    };

    private string StripClass(int rolo)
    {
        if (_landing)
            return $"is-landing is-landing--{rolo}";
        return _spinning ? "is-spinning" : "";
    }

    private string StripStyle(int rolo) => _landing
        ? $"--reel-landing: -{(_strips[rolo].Length - 1) * AlturaCelula}px;"
        : string.Empty;

    private async Task Spin()
    {
        _error = null;
        _message = null;
        _spinning = true;
        _landing = false;

        // O resultado só é conhecido depois da resposta do servidor; até lá
        // os roletes giram com fitas embaralhadas.
        _strips = [FitaEmbaralhada(), FitaEmbaralhada(), FitaEmbaralhada()];
        StateHasChanged();

        var (result, error) = await Casino.PlaySlotsAsync(Auth, _bet);
        if (error != null)
        {
            _spinning = false;
            _error = error;
            return;
        }

        _strips = result!.Reels.Select(final => FitaAte(final)).ToArray();
        _landing = true;
        StateHasChanged();

        await Task.Delay(TimeSpan.FromMilliseconds(1500));

        _strips = result.Reels.Select(simbolo => new[] { simbolo }).ToArray();
        _landing = false;
        _spinning = false;
        _won = result.Won;
        _message = result.Won
            ? $"+{result.Payout:N0} créditos!"
            : $"-{result.Bet:N0} créditos";
        await Casino.ApplyResultAsync(Auth, Points, result.Balance);
    }

    /// <summary>Fita de enfeite enquanto o servidor não responde.</summary>
    private static string[] FitaEmbaralhada() =>
        Enumerable.Range(0, Preenchimento).Select(_ => Fita[Sorteio.Next(Fita.Length)]).ToArray();

    private static string[] FitaAte(string final) =>
        FitaEmbaralhada().Append(final).ToArray();

    public void Dispose()
    {
        Casino.OnChange -= StateHasChanged;
        Points.OnChange -= StateHasChanged;
    }
}
