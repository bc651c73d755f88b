/*
 * Builds a sidebar with an overall leaderboard of up to eight members, ordered by the sum of their
 * places in three score categories, followed by one box per category showing its best members. The
 * Overall property and TopDa compute both views from RankingSvc.Entries each time they are read,
 * so every render reflects the current entries. OnInitialized subscribes to RankingSvc.OnChange to
 * trigger re-renders, and Dispose removes that handler. The render helpers wrap their output in
 * regions so they can be called from several places with their own sequence numbers.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components;

/// <summary>
/// Rail do ranking geral: uma lista única (Top 8) ordenada pela soma das posições (todas as
/// categorias valem igual) e abaixo, uma seção por disputa com os melhores de cada uma.
/// O botão no fim leva pro ranking completo.
/// </summary>
public class RankingRail : ComponentBase, IDisposable
{
    // Todas as categorias pontuam do mesmo jeito, então o ranking geral é uma disputa só.
    private static readonly (string Key, string Valor, Func<LeaderboardEntry, decimal> Score)[] Categories =
    [
        ("horas", "horas assistidas", e => e.RankingHours),
        ("diario", "check-in", e => e.CheckinCount),
        ("comunidade", "ajuda da comunidade", e => e.ReferralCount),
    ];

    /// <summary>
    /// Position is the row's 1-based index after sorting, so members tied on Score still get
    /// distinct positions here. Positions has one place per Categories entry, in the same index
    /// order, and LeadsCategory is the key of the first category where the member is 1st.
    /// </summary>
    private record OverallRow(int Position, LeaderboardEntry Entry, int[] Positions, int Score, string? LeadsCategory);

    // Ordem e título das seções de disputa.
    private static readonly (string Key, string Title)[] TitulosDisputa =
    [
        ("horas", "Horas assistidas"),
        ("diario", "Check-in"),
        ("comunidade", "Ajuda da comunidade"),
    ];

    // Quantos entram no ranking geral.
    private const int TopCount = 8;

    // Quantos aparecem no box lateral de cada disputa — só os melhores. O usuário logado
    // fora do top aparece numa linha própria.
    private const int TopPorDisputa = 5;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private SupabaseAuthService Auth { get; set; } = null!;
    [Inject] private RankingService RankingSvc { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "rail rail--ranking");
        builder.AddMarkupContent(2, "<div class=\"rail__header\"><p class=\"rail__title\">Ranking geral</p></div>");
        builder.AddMarkupContent(3, "<p class=\"rail__hint\">Soma das posições nas 3 disputas · quanto menor, melhor</p>");

        // The loading message comes first, so Overall is not computed until the service reports it
        // has loaded.
        if (!RankingSvc.HasLoaded)
        {
            builder.AddMarkupContent(4, "<p class=\"rail__empty\">Carregando…</p>");
        }
        else if (Overall.Count == 0)
        {
            builder.AddMarkupContent(5, "<p class=\"rail__empty\">Ninguém pontuou ainda.</p>");
        }
        else
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "rail__list");
            // Overall is a computed property, so reading it here runs the whole ranking again
            // after the Count check above.
            foreach (var row in Overall)
            {
                builder.OpenElement(8, "div");
                // Only positions 1 to 3 get a modifier class, for example rail-rank--top2; other
                // rows keep just the base class.
                builder.AddAttribute(9, "class", "rail-rank " + (row.Position <= 3 ? $"rail-rank--top{row.Position}" : ""));

                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "rail-rank__pos");
                builder.AddContent(12, row.Position);
                builder.CloseElement();

                // The framed avatar is only used for members who are 1st in some category. A
                // member who leads both horas and diario gets the horas ring, because the lead is
                // the first match in Categories order.
                if (row.LeadsCategory is { } lider)
                {
                    builder.OpenElement(13, "span");
                    builder.AddAttribute(14, "class", "profile-frame rail-rank__frame");
                    builder.AddAttribute(15, "title", FrameLabel(lider));
                    builder.AddAttribute(16, "style", FramesService.RingStyle(lider));
                    RenderAvatar(builder, 17, row.Entry, "rail-channel__avatar rail-channel__avatar--sm");
                    builder.AddMarkupContent(18, "<span class=\"profile-frame__ring\" aria-hidden=\"true\"></span>");
                    builder.CloseElement();
                }
                else
                {
                    RenderAvatar(builder, 19, row.Entry, "rail-channel__avatar rail-channel__avatar--sm");
                }

                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "rail-rank__body");
                RenderNome(builder, 22, row.Entry, "rail-rank__name");
                builder.AddContent(23, " ");

                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "rail-rank__places");
                // row.Positions is indexed in the same order as Categories, so index i here is the
                // place in category i.
                for (int i = 0; i < Categories.Length; i++)
                {
                    var categoria = Categories[i];
                    int lugar = row.Positions[i];
                    builder.OpenElement(26, "span");
                    builder.AddAttribute(27, "class", "rail-rank__place " + (lugar == 1 ? "is-first" : ""));
                    builder.AddAttribute(28, "title", $"{lugar}º em {categoria.Valor}");
                    // RingColors returns a pair of colours; this badge uses only the first one.
                    builder.AddAttribute(29, "style", "--place-color: " + FramesService.RingColors(categoria.Key).Item1);
                    builder.AddContent(30, lugar);
                    builder.AddMarkupContent(31, "&ordm;");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // TitulosDisputa sets the order of the sections. A key missing from Categories gives
            // an empty block from TopDa, so its section shows the empty message.
            foreach (var (key, titulo) in TitulosDisputa)
            {
                var bloco = TopDa(key);
                var cores = FramesService.RingColors(key);

                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "disputa");
                builder.AddAttribute(42, "style", "--cor-disputa: " + cores.Item1 + "; --cor-disputa-b: " + cores.Item2);

                builder.OpenElement(43, "p");
                builder.AddAttribute(44, "class", "disputa__titulo");
                builder.AddContent(45, titulo);
                builder.CloseElement();

                if (bloco.Top.Count == 0)
                {
                    builder.AddMarkupContent(46, "<p class=\"disputa__vazio\">Ninguém pontuou ainda.</p>");
                }

                foreach (var linha in bloco.Top)
                {
                    var classe = "disputa__linha " + (linha.Posicao == 1 ? "is-lider" : "") + " " + (SouEu(linha.Entry) ? "is-eu" : "");
                    RenderLinha(builder, 47, key, linha, classe);
                }

                // Eu is only set when the signed-in user ranks in this category but outside the
                // shown top rows, so the separator and the extra row appear together.
                if (bloco.Eu is { } eu)
                {
                    builder.AddMarkupContent(48, "<div class=\"disputa__corte\" aria-hidden=\"true\">⋯</div>");
                    RenderLinha(builder, 49, key, eu, "disputa__linha is-eu");
                }

                builder.CloseElement();
            }

            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "class", "rail__more");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/ranking")));
            builder.AddContent(54, "Ver disputas separadas");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // Foto do membro, ou a inicial do nome quando não tem.
    private static void RenderAvatar(RenderTreeBuilder builder, int sequence, LeaderboardEntry entry, string cssClass)
    {
        // The region restarts sequence numbers at 0, so the inner elements never clash with the
        // numbers used by the caller.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", cssClass);
        if (entry.AvatarUrl is not null)
        {
            builder.OpenElement(2, "img");
            builder.AddAttribute(3, "src", entry.AvatarUrl);
            builder.AddAttribute(4, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(5, Initial(entry));
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderNome(RenderTreeBuilder builder, int sequence, LeaderboardEntry entry, string cssClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "title", entry.Name);
        builder.AddContent(3, entry.Name);
        // Each name also renders an EnfeitesMembro component keyed by the member's UserId.
        builder.OpenComponent<EnfeitesMembro>(4);
        builder.AddComponentParameter(5, "UserId", entry.UserId);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderLinha(RenderTreeBuilder builder, int sequence, string key, LinhaDisputa linha, string cssClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "disputa__pos");
        builder.AddContent(4, linha.Posicao);
        builder.CloseElement();
        builder.AddContent(5, " ");

        RenderAvatar(builder, 6, linha.Entry, "disputa__foto");
        builder.AddContent(7, " ");

        RenderNome(builder, 8, linha.Entry, "disputa__nome");
        builder.AddContent(9, " ");

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "disputa__valor");
        // The raw score is formatted per category key by FormatarValor.
        builder.AddContent(12, FormatarValor(key, linha.Valor));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    // Ranking geral = soma das posições nas 3 disputas (quanto menor, melhor).
    // Desempate pela melhor posição e depois pelas horas assistidas.
    private List<OverallRow> Overall
    {
        get
        {
            // Members need a positive score in at least one category to be ranked. A zero in
            // another category still counts, and it places them behind everyone who scored there.
            var entries = RankingSvc.Entries
                .Where(e => Categories.Any(c => c.Score(e) > 0))
                .ToList();
            if (entries.Count == 0) return [];

            // Each UserId must be unique, because ToDictionary throws on a duplicate key.
            var positions = entries.ToDictionary(e => e.UserId, _ => new int[Categories.Length]);
            for (int i = 0; i < Categories.Length; i++)
            {
                var score = Categories[i].Score;
                var ordered = entries.OrderByDescending(score).ToList();
                int pos = 0; decimal? last = null;
                for (int n = 0; n < ordered.Count; n++)
                {
                    decimal s = score(ordered[n]);
                    // This is competition ranking, where equal scores share a place and the next
                    // score skips ahead. For example, scores 10, 10 and 7 get places 1, 1 and 3.
                    if (last is null || s != last) { pos = n + 1; last = s; }
                    positions[ordered[n].UserId][i] = pos;
                }
            }

            // Members are ranked by lowest place sum, then by best single place, then by more
            // RankingHours. For example, places (1,3,2) and (2,2,2) both sum to 6, and the first
            // member wins because their best place is 1. After taking the top eight, the rows are
            // renumbered 1 to 8.
            return entries
                .Select(e =>
                {
                    var places = positions[e.UserId];
                    // This uses the FirstOrDefault overload with an explicit default, so -1 means
                    // the member leads no category.
                    int lead = Enumerable.Range(0, Categories.Length).FirstOrDefault(i => places[i] == 1, -1);
                    return (
                        Entry: e, Places: places,
                        Score: places.Sum(),
                        Leads: lead >= 0 ? Categories[lead].Key : null);
                })
                .OrderBy(x => x.Score)
                .ThenBy(x => x.Places.Min())
                .ThenByDescending(x => x.Entry.RankingHours)
                .Take(TopCount)
                .Select((x, index) => new OverallRow(index + 1, x.Entry, x.Places, x.Score, x.Leads))
                .ToList();
        }
    }

    /// <summary>
    /// Posicao is the competition-ranked place and Valor is the raw score for that category.
    /// </summary>
    private record LinhaDisputa(int Posicao, LeaderboardEntry Entry, decimal Valor);
    private record BlocoDisputa(List<LinhaDisputa> Top, LinhaDisputa? Eu);

    // Os `TopPorDisputa` melhores de uma disputa + se o usuário logado ficou fora desse
    // recorte (aí a linha dele aparece separada depois dos pontinhos).
    private BlocoDisputa TopDa(string key)
    {
        var entries = RankingSvc.Entries;
        if (entries.Count == 0) return new BlocoDisputa([], null);

        var categoria = Array.Find(Categories, c => c.Key == key);
        // Array.Find returns the default tuple when the key is unknown, and its Score delegate is
        // null.
        if (categoria.Score is null) return new BlocoDisputa([], null);

        // Zero scores are left out of the category boxes. Because zeros sort last anyway, the
        // positive scorers get the same places they have in Overall.
        var ordenados = entries.Where(e => categoria.Score(e) > 0)
            .OrderByDescending(categoria.Score)
            .ToList();

        var todas = new List<LinhaDisputa>();
        int pos = 0; decimal? last = null;
        for (int n = 0; n < ordenados.Count; n++)
        {
            decimal s = categoria.Score(ordenados[n]);
            if (last is null || s != last) { pos = n + 1; last = s; }
            todas.Add(new LinhaDisputa(pos, ordenados[n], s));
        }

        // The cut is by list order, not by place, so a tie can be split. Places 1, 2, 3, 4, 5, 5
        // keep only the first member placed 5th.
        var top = todas.Take(TopPorDisputa).ToList();

        var meuId = Auth.CurrentUser?.Id;
        LinhaDisputa? eu = null;
        // eu stays null when nobody is signed in, when the user is already in the top rows, or
        // when the user scored zero in this category and is not in todas.
        if (meuId is not null && !top.Any(l => l.Entry.UserId == meuId))
            eu = todas.FirstOrDefault(l => l.Entry.UserId == meuId);

        return new BlocoDisputa(top, eu);
    }

    /// <summary>
    /// Compares the entry with the signed-in user's Id and is used to highlight that user's own
    /// rows.
    /// </summary>
    private bool SouEu(LeaderboardEntry e) => e.UserId == Auth.CurrentUser?.Id;

    // Numa disputa por dias, 1 é "1 dia" (singular) e qualquer outro valor vai no plural;
    // horas abaixo de 10 mostram uma casa decimal.
    private static string FormatarValor(string key, decimal valor) => key switch
    {
        "diario" => valor == 1 ? "1 dia" : $"{valor:0} dias",
        "horas" => valor < 10 ? $"{valor:0.#}h" : $"{valor:0}h",
        _ => $"{valor:0}",
    };

    /// <summary>
    /// The first UTF-16 character of the name is uppercased with invariant culture, and an empty
    /// name shows "?".
    /// </summary>
    private static string Initial(LeaderboardEntry entry) =>
        entry.Name.Length > 0 ? entry.Name[..1].ToUpperInvariant() : "?";

    /// <summary>
    /// An unknown key finds the default tuple, whose null Label falls back to "Moldura".
    /// </summary>
    private static string FrameLabel(string key) =>
        Array.Find(FramesService.Categories, c => c.Key == key).Label ?? "Moldura";

    protected override void OnInitialized() => RankingSvc.OnChange += OnRankingChanged;
    /// <summary>
    /// InvokeAsync runs StateHasChanged through the component's dispatcher, so the handler can be
    /// called from whichever context raises OnChange.
    /// </summary>
    private void OnRankingChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Removing the handler stops the service from calling a component that has been disposed.
    /// </summary>
    public void Dispose() => RankingSvc.OnChange -= OnRankingChanged;
}
