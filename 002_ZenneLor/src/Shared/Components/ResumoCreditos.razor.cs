/*
 * Loads a credits summary for a chosen window of 1, 7 or 30 days from an RPC endpoint and draws it
 * as totals, period tabs, an SVG bar chart with hover details, axis labels and a per-type
 * breakdown. OnInitializedAsync and tab clicks both go through Carregar, which posts the selected
 * day count with the user's bearer token and stores the parsed result in _dados. BuildRenderTree
 * reads only the fields _dias, _dados, _erro and _foco. Event handlers change those fields and
 * Blazor re-renders afterwards. Carregar compares the period it requested with the current one so
 * that a slow, outdated response cannot overwrite a newer selection.
 */
using ZenneLor.Services;
using ZenneLor.Shared.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZenneLor.Shared.Components;

public class ResumoCreditos : ComponentBase
{
    [Inject]
    private SupabaseAuthService Auth { get; set; } = null!;
    /// <summary>
    /// The RPC path used in Carregar is relative, so this client must have a BaseAddress pointing
    /// at the API host.
    /// </summary>
    [Inject]
    private HttpClient Http { get; set; } = null!;

    // O tempo passa a ter uma cara: de onde vem e para onde vai,
    // no tamanho que o pedido pedir.
    private int _dias = 1;
    /// <summary>
    /// Each entry becomes one tab, in this order. The day count is sent as p_dias, and the label is
    /// the button text.
    /// </summary>
    private static readonly (int dias, string rotulo)[] Periodos =
    [        (1, "24 horas"),
        (7, "7 dias"),
        (30, "30 dias"),
    ];

    /// <summary>
    /// Used for every displayed number with the N0 format, so 12345 is shown with pt-BR digit
    /// grouping and no decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Width and height of the SVG viewBox. All bar geometry is computed in these units, and
    /// preserveAspectRatio none stretches them to the element's size.
    /// </summary>
    private const int Largura = 720;
    private const int Altura = 200;

    /// <summary>
    /// Index into the current series of the highlighted bar, or null when nothing is highlighted.
    /// It is cleared on mouse leave and on a period change.
    /// </summary>
    private int? _foco;
    /// <summary>
    /// Stays null until a load succeeds. A later failed load sets _erro but keeps the previous
    /// data, and _erro is only rendered while this is null.
    /// </summary>
    private Resumo? _dados;
    private string? _erro;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "credits-card resumo");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "resumo__topo");

        builder.OpenElement(4, "div");
        builder.AddMarkupContent(5, "<h2 class=\"credits-card__title\">Seus créditos</h2>");
        var resumo = _dados;
        if (resumo is not null)
        {
            // Net result for the period, for example Ganhos 500 and Gastos 800 give -300. It is
            // shown as a typographic minus followed by the absolute value, "−300".
            var saldo = resumo.Ganhos - resumo.Gastos;

            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "resumo__totais");

            builder.OpenElement(8, "span");
            builder.AddMarkupContent(9, "<span class=\"resumo__marca resumo__marca--ganho\" aria-hidden=\"true\"></span>Ganhos ");
            builder.OpenElement(10, "strong");
            builder.AddContent(11, "+");
            builder.AddContent(12, resumo.Ganhos.ToString("N0", PtBr));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n                    ");

            builder.OpenElement(14, "span");
            builder.AddMarkupContent(15, "<span class=\"resumo__marca resumo__marca--gasto\" aria-hidden=\"true\"></span>Gastos ");
            builder.OpenElement(16, "strong");
            builder.AddMarkupContent(17, "−");
            builder.AddContent(18, resumo.Gastos.ToString("N0", PtBr));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                    ");

            builder.OpenElement(20, "span");
            builder.AddMarkupContent(21, "Saldo do período ");
            builder.OpenElement(22, "strong");
            builder.AddContent(23, saldo >= 0 ? "+" : "−");
            builder.AddContent(24, Math.Abs(saldo).ToString("N0", PtBr));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "resumo__periodos");
        builder.AddAttribute(28, "role", "tablist");
        foreach (var (dias, rotulo) in Periodos)
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "role", "tab");
            // The active tab gets the is-active class and aria-selected true. All other tabs get
            // neither.
            builder.AddAttribute(32, "class", "resumo__periodo " + (_dias == dias ? "is-active" : ""));
            builder.AddAttribute(33, "aria-selected", _dias == dias);
            // The deconstructed dias is a fresh variable on every foreach iteration, so each
            // button's handler requests its own period.
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Trocar(dias)));
            builder.AddContent(35, rotulo);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        // Before the first successful load, only this line shows: either the error text or the
        // loading message.
        if (_dados is null)
        {
            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "class", "credits-card__hint");
            builder.AddContent(38, _erro ?? "Carregando…");
            builder.CloseElement();
        }
        else
        {
            // A missing series is treated as empty, so the chart draws only its baseline.
            var serie = _dados.Serie ?? new List<Ponto>();
            // One scale is shared by gains and spending: the largest single value among all
            // points, never below 1, so the divisions in the bar loop cannot divide by zero.
            // Points with gains 40 and 10 and spending 25 give maximo 40.
            var maximo = Math.Max(1, serie.Count == 0 ? 1 : Math.Max(serie.Max(s => s.Ganhos), serie.Max(s => s.Gastos)));
            var temGastos = serie.Any(s => s.Gastos > 0);
            // When any spending exists, 88 units go to gains above the baseline and up to 88 below
            // it for spending. Otherwise gains get 176. The baseline then lands at y 96 or 184,
            // and the lowest spending bar ends at 96 + 2 + 88 = 186, inside the 200-unit height.
            double alturaBarra = temGastos ? 88 : 176;
            double baseY = 8 + alturaBarra;
            // Horizontal slot per point: 24 hourly points give 720 / 24 = 30 units and bars 28
            // wide. If a slot is narrower than 4 units, the 2-unit minimum makes bars wider than
            // their slot.
            double passo = serie.Count == 0 ? Largura : (double)Largura / serie.Count;
            double larguraBarra = Math.Max(2, passo - 2);

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "resumo__grafico");

            // The bounds check keeps a stale index from reading past the end of a shorter series.
            if (_foco is int foco && foco < serie.Count)
            {
                var ponto = serie[foco];
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "resumo__dica");
                // The tooltip is centred on its slot as a percentage of the width. For focus 3
                // with a step of 30, that is 3.5 * 30 / 720, which gives left: 14.58%.
                builder.AddAttribute(43, "style", "left: " + Pct((foco + 0.5) * passo / Largura) + "%;");
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "resumo__dica-quando");
                builder.AddContent(46, Rotulo(ponto.T, true));
                builder.CloseElement();
                builder.AddMarkupContent(47, "\n                    ");
                builder.OpenElement(48, "span");
                builder.AddMarkupContent(49, "<span class=\"resumo__marca resumo__marca--ganho\"></span>+");
                builder.AddContent(50, ponto.Ganhos.ToString("N0", PtBr));
                builder.CloseElement();
                builder.AddMarkupContent(51, "\n                    ");
                builder.OpenElement(52, "span");
                builder.AddMarkupContent(53, "<span class=\"resumo__marca resumo__marca--gasto\"></span>−");
                builder.AddContent(54, ponto.Gastos.ToString("N0", PtBr));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(55, "svg");
            builder.AddAttribute(56, "class", "resumo__svg");
            builder.AddAttribute(57, "viewBox", "0 0 " + Largura + " " + Altura);
            builder.AddAttribute(58, "preserveAspectRatio", "none");
            builder.AddAttribute(59, "role", "img");
            builder.AddAttribute(60, "aria-label", "Ganhos e gastos de créditos no período");
            builder.AddAttribute(61, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _foco = null; }));

            builder.OpenElement(62, "line");
            builder.AddAttribute(63, "x1", "0");
            builder.AddAttribute(64, "x2", Largura);
            builder.AddAttribute(65, "y1", N(baseY));
            builder.AddAttribute(66, "y2", N(baseY));
            builder.AddAttribute(67, "class", "resumo__base");
            builder.CloseElement();

            for (var i = 0; i < serie.Count; i++)
            {
                // The for loop variable is shared by all iterations, so it is copied here. Each
                // hover or click lambda then captures its own index.
                var indice = i;
                var ponto = serie[i];
                // Centres the bar in its slot. With passo 30 and width 28, the offset is 1.
                double x = i * passo + (passo - larguraBarra) / 2;
                double ganho = ponto.Ganhos * alturaBarra / maximo;
                double gasto = ponto.Gastos * alturaBarra / maximo;

                builder.OpenElement(68, "g");
                builder.AddAttribute(69, "class", _foco == indice ? "is-foco" : "");
                // A zero value draws no rectangle. Any positive value is drawn at least 2 units
                // tall so tiny amounts stay visible. Gain bars grow upward from the baseline, so
                // their y is baseY minus the height.
                if (ganho > 0)
                {
                    builder.OpenElement(70, "rect");
                    builder.AddAttribute(71, "class", "resumo__ganho");
                    builder.AddAttribute(72, "x", N(x));
                    builder.AddAttribute(73, "y", N(baseY - Math.Max(ganho, 2)));
                    builder.AddAttribute(74, "width", N(larguraBarra));
                    builder.AddAttribute(75, "height", N(Math.Max(ganho, 2)));
                    // The corner radius is capped at half the bar width so narrow bars still
                    // render as rounded shapes.
                    builder.AddAttribute(76, "rx", N(Math.Min(4, larguraBarra / 2)));
                    builder.CloseElement();
                }
                if (gasto > 0)
                {
                    builder.OpenElement(77, "rect");
                    builder.AddAttribute(78, "class", "resumo__gasto");
                    builder.AddAttribute(79, "x", N(x));
                    // Spending bars start 2 units below the baseline and grow downward, leaving a
                    // gap from the line.
                    builder.AddAttribute(80, "y", N(baseY + 2));
                    builder.AddAttribute(81, "width", N(larguraBarra));
                    builder.AddAttribute(82, "height", N(Math.Max(gasto, 2)));
                    builder.AddAttribute(83, "rx", N(Math.Min(4, larguraBarra / 2)));
                    builder.CloseElement();
                }
                // An invisible full-height hit area covers the whole slot, so hovering or clicking
                // anywhere in the column, not only on the bar, sets the focus. It is emitted after
                // the bars, so it paints above them.
                builder.OpenElement(84, "rect");
                builder.AddAttribute(85, "class", "resumo__alvo");
                builder.AddAttribute(86, "x", N(i * passo));
                builder.AddAttribute(87, "y", "0");
                builder.AddAttribute(88, "width", N(passo));
                builder.AddAttribute(89, "height", Altura);
                builder.AddAttribute(90, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _foco = indice; }));
                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _foco = indice; }));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(92, "\n\n            ");

            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "resumo__eixo");
            // Shows about six labels. With 24 points the step is 4 (indices 0, 4 … 20), and with
            // 30 points it is 5. With fewer than 12 points the step is 1, so every point is
            // labelled (7 for the 7-day view).
            for (var i = 0; i < serie.Count; i += Math.Max(1, serie.Count / 6))
            {
                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "style", "left: " + Pct((i + 0.5) * passo / Largura) + "%;");
                builder.AddContent(97, Rotulo(serie[i].T, false));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "resumo__fontes");
            builder.AddMarkupContent(100, "<p class=\"resumo__fontes-titulo\">De onde vêm e para onde vão</p>");
            var fontes = _dados.PorTipo;
            // A null or empty breakdown shows a "nothing moved" hint instead of an empty list.
            if (fontes is null || fontes.Count <= 0)
            {
                builder.AddMarkupContent(101, "<p class=\"credits-card__hint\">Nada movimentou seus créditos neste período.</p>");
            }
            else
            {
                builder.OpenElement(102, "ul");
                foreach (var fonte in fontes)
                {
                    builder.OpenElement(103, "li");
                    builder.OpenElement(104, "span");
                    // A non-negative total gets the gain colour, and a negative one gets the
                    // spending colour, matching the sign shown next to it.
                    builder.AddAttribute(105, "class", "resumo__marca " + (fonte.Total >= 0 ? "resumo__marca--ganho" : "resumo__marca--gasto"));
                    builder.AddAttribute(106, "aria-hidden", "true");
                    builder.CloseElement();
                    builder.AddMarkupContent(107, "\n                            ");
                    builder.OpenElement(108, "span");
                    builder.AddAttribute(109, "class", "resumo__fonte-nome");
                    builder.AddContent(110, BancoCreditos.DescribeType(fonte.Tipo).Item1);
                    builder.CloseElement();
                    builder.AddMarkupContent(111, "\n                            ");
                    builder.OpenElement(112, "strong");
                    builder.AddContent(113, fonte.Total >= 0 ? "+" : "−");
                    builder.AddContent(114, Math.Abs(fonte.Total).ToString("N0", PtBr));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The first load uses the default one-day period.
    /// </summary>
    protected override Task OnInitializedAsync() => Carregar();

    private async Task Trocar(int dias)
    {
        // Clicking the tab that is already active does not reload.
        if (_dias == dias)
        {
            return;
        }

        _dias = dias;
        // The old focus index refers to the previous series, so it is dropped before reloading.
        _foco = null;
        await Carregar();
    }

    private async Task Carregar()
    {
        // Without an access token nothing is requested, so the placeholder text stays as it is.
        if (Auth.AccessToken is null)
        {
            return;
        }

        // Snapshot of the requested period, compared after the await to detect a tab switch made
        // while this request was pending.
        var dias = _dias;
        try
        {
            // Sends a JSON body such as {"p_dias":7} to the RPC function, authenticated as the
            // current user.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                "/rest/v1/rpc/get_resumo_creditos")
            {
                Content = JsonContent.Create(new { p_dias = dias }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Auth.AccessToken);

            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // Any non-2xx status keeps the existing data and records a message.
                _erro = "Não deu pra carregar o resumo agora.";
                return;
            }

            // A JSON null body yields null here, which returns the component to the placeholder
            // state.
            var dados = await response.Content.ReadFromJsonAsync<Resumo>();
            // A response for a period that is no longer selected is discarded.
            if (dias != _dias)
            {
                return;
            }

            _dados = dados;
            _erro = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            // Network failures, malformed or out-of-range JSON and timeouts all produce the same
            // message. Any other exception propagates.
            _erro = "Sem conexão. Tente de novo em instantes.";
        }
    }

    // O eixo nunca inventa a unidade: 24h quebram por hora, o resto por dia.
    private string Rotulo(DateTime t, bool longo)
    {
        // A "hour" unit gives short labels like "14h" and long ones with day/month plus the hour.
        // Any other unit gives day/month labels, and the long form adds the Portuguese weekday
        // name.
        if (_dados?.Unidade == "hour")
        {
            return longo ? t.ToString("dd/MM 'às' HH'h'", PtBr) : t.ToString("HH'h'", PtBr);
        }

        return longo ? t.ToString("dddd, dd/MM", PtBr) : t.ToString("dd/MM", PtBr);
    }

    /// <summary>
    /// Invariant culture keeps SVG numbers in dot-decimal form whatever the UI culture. For
    /// example, 28.3333 becomes "28.33" and 30.0 becomes "30".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    // Porcentagem na faixa 0-100, limpa de zeros de sobra.
    private static string Pct(double v) => (v * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Shape of the RPC response. JSON names are mapped explicitly to the snake_case fields, and
    /// the totals are whole credit counts.
    /// </summary>
    private record Resumo(
        [property: JsonPropertyName("unidade")] string Unidade,
        [property: JsonPropertyName("ganhos")] int Ganhos,
        [property: JsonPropertyName("gastos")] int Gastos,
        [property: JsonPropertyName("serie")] List<Ponto> Serie,
        [property: JsonPropertyName("por_tipo")] List<Fonte> PorTipo);

    /// <summary>
    /// One time bucket of the series. T is its start, as used for the axis and tooltip labels.
    /// </summary>
    private record Ponto(
        [property: JsonPropertyName("t")] DateTime T,
        [property: JsonPropertyName("ganhos")] int Ganhos,
        [property: JsonPropertyName("gastos")] int Gastos);

    /// <summary>
    /// Net credits for one movement type. Tipo is passed to BancoCreditos.DescribeType for the
    /// displayed name, and the sign of Total picks the colour.
    /// </summary>
    private record Fonte(
        [property: JsonPropertyName("tipo")] string Tipo,
        [property: JsonPropertyName("total")] int Total);
}
