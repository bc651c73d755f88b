/*
 * Renders the battle-pass page as a Blazor component built by hand with RenderTreeBuilder. It
 * draws a daily check-in card, a hero with the premium purchase button, level stats and a paged
 * track of reward milestones. The level, progress and claimable milestones are not stored: each
 * render recomputes them from the account's total watched hours and from the claimed sets held by
 * the battle-pass service. Clicks go to async handlers that call the injected services, set a busy
 * marker so the matching button disables, and report the outcome through a short-lived toast. The
 * component subscribes to the account, check-in and battle-pass change events in OnInitialized,
 * loads battle-pass data after the first render, and unsubscribes in Dispose.
 */
using System.Globalization;
using System.Threading;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Pages;

/// <summary>
/// Passe de Batalha: temporada única de 100 níveis. Cada nível exige 2 h assistidas; o nível é
/// calculado aqui a partir das horas do resumo da conta. O premium custa R$ 24,99 e libera a
/// trilha premium. A página também traz o check-in diário.
/// </summary>
[Route("/passe-de-batalha")]
public class PasseDeBatalha : ComponentBase, IDisposable
{
    /// <summary>
    /// The services hold the page's data. Renders read their properties directly rather than
    /// copying them into fields, and Account, Checkin and BattlePass push updates through their
    /// OnChange events.
    /// </summary>
    [Inject] private SubscriptionService Subs { get; set; } = null!;
    [Inject] private BattlePassService BattlePass { get; set; } = null!;
    [Inject] private PointsService Points { get; set; } = null!;
    [Inject] private CheckinService Checkin { get; set; } = null!;
    [Inject] private AccountService Account { get; set; } = null!;
    [Inject] private SupabaseAuthService Auth { get; set; } = null!;

    /// <summary>
    /// Used for user-visible numbers so they print with Brazilian separators, e.g. 1000 with format
    /// N0 as "1.000" and 1.5 hours with format 0.# as "1,5".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// Levels are clamped to 1..MaxLevel and each costs HoursPerLevel hours, so the cap is reached
    /// at 198 hours: (int)(198 / 2) + 1 = 100.
    /// </summary>
    private const int MaxLevel = 100;
    private const decimal HoursPerLevel = 2m;
    /// <summary>
    /// Milestones shown per page. With the 20 catalog entries this gives PageCount = (20 + 4) / 5 =
    /// 4 pages of five.
    /// </summary>
    private const int PageSize = 5;

    // ---- Catálogo de recompensas ----

    private record Reward(string Icon, string Label);
    /// <summary>
    /// One catalog milestone: a level plus the reward on each track. Marco never leaves either
    /// reward null, because Premio turns a missing item into a credits-only reward.
    /// </summary>
    private record Tier(int Level, Reward? Free, Reward? Premium)
    {
        /// <summary>
        /// Hours at which this level starts, matching CurrentLevel's formula: level 1 starts at 0 h
        /// and level 10 at 18 h.
        /// </summary>
        public decimal Threshold => (Level - 1) * HoursPerLevel;
    }

    // Marcos a cada 5 níveis, com os créditos do nível anexados ao item de cada trilha.
    private static readonly Tier[] Tiers = new[]
    {
        Marco(5, null, null),
        Marco(10, new Reward("🎖️", "Selo Bronze"), new Reward("⚡", "Impulso grátis 1h")),
        Marco(15, null, new Reward("🎟️", "Cupom 10% na Loja")),
        Marco(20, new Reward("📋", "1 tarefa grátis"), new Reward("🖼️", "Moldura Passe Bronze")),
        Marco(25, null, null),
        Marco(30, new Reward("🥈", "Selo Prata"), new Reward("⚡", "Impulso grátis 3h")),
        Marco(35, new Reward("🎟️", "Cupom 5% na Loja"), new Reward("📋", "3 tarefas grátis")),
        Marco(40, null, new Reward("🎨", "Tema do Passe")),
        Marco(45, new Reward("📋", "2 tarefas grátis"), null),
        Marco(50, new Reward("🏅", "Selo Ouro"), new Reward("🎟️", "Cupom 20% na Loja")),
        Marco(55, null, new Reward("⚡", "Impulso grátis 6h")),
        Marco(60, new Reward("🎟️", "Cupom 10% na Loja"), new Reward("🖼️", "Moldura Passe Ouro")),
        Marco(65, new Reward("📋", "3 tarefas grátis"), null),
        Marco(70, new Reward("💠", "Selo Safira"), new Reward("🏷️", "Título Veterano do Passe")),
        Marco(75, null, new Reward("🍀", "Emote exclusivo")),
        Marco(80, new Reward("⚡", "Impulso grátis 1h"), new Reward("🎟️", "Cupom 30% na Loja")),
        Marco(85, new Reward("🎟️", "Cupom 15% na Loja"), new Reward("📋", "5 tarefas grátis")),
        Marco(90, new Reward("🐉", "Selo Lenda"), new Reward("⚡", "Impulso grátis 12h")),
        Marco(95, null, new Reward("🖼️", "Moldura Passe Lenda")),
        Marco(100, new Reward("💎", "Selo Platina"), new Reward("👑", "Coroa Suprema")),
    };

    // Créditos por nível: 10 + número do nível na trilha grátis, o dobro no Premium. Os níveis
    // que terminam em 0 pagam só o item do marco; exceções: nível 40 na grátis (90) e nível 100
    // no Premium (1000).
    private static int CreditosGratis(int nivel) => nivel switch { 40 => 90, 100 => 0, _ => nivel % 10 == 0 ? 0 : 10 + nivel };
    /// <summary>
    /// Worked values: level 7 pays 17 free and 34 premium. Level 20 pays 0 on both, so the
    /// milestone item stands alone. Level 40 swaps this, paying 90 free and 0 premium. Level 100
    /// pays 1000 premium. Only multiples of 5 are passed in through Marco.
    /// </summary>
    private static int CreditosPremium(int nivel) => nivel switch { 40 => 0, 100 => 1000, _ => nivel % 10 == 0 ? 0 : 2 * (10 + nivel) };

    // Anexa os créditos ao item do nível; sem item vira um prêmio só de créditos ("+N créditos").
    private static Reward? Premio(Reward? item, int creditos) => item is null
        ? new Reward("🪙", $"+{creditos} créditos")
        : creditos > 0 ? item with { Label = $"{item.Label} + {creditos} créditos" } : item;

    // Monta o marco com os créditos de cada trilha.
    private static Tier Marco(int nivel, Reward? itemGratis, Reward? itemPremium)
        => new(nivel, Premio(itemGratis, CreditosGratis(nivel)), Premio(itemPremium, CreditosPremium(nivel)));

    // ---- Estado derivado ----

    private int MarcosResgatados => Tiers.Count(t => BattlePass.ClaimedTiers.Contains(t.Level))
        + (BattlePass.HasPremium ? Tiers.Count(t => BattlePass.PremiumClaimedTiers.Contains(t.Level)) : 0);

    /// <summary>
    /// A missing summary counts as zero hours, which puts the user at level 1 with the full 2 h
    /// still to go.
    /// </summary>
    private decimal TotalHours => Account.Summary?.TotalHours ?? 0m;
    /// <summary>
    /// Integer division floors the level: 7 h gives (int)3.5 + 1 = 4, 0 h gives 1, and anything
    /// from 198 h up is clamped to 100.
    /// </summary>
    private int CurrentLevel => Math.Clamp((int)(TotalHours / HoursPerLevel) + 1, 1, MaxLevel);

    /// <summary>
    /// Hours until the next level starts: at 7 h (level 4) this is 4 * 2 - 7 = 1. Math.Max keeps it
    /// from going negative, and level 100 reports 0.
    /// </summary>
    private decimal HoursToNextTier => CurrentLevel < MaxLevel
        ? Math.Max(0m, CurrentLevel * HoursPerLevel - TotalHours) : 0m;
    /// <summary>
    /// Null at the cap, which RenderStats uses to show the max-level hint instead of "level N
    /// requires X h".
    /// </summary>
    private decimal? NextTierThreshold => CurrentLevel < MaxLevel ? CurrentLevel * HoursPerLevel : null;

    // ---- Paginação: os marcos aparecem em páginas de PageSize por vez (◀ ▶ nas laterais da
    // trilha) e a linha de progresso anda entre o primeiro e o último marco da página conforme as
    // horas assistidas.

    private int _page;
    /// <summary>
    /// Set once the page has been positioned on the current level, so later account updates do not
    /// move the user off the page they navigated to.
    /// </summary>
    private bool _pageInitialized;

    /// <summary>
    /// Ceiling division of the catalog size by PageSize.
    /// </summary>
    private int PageCount => (Tiers.Length + PageSize - 1) / PageSize;
    /// <summary>
    /// These are indexes into Tiers, not levels. Math.Min shortens the last page when the catalog
    /// size is not a multiple of PageSize.
    /// </summary>
    private int FirstTierIndex => _page * PageSize;
    private int LastTierIndex => Math.Min(FirstTierIndex + PageSize - 1, Tiers.Length - 1);

    /// <summary>
    /// Both arrow handlers clamp to the valid page range, so clicking at either end leaves _page
    /// unchanged. RenderTrack also disables the arrows there.
    /// </summary>
    private void PrevPage() => _page = Math.Max(0, _page - 1);
    private void NextPage() => _page = Math.Min(PageCount - 1, _page + 1);

    /// <summary>Abre na página do nível atual, só uma vez e só depois que a conta carregou —
    /// depois o usuário navega.</summary>
    private void TryInitPage()
    {
        // Waits for the account so the page is chosen from the loaded hours rather than the
        // zero-hour fallback.
        if (_pageInitialized || !Account.HasLoaded) return;
        _pageInitialized = true;
        // Opens the page holding the first milestone at or above the current level. Level 7 finds
        // level 10 at index 1, which is page 0. Level 26 finds level 30 at index 5, which is page
        // 1.
        int idx = Array.FindIndex(Tiers, t => t.Level >= CurrentLevel);
        // FindIndex returns -1 when nothing matches; the last milestone is then used.
        if (idx < 0) idx = Tiers.Length - 1;
        _page = Math.Clamp(idx / PageSize, 0, PageCount - 1);
    }

    /// <summary>
    /// Continuous position on the level scale: the current level plus the fraction of its 2 h
    /// already watched. At 7 h this is level 4 with a previous threshold of 6 h, so the fraction is
    /// 0.5 and the result 4.5. The fraction is clamped to 0..1, and the cap returns exactly 100.
    /// </summary>
    private double LevelProgress
    {
        get
        {
            if (CurrentLevel >= MaxLevel) return MaxLevel;
            decimal prevThreshold = (CurrentLevel - 1) * HoursPerLevel;
            double fraction = (double)((TotalHours - prevThreshold) / HoursPerLevel);
            return CurrentLevel + Math.Clamp(fraction, 0d, 1d);
        }
    }

    /// <summary>Percentual da linha de progresso na página atual.</summary>
    private double PageProgressPercent
    {
        get
        {
            // Maps LevelProgress onto the span between the first and last milestone levels of the
            // page. On page 0 (levels 5 to 25), 13 h gives 7.5, so (7.5 - 5) / (25 - 5) * 100 =
            // 12.5 percent. Anything at or below 5 gives 0, and anything at or above 25 gives 100.
            int pageStart = Tiers[FirstTierIndex].Level;
            int pageEnd = Tiers[LastTierIndex].Level;
            // Covers a page with a single milestone, where the span would be zero and the division
            // undefined. It returns MaxLevel, which as a percentage fills the line, or 0.
            if (pageEnd <= pageStart) return LevelProgress >= pageEnd ? MaxLevel : 0;
            double p = LevelProgress;
            double start = pageStart;
            double end = pageEnd;
            if (p <= start) return 0;
            if (p >= end) return 100;
            return (p - start) / (end - start) * 100d;
        }
    }

    /// <summary>
    /// Free milestones that are strictly below the current level and not yet in the service's
    /// claimed set. A milestone only unlocks once the next level is reached, so level 10 needs 20 h
    /// rather than its 18 h threshold; this matches the "Libera no nível" label.
    /// </summary>
    private List<int> ClaimableTiers => Tiers.Where(t => t.Level < CurrentLevel && t.Free is not null
        && !BattlePass.ClaimedTiers.Contains(t.Level)).Select(t => t.Level).ToList();

    /// <summary>
    /// Same rule on the premium track. Without premium the list is empty, so neither the count nor
    /// "Resgatar tudo" includes premium milestones.
    /// </summary>
    private List<int> PremiumClaimableTiers => BattlePass.HasPremium
        ? Tiers.Where(t => t.Level < CurrentLevel && t.Premium is not null
            && !BattlePass.PremiumClaimedTiers.Contains(t.Level)).Select(t => t.Level).ToList()
        : new();

    /// <summary>
    /// Each access rebuilds both lists from the current service state.
    /// </summary>
    private int TotalClaimableCount => ClaimableTiers.Count + PremiumClaimableTiers.Count;

    // ---- Renderização ----

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal constants that Blazor uses to diff renders. Each helper
        // owns a range (check-in 2 to 66, hero 67 to 80, loading 81, stats 82 to 121, track 122 to
        // 228, toast and checkout 229 to 233), so new elements need numbers that follow the source
        // order.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "passe-page");
        RenderCheckinCard(builder);
        builder.AddMarkupContent(66, "\r\n\r\n    ");
        RenderHero(builder);
        // Stats and track depend on the account's hours, so until the account loads only the
        // check-in card, the hero and a loading message are drawn.
        if (!Account.HasLoaded)
        {
            builder.AddMarkupContent(81, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
        }
        else
        {
            RenderStats(builder);
            RenderTrack(builder);
        }
        builder.CloseElement();

        // The toast sits outside the page div and exists only while ShowToastAsync has a message
        // set.
        if (_toast is not null)
        {
            builder.OpenElement(229, "div");
            builder.AddAttribute(230, "class", "loja-toast");
            builder.AddContent(231, _toast);
            builder.CloseElement();
        }

        // PixCheckout is always rendered. Closing it runs FecharCheckout, which reloads
        // subscription and battle-pass state so the page picks up any change in premium status.
        builder.OpenComponent<PixCheckout>(232);
        builder.AddComponentParameter(233, "OnClose", EventCallback.Factory.Create(this, FecharCheckout));
        builder.CloseComponent();
    }

    private void RenderCheckinCard(RenderTreeBuilder builder)
    {
        // Day 30's payout is the cap shown in the hint and in the at-max messages. The +5 per day
        // and the day count 30 in the hint are written as fixed numbers, not read from
        // CheckinService.
        int maxDayCredits = CheckinService.CreditsForDay(30);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "daily-card");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "daily-card__header");
        builder.AddMarkupContent(6, "<div class=\"daily-card__badge\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><rect x=\"3\" y=\"5\" width=\"18\" height=\"16\" rx=\"2\" stroke=\"currentColor\" stroke-width=\"1.8\"></rect><path d=\"M3 9h18M8 3v4M16 3v4\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\"></path><path d=\"m8.5 14 2 2 4-4\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n            ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "daily-card__body");
        builder.AddMarkupContent(9, "<p class=\"daily-card__eyebrow\">100% grátis</p>\r\n                ");
        builder.AddMarkupContent(10, "<h2 class=\"daily-card__title\">Check-in</h2>\r\n                ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "daily-card__hint");
        builder.AddMarkupContent(13, "\r\n                    Cada dia seguido paga ");
        builder.AddContent(14, 5);
        builder.AddMarkupContent(15, " créditos a mais, até o dia\r\n                    ");
        builder.AddContent(16, 30);
        builder.AddContent(17, " (");
        builder.AddContent(18, maxDayCredits);
        builder.AddMarkupContent(19, " créditos).\r\n                    ");
        builder.AddMarkupContent(20, "<strong>Faltar um dia zera a sequência.</strong>");
        builder.CloseElement();
        builder.CloseElement();

        // The button appears only once check-in state has loaded. It is disabled after today's
        // check-in or while a request is pending, and its label follows the same order of checks.
        if (Checkin.HasLoaded)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "daily-card__button");
            builder.AddAttribute(24, "disabled", Checkin.CheckedInToday || _checkinBusy);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCheckin));
            builder.AddContent(26, Checkin.CheckedInToday ? "✓ Confirmado hoje" : _checkinBusy ? "Aguarde…" : "Confirmar check-in");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_checkinError is not null)
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "auth-form__error");
            builder.AddAttribute(29, "style", "margin: 0 0 var(--space-3);");
            builder.AddContent(30, _checkinError);
            builder.CloseElement();
        }

        if (Checkin.HasLoaded)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "daily-streak");
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "daily-streak__value");
            builder.AddContent(35, Checkin.Streak);
            builder.CloseElement();
            builder.AddMarkupContent(36, "\r\n                ");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "daily-streak__label");
            builder.AddContent(39, Checkin.Streak == 1 ? "dia seguido" : "dias seguidos");
            // While today is open, the line shows today's value. After check-in it shows the
            // per-day cap only when the streak is at the maximum reward; otherwise it adds
            // nothing.
            if (!Checkin.CheckedInToday)
            {
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "daily-streak__next");
                builder.AddMarkupContent(42, "\r\n                            · o check-in de hoje vale ");
                builder.AddContent(43, Checkin.TodayValue.ToString("N0", PtBr));
                builder.CloseElement();
            }
            else if (Checkin.AtMaxReward)
            {
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "daily-streak__next");
                builder.AddMarkupContent(46, "\r\n                            · no máximo (");
                builder.AddContent(47, maxDayCredits.ToString("N0", PtBr));
                builder.AddMarkupContent(48, "/dia)\r\n                        ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "daily-grid");
            for (int day = 1; day <= 30; day++)
            {
                // Days up to the streak are claimed, the next day is current and the rest are
                // locked. A streak of 3 marks days 1 to 3 done and day 4 current; a streak of 30
                // or more marks all 30 claimed.
                string dayState = day <= Checkin.Streak ? "is-claimed"
                    : day == Checkin.Streak + 1 ? "is-current" : "is-locked";
                int dayCredits = CheckinService.CreditsForDay(day);

                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "daily-day " + dayState);
                builder.AddAttribute(53, "title", $"Dia {day} · {dayCredits} créditos");
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "daily-day__num");
                builder.AddContent(56, day);
                builder.CloseElement();
                builder.AddMarkupContent(57, "\r\n                        ");
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", "daily-day__icon");
                // Claimed days show a check mark instead of their credit value.
                builder.AddContent(60, dayState == "is-claimed" ? "✓" : dayCredits.ToString("N0", PtBr));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (Checkin.AtMaxReward)
            {
                builder.OpenElement(61, "p");
                builder.AddAttribute(62, "class", "daily-max");
                builder.AddMarkupContent(63, "\r\n                    Sequência completa · daqui pra frente são\r\n                    ");
                builder.AddContent(64, maxDayCredits.ToString("N0", PtBr));
                builder.AddMarkupContent(65, " créditos por dia\r\n                    enquanto você não faltar.\r\n                ");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    private void RenderHero(RenderTreeBuilder builder)
    {
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "passe-hero");
        builder.AddMarkupContent(69, "<div class=\"passe-hero__badge\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M8 21h8M9 21v-4h6v4M6 3h12v6a6 6 0 0 1-12 0Z\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path><path d=\"M6 5H3v2a3 3 0 0 0 3 3M18 5h3v2a3 3 0 0 1-3 3\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n        ");
        builder.AddMarkupContent(70, "<div class=\"passe-hero__body\"><p class=\"passe-hero__eyebrow\">Temporada 1 · 100 níveis · créditos em quase todo nível</p>\r\n            <h1 class=\"passe-hero__title\">Passe de Batalha</h1>\r\n            <p class=\"passe-hero__hint\">Suba de nível assistindo com o app aberto e desbloqueie recompensas exclusivas ao longo da temporada.</p></div>\r\n        ");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "passe-hero__cta");
        // With premium, the price and buy button are replaced by a status label. The button is
        // disabled while the order request runs.
        if (BattlePass.HasPremium)
        {
            builder.AddMarkupContent(73, "<span class=\"passe-hero__price\" style=\"color: var(--accent);\">✓ Premium ativo</span>");
        }
        else
        {
            builder.AddMarkupContent(74, "<span class=\"passe-hero__price\">R$ 24,99</span>\r\n                ");
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "type", "button");
            builder.AddAttribute(77, "class", "passe-hero__button");
            builder.AddAttribute(78, "disabled", _comprando);
            builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ComprarPremium));
            builder.AddMarkupContent(80, "\r\n                    ⚡ Desbloquear premium\r\n                ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderStats(RenderTreeBuilder builder)
    {
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "passe-stats");

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "credits-stat");
        builder.AddMarkupContent(86, "<div class=\"credits-stat__icon-badge credits-stat__icon-badge--purple\"><svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M8 21h8M9 21v-4h6v4M6 3h12v6a6 6 0 0 1-12 0Z\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n                ");
        builder.AddMarkupContent(87, "<p class=\"credits-stat__label\">Nível atual</p>\r\n                ");
        builder.OpenElement(88, "p");
        builder.AddAttribute(89, "class", "credits-stat__value");
        builder.AddContent(90, CurrentLevel);
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "style", "color: var(--text-muted); font-size: 16px;");
        builder.AddContent(93, "/");
        builder.AddContent(94, MaxLevel);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\r\n            ");

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "credits-stat");
        builder.AddMarkupContent(98, "<div class=\"credits-stat__icon-badge credits-stat__icon-badge--green\"><svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle><path d=\"M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n                ");
        builder.AddMarkupContent(99, "<p class=\"credits-stat__label\">Faltam pro próximo nível</p>\r\n                ");
        builder.OpenElement(100, "p");
        builder.AddAttribute(101, "class", "credits-stat__value");
        builder.AddContent(102, HoursToNextTier.ToString("0.#", PtBr));
        builder.AddContent(103, "h");
        builder.CloseElement();
        // The pattern unwraps the nullable threshold; null means level 100 has been reached.
        if (NextTierThreshold is decimal nextThreshold)
        {
            builder.OpenElement(104, "p");
            builder.AddAttribute(105, "class", "credits-stat__hint");
            builder.AddMarkupContent(106, "nível ");
            // At level 4 this reads "nível 5 exige 8h assistidas".
            builder.AddContent(107, CurrentLevel + 1);
            builder.AddContent(108, " exige ");
            builder.AddContent(109, nextThreshold.ToString("0.#", PtBr));
            builder.AddContent(110, "h assistidas");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(111, "<p class=\"credits-stat__hint\">nível máximo atingido</p>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(112, "\r\n            ");

        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "credits-stat");
        builder.AddMarkupContent(115, "<div class=\"credits-stat__icon-badge credits-stat__icon-badge--amber\"><svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M4 12.5 9.5 18 20 6.5\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n                ");
        builder.AddMarkupContent(116, "<p class=\"credits-stat__label\">Recompensas resgatadas</p>\r\n                ");
        builder.OpenElement(117, "p");
        builder.AddAttribute(118, "class", "credits-stat__value");
        builder.AddContent(119, MarcosResgatados);
        builder.AddContent(120, "/");
        // The denominator counts both tracks only with premium, giving 20 or 40, which matches how
        // MarcosResgatados counts premium claims.
        builder.AddContent(121, BattlePass.HasPremium ? Tiers.Length * 2 : Tiers.Length);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTrack(RenderTreeBuilder builder)
    {
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "passe-track-card");

        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "passe-track-header");
        // The claim-all button waits for battle-pass data, which is loaded after the first render;
        // until then an empty span takes its place.
        if (BattlePass.HasLoaded)
        {
            // Read once so the disabled state and the label use the same count.
            int claimable = TotalClaimableCount;
            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "type", "button");
            builder.AddAttribute(128, "class", "passe-track-header__claim-all");
            builder.AddAttribute(129, "disabled", claimable == 0 || _claimAllBusy);
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClaimAll));
            builder.AddMarkupContent(131, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M4 11h16v9a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1v-9ZM3 7h18v4H3V7ZM12 7v14M12 7S10.5 3 8 3a2 2 0 0 0 0 4h4ZM12 7s1.5-4 4-4a2 2 0 0 1 0 4h-4Z\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linejoin=\"round\"></path></svg>\r\n                        ");
            builder.AddContent(132, _claimAllBusy ? "Aguarde…"
                : claimable > 0 ? $"Resgatar tudo ({claimable})" : "Tudo resgatado");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(133, "<span></span>");
        }
        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "passe-track-header__pills");
        builder.OpenElement(136, "span");
        builder.AddAttribute(137, "class", "passe-track-header__range");
        builder.AddMarkupContent(138, "Níveis ");
        // Shows milestone levels, not indexes: page 1 reads "Níveis 30 a 50".
        builder.AddContent(139, Tiers[FirstTierIndex].Level);
        builder.AddContent(140, " a ");
        builder.AddContent(141, Tiers[LastTierIndex].Level);
        builder.AddContent(142, " de ");
        builder.AddContent(143, MaxLevel);
        builder.CloseElement();
        builder.AddMarkupContent(144, "\r\n                    ");
        builder.OpenElement(145, "span");
        builder.AddAttribute(146, "class", "passe-track-header__pill passe-track-header__pill--premium");
        builder.AddContent(147, BattlePass.HasPremium ? "✓ Premium" : "✦ Premium");
        builder.CloseElement();
        builder.AddMarkupContent(148, "\r\n                    ");
        builder.AddMarkupContent(149, "<span class=\"passe-track-header__pill passe-track-header__pill--free\">Grátis</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(150, "\r\n\r\n            ");
        builder.AddMarkupContent(151, "<p class=\"credits-card__hint\" style=\"margin: 0 0 var(--space-3);\">\r\n                Os níveis entre os marcos também pagam créditos: 10 + o número do nível na trilha grátis e o dobro no Premium\r\n                (os que terminam em 0 pagam o item do marco). O botão “Resgatar tudo” junta todos.\r\n            </p>\r\n\r\n            ");

        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "passe-track-wrap");

        builder.OpenElement(154, "button");
        builder.AddAttribute(155, "type", "button");
        builder.AddAttribute(156, "class", "passe-track-arrow");
        builder.AddAttribute(157, "disabled", _page == 0);
        builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
        builder.AddAttribute(159, "aria-label", "Níveis anteriores");
        builder.AddAttribute(160, "title", "Níveis anteriores");
        builder.AddMarkupContent(161, "◀");
        builder.CloseElement();
        builder.AddMarkupContent(162, "\r\n\r\n                ");

        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "passe-track");
        builder.AddAttribute(165, "style", $"--passe-page-size: {PageSize};");
        builder.OpenElement(166, "div");
        builder.AddAttribute(167, "class", "passe-track__line");
        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "passe-track__line-fill");
        // The invariant culture keeps a dot as the decimal separator in the CSS width, e.g. 12.5%,
        // where pt-BR would write 12,5.
        builder.AddAttribute(170, "style", "width: " + PageProgressPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%;");
        builder.CloseElement();
        builder.CloseElement();
        // Only the milestones of the current page are drawn.
        for (int index = FirstTierIndex; index <= LastTierIndex; index++)
        {
            RenderTier(builder, Tiers[index]);
        }
        builder.CloseElement();
        builder.AddMarkupContent(220, "\r\n\r\n                ");

        builder.OpenElement(221, "button");
        builder.AddAttribute(222, "type", "button");
        builder.AddAttribute(223, "class", "passe-track-arrow");
        builder.AddAttribute(224, "disabled", _page >= PageCount - 1);
        builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
        builder.AddAttribute(226, "aria-label", "Próximos níveis");
        builder.AddAttribute(227, "title", "Próximos níveis");
        builder.AddMarkupContent(228, "▶");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTier(RenderTreeBuilder builder, Tier tier)
    {
        int level = tier.Level;
        // Reached means strictly passed, the same rule as ClaimableTiers. The milestone equal to
        // CurrentLevel is shown as current and cannot be claimed yet.
        bool reached = level < CurrentLevel;
        bool claimed = BattlePass.ClaimedTiers.Contains(level);
        string state = level == CurrentLevel ? "is-current"
            : reached && claimed ? "is-claimed"
            : reached ? "is-claimable" : "is-locked";
        bool premiumClaimed = BattlePass.PremiumClaimedTiers.Contains(level);
        // Premium availability ignores the free-track state, so the two tracks are claimed
        // independently.
        bool premiumClaimable = BattlePass.HasPremium && reached && !premiumClaimed;

        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "passe-tier " + state);

        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "passe-tier__reward passe-tier__reward--premium");
        if (tier.Premium is not null)
        {
            builder.OpenElement(175, "span");
            builder.AddAttribute(176, "class", "passe-tier__icon passe-tier__icon--premium");
            builder.AddContent(177, tier.Premium.Icon);
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n                                    ");
            builder.OpenElement(179, "span");
            builder.AddAttribute(180, "class", "passe-tier__label");
            builder.AddContent(181, tier.Premium.Label);
            builder.CloseElement();
            // Branch order on the premium side: a claim button, then "Resgatado", then a
            // premium-only notice for non-buyers, and last the unlock level for premium users who
            // have not reached it.
            if (premiumClaimable)
            {
                // Only the button whose level matches the pending claim shows the ellipsis and is
                // disabled.
                bool busy = _claimingPremiumTier == level;
                builder.OpenElement(182, "button");
                builder.AddAttribute(183, "type", "button");
                builder.AddAttribute(184, "class", "passe-tier__claim-btn passe-tier__claim-btn--premium");
                builder.AddAttribute(185, "disabled", busy);
                // level is a local of this call, so each lambda captures its own milestone.
                builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleClaimPremium(level)));
                builder.AddContent(187, busy ? "…" : "Resgatar");
                builder.CloseElement();
            }
            else if (BattlePass.HasPremium && premiumClaimed)
            {
                builder.AddMarkupContent(188, "<span class=\"passe-tier__estado is-feito\">✓ Resgatado</span>");
            }
            else if (!BattlePass.HasPremium)
            {
                builder.AddMarkupContent(189, "<span class=\"passe-tier__estado\">Só no Premium</span>");
            }
            else
            {
                builder.OpenElement(190, "span");
                builder.AddAttribute(191, "class", "passe-tier__estado");
                builder.AddMarkupContent(192, "Libera no nível ");
                builder.AddContent(193, level + 1);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(194, "\r\n\r\n                            ");

        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "passe-tier__node");
        // The centre node shows a check once the free reward is claimed, and the level number
        // otherwise.
        if (claimed)
        {
            builder.AddMarkupContent(197, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M4 12.5 9.5 18 20 6.5\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>");
        }
        else
        {
            builder.AddContent(198, level);
        }
        builder.CloseElement();
        builder.AddMarkupContent(199, "\r\n\r\n                            ");

        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "passe-tier__reward passe-tier__reward--free");
        if (tier.Free is not null)
        {
            builder.OpenElement(202, "span");
            builder.AddAttribute(203, "class", "passe-tier__icon");
            builder.AddContent(204, tier.Free.Icon);
            builder.CloseElement();
            builder.AddMarkupContent(205, "\r\n                                    ");
            builder.OpenElement(206, "span");
            builder.AddAttribute(207, "class", "passe-tier__label");
            builder.AddContent(208, tier.Free.Label);
            builder.CloseElement();
            // The free claim button follows the tier state, so it appears only for passed,
            // unclaimed milestones.
            if (state == "is-claimable")
            {
                bool busy = _claimingTier == level;
                builder.OpenElement(209, "button");
                builder.AddAttribute(210, "type", "button");
                builder.AddAttribute(211, "class", "passe-tier__claim-btn");
                builder.AddAttribute(212, "disabled", busy);
                builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleClaim(level)));
                builder.AddContent(214, busy ? "…" : "Resgatar");
                builder.CloseElement();
            }
            else if (claimed)
            {
                builder.AddMarkupContent(215, "<span class=\"passe-tier__estado is-feito\">✓ Resgatado</span>");
            }
            else
            {
                builder.OpenElement(216, "span");
                builder.AddAttribute(217, "class", "passe-tier__estado");
                builder.AddMarkupContent(218, "Libera no nível ");
                builder.AddContent(219, level + 1);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Battle-pass data is loaded once, after the first render; until it arrives the track header
    /// shows the placeholder.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await BattlePass.InitializeAsync(Auth);
        }
    }

    protected override void OnInitialized()
    {
        // Account changes go through HandleAccountChange so the page can be positioned once hours
        // arrive before re-rendering; the other two events only re-render. Dispose removes each
        // handler with the same delegate.
        Account.OnChange += HandleAccountChange;
        Checkin.OnChange += StateHasChanged;
        BattlePass.OnChange += StateHasChanged;
        // Covers the case where the account had already loaded before this page was created.
        TryInitPage();
    }

    private void HandleAccountChange()
    {
        TryInitPage();
        StateHasChanged();
    }

    // ---- Check-in diário ----

    private bool _checkinBusy;
    /// <summary>
    /// Null when there is no error. It is set from CheckInAsync's result and cleared when the next
    /// attempt starts.
    /// </summary>
    private string? _checkinError;

    /// <summary>
    /// Marks the button busy and renders before awaiting, so the click cannot be repeated while the
    /// request runs. A null result means success. Resetting the busy flag is rendered when the
    /// event callback completes.
    /// </summary>
    private async Task HandleCheckin()
    {
        _checkinError = null;
        _checkinBusy = true;
        StateHasChanged();
        _checkinError = await Checkin.CheckInAsync(Auth, Points);
        _checkinBusy = false;
    }

    // ---- Resgate de recompensas ---------------------------------------------------------
    private bool _comprando;

    /// <summary>
    /// Level whose claim is pending, or null. RenderTier compares it with each milestone to disable
    /// only that button.
    /// </summary>
    private int? _claimingTier;
    private int? _claimingPremiumTier;
    /// <summary>
    /// Keeps the claim-all button disabled across both batches.
    /// </summary>
    private bool _claimAllBusy;

    /// <summary>
    /// Records the pending level and renders the busy button before awaiting. The marker is cleared
    /// only if no other claim replaced it meanwhile, so a newer pending marker is not wiped. The
    /// toast shows the service's error, or a success message when the result is null.
    /// </summary>
    private async Task HandleClaim(int tier)
    {
        _claimingTier = tier;
        StateHasChanged();
        string? err = await BattlePass.ClaimAsync(Auth, tier);
        if (_claimingTier == tier) _claimingTier = null;
        await ShowToastAsync(err ?? $"Resgatado! Nível {tier} agora é seu.");
    }

    /// <summary>
    /// Premium counterpart of HandleClaim. It uses its own pending field, so free and premium
    /// claims on the same level are tracked apart.
    /// </summary>
    private async Task HandleClaimPremium(int tier)
    {
        _claimingPremiumTier = tier;
        StateHasChanged();
        string? err = await BattlePass.ClaimPremiumAsync(Auth, tier);
        if (_claimingPremiumTier == tier) _claimingPremiumTier = null;
        await ShowToastAsync(err ?? $"Resgatado! Nível {tier} premium agora é seu.");
    }

    private async Task HandleClaimAll()
    {
        // Both lists are taken before any await, so the count in the toast refers to what was
        // requested even after the service updates its claimed sets.
        List<int> freeTiers = ClaimableTiers;
        List<int> premiumTiers = PremiumClaimableTiers;
        int totalCount = freeTiers.Count + premiumTiers.Count;
        if (totalCount == 0) return;
        _claimAllBusy = true;
        StateHasChanged();
        int totalCredits = 0;
        string? err = null;
        if (freeTiers.Count > 0)
        {
            var (credits, e) = await BattlePass.ClaimAllAsync(Auth, freeTiers);
            totalCredits += credits;
            err ??= e;
        }
        // Premium claims are sent only if the free batch reported no error. On an error, the toast
        // shows that error instead of the count.
        if (err is null && premiumTiers.Count > 0)
        {
            var (credits, e) = await BattlePass.ClaimAllPremiumAsync(Auth, premiumTiers);
            totalCredits += credits;
            err ??= e;
        }
        _claimAllBusy = false;
        // Credits from both batches are summed. With zero credits, the message leaves out the
        // credits part.
        await ShowToastAsync(err ?? (totalCredits > 0
            ? $"🎁 {totalCount} recompensas resgatadas · +{totalCredits} créditos"
            : $"🎁 {totalCount} recompensas resgatadas"));
    }

    private async Task ComprarPremium()
    {
        _comprando = true;
        // Requests an order for "passe_premium". A non-null result is shown in the toast; null
        // shows nothing.
        var url = await Subs.CreateOrderAsync(Auth, "passe_premium");
        _comprando = false;
        if (url is not null) await ShowToastAsync(url);
    }

    private async Task FecharCheckout()
    {
        // Subscription state is refreshed before the battle pass is reinitialised, and the page
        // then re-renders.
        await Subs.RefreshAsync(Auth);
        await BattlePass.InitializeAsync(Auth);
        StateHasChanged();
    }

    // ---- Toast (confirmações genéricas desta página) ----

    private string? _toast;
    /// <summary>
    /// Token for the toast timer currently running; it is replaced on each new message.
    /// </summary>
    private CancellationTokenSource? _toastCts;

    private async Task ShowToastAsync(string message)
    {
        // Cancelling the previous timer stops it from clearing a newer message. A second toast 1 s
        // after the first still stays the full 2.8 s.
        _toastCts?.Cancel();
        _toastCts = new CancellationTokenSource();
        var token = _toastCts.Token;
        _toast = message;
        StateHasChanged();
        try
        {
            // Cancellation by a newer toast or by Dispose lands in the empty catch and leaves
            // _toast as it is.
            await Task.Delay(2800, token);
            _toast = null;
            StateHasChanged();
        }
        catch (TaskCanceledException) { }
    }

    public void Dispose()
    {
        // Removes exactly the handlers added in OnInitialized; otherwise the services would keep a
        // reference to this page.
        Account.OnChange -= HandleAccountChange;
        Checkin.OnChange -= StateHasChanged;
        BattlePass.OnChange -= StateHasChanged;
        // Cancelling a pending toast timer ends its delay, so it does not update the page after
        // disposal.
        _toastCts?.Cancel();
    }
}
