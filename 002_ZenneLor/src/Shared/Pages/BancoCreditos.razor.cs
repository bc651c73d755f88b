/*
 * Renders the credits bank page as a hand-built Blazor render tree: a header, then, once the
 * points service reports it has loaded, the balance, two stat cards, the boost card, a summary
 * component and the full statement. StateHasChanged is attached to Points.OnChange at
 * initialization and detached in Dispose, so balance and statement repaint whenever that event
 * fires. The boost card keeps its state in fields (selected hours, busy flag, error and success
 * text). Button callbacks change those fields and the next render reads them back.
 * HandleBoostSubmit passes the auth service and the chosen hours to Points.BoostAsync and treats a
 * null reply as success. Numbers are formatted with pt-BR grouping.
 */
using ZenneLor.Models;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Pages
{
    [Route("/creditos")]
    public class BancoCreditos : ComponentBase, IDisposable
    {
        /// <summary>
        /// Kick and Twitch accounts are read only to pick the channel name shown in the boost card;
        /// they play no part in the boost request itself.
        /// </summary>
        [Inject] private KickAuthService KickAuth { get; set; } = default!;
        [Inject] private ITwitchConta Twitch { get; set; } = default!;
        [Inject] private PointsService Points { get; set; } = default!;
        [Inject] private SupabaseAuthService Auth { get; set; } = default!;

        /// <summary>
        /// Credits per boost hour, used only for display: the stat card, the hint text and the
        /// submit label. BoostAsync receives just the hours, so changing this value does not change
        /// what is sent.
        /// </summary>
        private const int BoostCostPerHour = 60;

        /// <summary>
        /// Array order is the order of the option buttons, and the first entry is the default
        /// selection.
        /// </summary>
        private static readonly int[] BoostHourOptions = new[] { 1, 3, 6 };
        private int _boostHours = BoostHourOptions[0];
        /// <summary>
        /// Both messages are cleared when a submit starts, and at most one of them is set once the
        /// request returns.
        /// </summary>
        private string? _boostError;
        private string? _boostSuccess;
        /// <summary>
        /// While true, the submit button is disabled and its label switches to a wait text, which
        /// blocks a second click during the await.
        /// </summary>
        private bool _boostBusy;

        protected override void OnInitialized()
        {
            // Must stay paired with the unsubscribe in Dispose; otherwise the service would keep a
            // reference to this component after it leaves the page.
            Points.OnChange += StateHasChanged;
        }

        /// <summary>
        /// Invoked through an EventCallback bound to this component, so ComponentBase renders once
        /// when the handler yields at the await, showing the busy state, and again when the task
        /// completes, showing the outcome.
        /// </summary>
        private async Task HandleBoostSubmit()
        {
            // Clearing both before the call removes the previous result as soon as the new request
            // starts.
            _boostError = null;
            _boostSuccess = null;
            _boostBusy = true;

            // Sends the hours selected at click time. The success message uses the same captured
            // value, so changing the option mid-request doesn't alter it.
            var boostHours = _boostHours;
            // The reply is a string: null means success and any other value is shown verbatim as
            // the error.
            var error = await Points.BoostAsync(Auth, boostHours);

            // The busy flag is reset before the result is examined, so the button is enabled again
            // on success and on error alike.
            _boostBusy = false;
            if (error == null)
                _boostSuccess = $"Canal impulsionado por {boostHours}h!";
            else
                _boostError = error;
        }

        public void Dispose()
        {
            // Removes the handler added in OnInitialized.
            Points.OnChange -= StateHasChanged;
        }

        /// <summary>
        /// pt-BR uses a period for thousands, so "N0" turns 12345 into "12.345" and -1500 into
        /// "-1.500".
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

        /// <summary>
        /// Sequence numbers are fixed literals per call site so the renderer can match frames
        /// between renders. The helper methods each own a separate range (4–14, 15–27, 28–62,
        /// 64–92), and the summary component takes 63.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "credits-page");
            builder.AddMarkupContent(2, "<div class=\"credits-page__header\"><p class=\"empty-state__title\" style=\"margin: 0;\">Banco de créditos</p>\n        <p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">\n            Seus créditos ganhos com o app aberto · acompanhe o extrato ou use pra impulsionar seu canal.\n        </p></div>");

            // Until the service reports it has loaded, only the header and a loading placeholder
            // appear, and none of the helpers run.
            if (Points.HasLoaded)
            {
                RenderBalance(builder);
                RenderStats(builder);
                RenderActions(builder);
                // The summary component is given no parameters and sits between the boost card and
                // the statement.
                builder.OpenComponent<ResumoCreditos>(63);
                builder.CloseComponent();
                RenderStatement(builder);
            }
            else
            {
                builder.AddMarkupContent(3, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
            }

            builder.CloseElement();
        }

        private void RenderBalance(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "credits-balance");
            builder.AddMarkupContent(6, "<svg class=\"credits-balance__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\n                <path d=\"M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\n            ");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "credits-balance__text");
            builder.AddMarkupContent(9, "<p class=\"credits-balance__label\">Seu saldo</p>\n                ");
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "credits-balance__value");
            // Shows the live balance from the points service; OnChange re-renders keep it current
            // after a boost or any other change.
            builder.AddContent(12, Points.Points.ToString("N0", PtBr));
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n                ");
            builder.AddMarkupContent(14, "<p class=\"credits-balance__hint\">Ganhe assistindo com o app aberto · use pra impulsionar seu canal</p>");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Static because it reads only the constant; the "+10" hourly rate and its hint are fixed
        /// markup and are not computed from any field.
        /// </summary>
        private static void RenderStats(RenderTreeBuilder builder)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "credits-stats");
            builder.AddMarkupContent(17, "<div class=\"credits-stat\"><div class=\"credits-stat__icon-badge credits-stat__icon-badge--green\"><svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\n                        <path d=\"M12 7v5l3.5 2\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\n                <p class=\"credits-stat__label\">Taxa por hora</p>\n                <p class=\"credits-stat__value\">+10</p>\n                <p class=\"credits-stat__hint\">por hora com 10 lives tocando no app (20 lives = o dobro)</p></div>\n            ");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "credits-stat");
            builder.AddMarkupContent(20, "<div class=\"credits-stat__icon-badge credits-stat__icon-badge--amber\"><svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M13 2 4 14h6l-1 8 9-12h-6l1-8Z\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\n                ");
            builder.AddMarkupContent(21, "<p class=\"credits-stat__label\">Custo do impulso</p>\n                ");
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "credits-stat__value");
            builder.AddContent(24, BoostCostPerHour);
            builder.AddContent(25, "/h");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n                ");
            builder.AddMarkupContent(27, "<p class=\"credits-stat__hint\">créditos por hora de destaque na grade</p>");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            // Outer wrapper and card are opened here and both are closed at the end of the method,
            // whichever branch runs.
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "credits-actions");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "credits-card");
            builder.AddMarkupContent(32, "<h2 class=\"credits-card__title\">Impulsionar live</h2>");

            // The member's channel: the linked Kick slug, else the Twitch login. With neither, only a
            // hint renders, and the boost form is never built.
            var slug = KickAuth.LinkedSlug ?? Twitch.Login;
            // Without any linked account, the card holds only the linking hint, and no option
            // buttons or submit button exist.
            if (slug == null)
            {
                builder.AddMarkupContent(33, "<p class=\"credits-card__hint\">Vincule sua conta da Kick pra poder impulsionar seu canal.</p>");
            }
            else
            {
                builder.OpenElement(34, "p");
                builder.AddAttribute(35, "class", "credits-card__hint");
                builder.AddMarkupContent(36, "\n                        Deixa ");
                builder.OpenElement(37, "strong");
                builder.AddContent(38, "@");
                builder.AddContent(39, slug);
                builder.CloseElement();
                builder.AddMarkupContent(40, " em destaque no topo da grade \"Ao vivo\" enquanto estiver ao vivo,\n                        por ");
                builder.AddContent(41, BoostCostPerHour);
                builder.AddMarkupContent(42, " créditos a cada hora.\n                    ");
                builder.CloseElement();

                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "boost-options");
                // Each option button writes its own value into _boostHours; the click callback
                // re-renders, moving the is-active class and updating the submit label.
                foreach (var hours in BoostHourOptions)
                {
                    // Each lambda captures its own value, so the "6 h" button always sets 6.
                    var optionHours = hours;
                    builder.OpenElement(45, "button");
                    builder.AddAttribute(46, "type", "button");
                    // When the option is not selected, the class string ends with a trailing
                    // space, which the browser ignores.
                    builder.AddAttribute(47, "class", "boost-option " + (_boostHours == optionHours ? "is-active" : ""));
                    builder.AddAttribute(48, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => { _boostHours = optionHours; }));
                    builder.AddContent(49, optionHours);
                    builder.AddMarkupContent(50, " h\n                            ");
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The cost shown is hours times the hourly constant: selecting 3 gives
                // "Impulsionar por 3h (180 créditos)", and 6 gives 360.
                var submitText = _boostBusy
                    ? "Aguarde…"
                    : $"Impulsionar por {_boostHours}h ({_boostHours * BoostCostPerHour} créditos)";
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "type", "button");
                builder.AddAttribute(53, "class", "kick-button credits-card__submit");
                // Blazor omits the disabled attribute when the value is false and writes it when
                // true.
                builder.AddAttribute(54, "disabled", _boostBusy);
                // The handler reads _boostHours at the moment of the click, not the value that was
                // current when this frame was built.
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBoostSubmit));
                builder.AddContent(56, submitText);
                builder.CloseElement();

                // An error and a success message never appear together, because each submit clears
                // both and then sets only one.
                if (_boostError != null)
                {
                    builder.OpenElement(57, "p");
                    builder.AddAttribute(58, "class", "auth-form__error");
                    builder.AddContent(59, _boostError);
                    builder.CloseElement();
                }

                if (_boostSuccess != null)
                {
                    builder.OpenElement(60, "p");
                    builder.AddAttribute(61, "class", "credits-card__success");
                    builder.AddContent(62, _boostSuccess);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderStatement(RenderTreeBuilder builder)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "credits-card");
            builder.AddMarkupContent(66, "<h2 class=\"credits-card__title\">Extrato completo</h2>");

            // An empty list shows a hint instead of an empty table.
            if (Points.Transactions.Count == 0)
            {
                builder.AddMarkupContent(67, "<p class=\"credits-card__hint\">Nenhuma movimentação ainda · os créditos aparecem aqui assim que você ganhar a primeira hora.</p>");
            }
            else
            {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "credits-table-wrap");
                builder.OpenElement(70, "table");
                builder.AddAttribute(71, "class", "credits-table");
                builder.AddMarkupContent(72, "<thead><tr><th>Quando</th>\n                                <th>Tipo</th>\n                                <th>Descrição</th>\n                                <th>Valor</th>\n                                <th>Saldo</th></tr></thead>\n                        ");
                builder.OpenElement(73, "tbody");

                // Rows appear in the order the service's list holds them; nothing here sorts or
                // filters.
                foreach (CreditTransaction transaction in Points.Transactions)
                {
                    // DescribeType maps each known type code to a Portuguese label and a badge
                    // color. Codes for spending (leilao_lance, transfer_out, boost_spend,
                    // task_payout) get amber and the rest get green. Both referral codes share one
                    // label, and an unknown code shows as its raw text with a green badge.
                    var (label, badgeClass) = DescribeType(transaction.Type);
                    // Zero counts as positive, so a 0 amount shows as "+0" in the positive style.
                    // Negatives get no prefix because N0 already adds the minus sign, e.g. -60
                    // shows as "-60".
                    var isPositive = transaction.Amount >= 0;

                    builder.OpenElement(74, "tr");

                    builder.OpenElement(75, "td");
                    // Converted with ToLocalTime and shown without a year, e.g. "05/03 14:07", so
                    // entries from different years look alike.
                    builder.AddContent(76, transaction.CreatedAt.ToLocalTime().ToString("dd/MM HH:mm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(77, "\n                                    ");

                    builder.OpenElement(78, "td");
                    builder.OpenElement(79, "span");
                    builder.AddAttribute(80, "class", "credits-badge " + badgeClass);
                    builder.AddContent(81, label);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(82, "\n                                    ");

                    builder.OpenElement(83, "td");
                    builder.AddContent(84, transaction.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(85, "\n                                    ");

                    builder.OpenElement(86, "td");
                    builder.AddAttribute(87, "class", isPositive ? "credits-table__amount--positive" : "credits-table__amount--negative");
                    builder.AddContent(88, isPositive ? "+" : "");
                    builder.AddContent(89, transaction.Amount.ToString("N0", PtBr));
                    builder.CloseElement();
                    builder.AddMarkupContent(90, "\n                                    ");

                    builder.OpenElement(91, "td");
                    // The balance after each entry is shown as stored and is not recomputed from
                    // the amounts.
                    builder.AddContent(92, transaction.BalanceAfter.ToString("N0", PtBr));
                    builder.CloseElement();

                    builder.CloseElement();
                }

                // These three calls close tbody, table and the scroll wrapper, in that order.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the statement card opened at the top of the method, for both the empty and
            // the table branch.
            builder.CloseElement();
        }

        // Tipos novos caem no default mostrando o tipo cru.
        public static (string Label, string BadgeClass) DescribeType(string type) => type switch
        {
            "plan_bonus" => ("Bônus do plano", "credits-badge--green"),
            "ranking_premio" => ("Prêmio do ranking", "credits-badge--green"),
            "leilao_lance" => ("Lance no leilão", "credits-badge--amber"),
            "leilao_devolucao" => ("Lance devolvido", "credits-badge--green"),
            "hourly_credit" => ("Hora online", "credits-badge--green"),
            "transfer_in" => ("Transferência recebida", "credits-badge--green"),
            "transfer_out" => ("Transferência enviada", "credits-badge--amber"),
            "boost_spend" => ("Impulso", "credits-badge--amber"),
            "admin_grant" => ("Ajuste do admin", "credits-badge--green"),
            "credit_purchase" => ("Compra de créditos", "credits-badge--green"),
            "gift_code" => ("Código resgatado", "credits-badge--green"),
            "invite_bonus" => ("Bônus de convite", "credits-badge--green"),
            "chat_help" => ("Ajuda no chat", "credits-badge--green"),
            "chat_event" => ("Invasão de chat", "credits-badge--green"),
            "daily_checkin" => ("Check-in", "credits-badge--green"),
            "free_task" => ("Tarefa grátis", "credits-badge--green"),
            "battle_pass_reward" => ("Passe de Batalha", "credits-badge--green"),
            "task_reward" => ("Tarefa concluída", "credits-badge--green"),
            "task_payout" => ("Tarefa paga", "credits-badge--amber"),
            "referral_join" or "referral_milestone" => ("Indicação", "credits-badge--green"),
            _ => (type, "credits-badge--green"),
        };
    }
}
