/*
 * Renders the casino hub: a header with the credit balance, one tab label, four game cards linking
 * to sub-pages, and a warning notice. StateHasChanged is attached to OnChange on the casino, wheel
 * and points services at initialization and detached in Dispose. After the first render, today's
 * slots summary is fetched and then the wheel status, one after the other. ComponentBase does not
 * re-render on its own after OnAfterRenderAsync, so the slots tag and the free-spin tag appear
 * only when those services raise OnChange. Crash and Mines are static cards with sample art and no
 * live data.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZenneLor.Shared.Pages
{
	[Route("/cassino")]
	public class Cassino : ComponentBase, IDisposable
	{
        [Inject] private PointsService Points { get; set; } = default!;
        [Inject] private SupabaseAuthService Auth { get; set; } = default!;
        [Inject] private WheelService Wheel { get; set; } = default!;
        [Inject] private CasinoService Casino { get; set; } = default!;

        /// <summary>
        /// pt-BR formatting puts a period between thousands, e.g. 2500 becomes "2.500".
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

        protected override void OnInitialized()
        {
            // All three subscriptions must match the removals in Dispose, or a service would keep
            // calling into a component that has left the page.
            Casino.OnChange += StateHasChanged;
            Wheel.OnChange += StateHasChanged;
            Points.OnChange += StateHasChanged;
        }

        // Resumo de hoje (caça-níquel) e status do giro de prêmio vêm do
        // servidor.
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Later renders, including those caused by OnChange, return here, so the fetch runs
            // once per component instance and cannot loop.
            if (!firstRender)
                return;

            // The wheel refresh starts only after the slots refresh has finished, because the two
            // calls are awaited in sequence.
            await Casino.RefreshTodayAsync(Auth);
            await Wheel.RefreshAsync(Auth);
        }

        public void Dispose()
        {
            Casino.OnChange -= StateHasChanged;
            Wheel.OnChange -= StateHasChanged;
            Points.OnChange -= StateHasChanged;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tasks-page");

            // The header uses sequence numbers 2–12, so this method continues at 13, and the card
            // helpers use 17–33 and 37–45.
            RenderHeader(builder);

            builder.AddMarkupContent(13, "\r\n\r\n    ");
            builder.AddMarkupContent(14, "<div class=\"casino-tabs\"><span class=\"casino-tabs__tab is-active\">Jogos</span></div>\r\n\r\n    ");

            // Card order in the grid is slots, crash, mines, wheel.
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "game-grid");
            RenderSlotsCard(builder);
            builder.AddMarkupContent(34, "\r\n\r\n        ");
            // The "2,41x" multiplier and the curve are fixed illustration, not a live value.
            builder.AddMarkupContent(35, "<a class=\"game-card\" href=\"/cassino/crash\"><span class=\"game-card__art game-card__art--crash\"><svg class=\"game-card__curve\" viewBox=\"0 0 100 60\" preserveAspectRatio=\"none\" aria-hidden=\"true\"><polyline points=\"0,58 20,54 38,46 52,36 64,25 74,15 82,6 88,2\"></polyline></svg>\r\n                <span class=\"game-card__multi\">2,41x</span></span>\r\n            <span class=\"game-card__body\"><span class=\"game-card__name\">Crash</span>\r\n                <span class=\"game-card__hint\">O multiplicador sobe até explodir · retire antes pra levar.</span></span></a>\r\n\r\n        ");
            builder.AddMarkupContent(36, "<a class=\"game-card\" href=\"/cassino/mines\"><span class=\"game-card__art game-card__art--mines\"><span class=\"game-card__mines\"><span class=\"game-card__tile is-safe\">💎</span>\r\n                    <span class=\"game-card__tile is-safe\">💎</span>\r\n                    <span class=\"game-card__tile\"></span>\r\n                    <span class=\"game-card__tile is-safe\">💎</span>\r\n                    <span class=\"game-card__tile is-boom\">💣</span>\r\n                    <span class=\"game-card__tile\"></span>\r\n                    <span class=\"game-card__tile\"></span>\r\n                    <span class=\"game-card__tile is-safe\">💎</span>\r\n                    <span class=\"game-card__tile\"></span></span></span>\r\n            <span class=\"game-card__body\"><span class=\"game-card__name\">Mines</span>\r\n                <span class=\"game-card__hint\">Abra as casas limpas · saia antes de achar uma bomba.</span></span></a>\r\n\r\n        ");
            RenderWheelCard(builder);
            builder.CloseElement();

            builder.AddMarkupContent(46, "\r\n\r\n    ");
            builder.AddMarkupContent(47, "<div class=\"casino-notice\">\r\n        Os créditos apostados no caça-níquel somem se você perder. Jogue por\r\n        diversão, não pra recuperar o que perdeu. O giro grátis da roleta de\r\n        prêmios não cobra nada.\r\n    </div>");

            builder.CloseElement();
        }

        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tasks-page__header");
            builder.AddMarkupContent(4, "<div><p class=\"empty-state__title\" style=\"margin: 0;\">Cassino</p>\r\n            <p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">\r\n                Clique no jogo pra entrar.\r\n            </p></div>");

            // Before the points service has loaded, the header shows only the title and hint, with
            // no balance pill.
            if (Points.HasLoaded)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "header__points");
                builder.AddMarkupContent(7, "<svg class=\"header__points-icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\r\n                    <path d=\"M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\r\n                ");
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "header__points-value");
                builder.AddContent(10, Points.Points.ToString("N0", PtBr));
                builder.CloseElement();
                builder.AddMarkupContent(11, "\r\n                ");
                builder.AddMarkupContent(12, "<span class=\"header__points-label\">créditos</span>");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderSlotsCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(17, "a");
            builder.AddAttribute(18, "class", "game-card");
            builder.AddAttribute(19, "href", "/cassino/slots");
            builder.AddMarkupContent(20, "<span class=\"game-card__art game-card__art--slots\"><span class=\"game-card__reels\"><span class=\"game-card__reel\">🍒</span>\r\n                    <span class=\"game-card__reel\">🍒</span>\r\n                    <span class=\"game-card__reel\">🔔</span></span>\r\n                <span class=\"game-card__payline\" aria-hidden=\"true\"></span></span>\r\n            ");

            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "game-card__body");
            builder.AddMarkupContent(23, "<span class=\"game-card__name\">Caça-níquel</span>\r\n                ");
            // The payout and bet range in this hint are fixed text and are not read from
            // CasinoService.
            builder.AddMarkupContent(24, "<span class=\"game-card__hint\">Três iguais pagam até 200x · aposta de 10 a 1.000.</span>");

            // Today stays null until the refresh fills it, and a day with zero rounds also hides
            // the tag.
            var today = Casino.Today;
            if (today != null && today.Rounds > 0)
            {
                // A net of zero counts as up and shows "+0" with is-up. A loss shows only the N0
                // minus sign, e.g. -150 shows as "-150" with is-down.
                var isUp = today.Net >= 0;
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "game-card__tag");
                builder.AddMarkupContent(27, "\r\n                        Hoje: ");
                builder.AddContent(28, today.Rounds);
                builder.AddMarkupContent(29, " rodada(s) ·\r\n                        ");
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", isUp ? "is-up" : "is-down");
                builder.AddContent(32, isUp ? "+" : "");
                builder.AddContent(33, today.Net.ToString("N0", PtBr));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderWheelCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(37, "a");
            builder.AddAttribute(38, "class", "game-card");
            builder.AddAttribute(39, "href", "/cassino/roleta");
            builder.AddMarkupContent(40, "<span class=\"game-card__art game-card__art--wheel\"><span class=\"game-card__wheel\" aria-hidden=\"true\"></span>\r\n                <span class=\"game-card__wheel-pin\" aria-hidden=\"true\"></span></span>\r\n            ");

            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "game-card__body");
            builder.AddMarkupContent(43, "<span class=\"game-card__name\">Roleta de prêmios</span>\r\n                ");
            // The prize range and spin rules in this hint are fixed text, not values read from
            // WheelService.
            builder.AddMarkupContent(44, "<span class=\"game-card__hint\">De 25 a 500 créditos · 1 giro grátis por dia + 1 a cada 24h assistidas.</span>");

            // Status is null before the wheel refresh completes, and the ready tag shows only when
            // PodeGratis is true.
            var status = Wheel.Status;
            if (status != null && status.PodeGratis)
            {
                builder.AddMarkupContent(45, "<span class=\"game-card__tag is-ready\">Giro grátis liberado</span>");
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
