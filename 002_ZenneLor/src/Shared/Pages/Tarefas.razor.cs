/*
 * Renders the tasks page as a Blazor component built directly with RenderTreeBuilder. It shows a
 * header with a toggle for the creation form. Once TasksService reports it has loaded, it adds the
 * form, four stat tiles, a tab bar, and either the filtered list of available tasks or a table of
 * the user's own tasks. All task and credit data comes from the injected services; the component
 * keeps only UI state such as raw form text, the selected tab and filter, and per-card busy and
 * error markers. OnInitializedAsync subscribes StateHasChanged to the service's OnChange before
 * loading, and Dispose removes it. Accepting a task takes two steps: opening the channel link
 * marks the card, which then offers a confirm button that calls AcceptAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZenneLor.Models;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Pages
{
    /// <summary>
    /// Routable page component; it implements IDisposable only so it can detach its handler from
    /// TasksService.OnChange when the component is torn down.
    /// </summary>
    [Route("/tarefas")]
    public class Tarefas : ComponentBase, IDisposable
    {
        /// <summary>
        /// Shared culture used only to format the credit balance, so grouping follows pt-BR rules
        /// (12345 becomes "12.345") whatever the server or browser culture is.
        /// </summary>
        private static readonly CultureInfo PtBr = new("pt-BR");

        /// <summary>
        /// Form fields hold the raw input text rather than numbers, so partial or empty input is
        /// kept as typed. They are parsed only in HandleCreateSubmit, and these strings are the
        /// initial values shown in the inputs.
        /// </summary>
        private string _reward = "40";
        private string _maxSlots = "4";
        private string _durationHours = "24";
        /// <summary>
        /// Ids of available tasks whose channel link was clicked in this component instance. A card
        /// whose id is here shows the confirm button instead of the link. The set lives only as
        /// long as the component and is never cleared.
        /// </summary>
        private readonly HashSet<long> _abertas = new();

        private enum Tab { Available, Mine }
        private Tab _tab = Tab.Available;
        /// <summary>
        /// Requirement filter for the available list; null means no filter, and only Subscribe
        /// versus not-Subscribe is distinguished when filtering.
        /// </summary>
        private TaskRequirement? _tipo;

        /// <summary>
        /// Whether the creation form is visible; toggled by the header button and cleared after a
        /// successful create.
        /// </summary>
        private bool _showCreateForm;
        private TaskRequirement _createRequirement = TaskRequirement.Follow;
        private string? _createError;
        private bool _createBusy;
        /// <summary>
        /// Only one card can show the busy state at a time, because a single nullable id is kept
        /// rather than a set.
        /// </summary>
        private long? _acceptBusyId;
        /// <summary>
        /// The accept error is shown only on the card whose id matches _acceptErrorId, so a message
        /// from one card never appears on another.
        /// </summary>
        private long? _acceptErrorId;
        private string? _acceptError;

        [Inject] private TasksService Tasks { get; set; } = default!;
        [Inject] private KickAuthService KickAuth { get; set; } = default!;
        [Inject] private PointsService Points { get; set; } = default!;
        [Inject] private SupabaseAuthService Auth { get; set; } = default!;

        /// <summary>
        /// Sequence numbers are hard-coded per source position and each helper uses its own range
        /// (create form 11–81, stats 82–116, tabs 117–129, available list 130–159, card 160–223,
        /// own tasks 224–252). Keep them unique and stable when editing, because the renderer diffs
        /// frames by these numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tasks-page");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tasks-page__header");
            builder.AddMarkupContent(4, "<div><p class=\"empty-state__title\" style=\"margin: 0;\">Tarefas</p>\r\n            <p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">\r\n                Crie tarefas para a comunidade ou complete tarefas de outros streamers e ganhe créditos.\r\n            </p></div>\r\n        ");
            // Toggling only flips _showCreateForm. Because the callback is created with this as
            // receiver, the component re-renders after the click and the form appears or
            // disappears.
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "tasks-create-toggle");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showCreateForm = !_showCreateForm; }));
            builder.AddMarkupContent(9, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><rect x=\"4\" y=\"4\" width=\"16\" height=\"16\" rx=\"2\" stroke=\"currentColor\" stroke-width=\"2\"></rect>\r\n                <path d=\"M8 12l2.5 2.5L16 9\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\r\n            Criar tarefa\r\n        ");
            builder.CloseElement();
            builder.CloseElement();

            // Until the service has loaded, only the header and a loading message render. A
            // toggled form stays hidden but keeps its state, and shows up once loading finishes.
            if (!Tasks.HasLoaded)
            {
                builder.AddMarkupContent(10, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando…</p></div>");
            }
            else
            {
                // The form is drawn above the stats and tabs, so it is visible regardless of which
                // tab is selected.
                if (_showCreateForm)
                {
                    BuildCreateForm(builder);
                }

                BuildStats(builder);

                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "tasks-tabs");
                builder.OpenElement(119, "button");
                builder.AddAttribute(120, "type", "button");
                // The active tab gets the is-active class; the other keeps a trailing space with
                // no extra class, which is harmless in a class list.
                builder.AddAttribute(121, "class", "tasks-tab " + (_tab == Tab.Available ? "is-active" : ""));
                builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = Tab.Available; }));
                builder.AddMarkupContent(123, "\r\n                Disponíveis\r\n            ");
                builder.CloseElement();
                builder.AddMarkupContent(124, "\r\n            ");
                builder.OpenElement(125, "button");
                builder.AddAttribute(126, "type", "button");
                builder.AddAttribute(127, "class", "tasks-tab " + (_tab == Tab.Mine ? "is-active" : ""));
                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = Tab.Mine; }));
                builder.AddMarkupContent(129, "\r\n                Minhas tarefas\r\n            ");
                builder.CloseElement();
                builder.CloseElement();

                // Only one of the two views is built per render, so the list or table that is not
                // selected produces no markup at all.
                if (_tab == Tab.Available)
                {
                    BuildAvailable(builder);
                }
                else
                {
                    BuildMine(builder);
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Builds the creation card. Without a linked Kick account it renders only a hint.
        /// Otherwise it renders a description, the Follow/Subscribe picker, three number inputs and
        /// the submit button, plus any error left by the last submit.
        /// </summary>
        private void BuildCreateForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "credits-card");
            builder.AddMarkupContent(13, "<h2 class=\"credits-card__title\">Nova tarefa</h2>");

            // Creating requires a linked Kick account, because the task is always for the user's
            // own LinkedSlug channel; no input for another channel exists.
            if (KickAuth.LinkedSlug == null)
            {
                builder.AddMarkupContent(14, "<p class=\"credits-card__hint\">Vincule sua conta da Kick (em Minha conta) pra poder criar uma tarefa.</p>");
            }
            else
            {
                // Computed once per render, so the description text and the picker highlight
                // always agree with _createRequirement.
                var isSubscribe = _createRequirement == TaskRequirement.Subscribe;

                builder.OpenElement(15, "p");
                builder.AddAttribute(16, "class", "credits-card__hint");
                builder.AddMarkupContent(17, "\r\n                        Oferece créditos pra quem ");
                builder.AddContent(18, isSubscribe ? "se inscrever em" : "seguir");
                builder.AddContent(19, " ");
                builder.OpenElement(20, "strong");
                builder.AddContent(21, "@");
                builder.AddContent(22, KickAuth.LinkedSlug);
                builder.CloseElement();
                builder.AddMarkupContent(23, " na Kick. Você paga o valor combinado assim que alguém completar · não é cobrado na hora de criar.\r\n                    ");
                builder.CloseElement();

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "tasks-type-picker");
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                // The Follow option tests for Follow explicitly, while the Subscribe option uses
                // isSubscribe. With the two values the picker offers, exactly one button is
                // highlighted.
                builder.AddAttribute(28, "class", "tasks-type-option " + (_createRequirement == TaskRequirement.Follow ? "is-active" : ""));
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _createRequirement = TaskRequirement.Follow; }));
                builder.AddMarkupContent(30, "\r\n                            Seguir\r\n                        ");
                builder.CloseElement();
                builder.AddMarkupContent(31, "\r\n                        ");
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "tasks-type-option " + (isSubscribe ? "is-active" : ""));
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _createRequirement = TaskRequirement.Subscribe; }));
                builder.AddMarkupContent(36, "\r\n                            Inscrever-se\r\n                        ");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(37, "form");
                builder.AddAttribute(38, "class", "tasks-create-form");
                // Submission goes through HandleCreateSubmit, and preventDefault stops the
                // browser's native form submit so the page does not reload or navigate.
                builder.AddAttribute(39, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleCreateSubmit));
                builder.AddEventPreventDefaultAttribute(40, "onsubmit", true);

                builder.OpenElement(41, "label");
                builder.AddAttribute(42, "class", "auth-form__label");
                builder.AddMarkupContent(43, "\r\n                            Créditos por conclusão\r\n                            ");
                builder.OpenElement(44, "input");
                builder.AddAttribute(45, "class", "auth-form__input");
                builder.AddAttribute(46, "type", "number");
                builder.AddAttribute(47, "min", "1");
                builder.AddAttribute(48, "max", "1000");
                builder.AddAttribute(49, "value", _reward);
                // oninput updates the field on every keystroke, and a null value becomes an empty
                // string, which later fails int.TryParse and produces the validation message.
                builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _reward = e.Value?.ToString() ?? string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(51, "\r\n                        ");

                builder.OpenElement(52, "label");
                builder.AddAttribute(53, "class", "auth-form__label");
                builder.AddMarkupContent(54, "\r\n                            Vagas\r\n                            ");
                builder.OpenElement(55, "input");
                builder.AddAttribute(56, "class", "auth-form__input");
                builder.AddAttribute(57, "type", "number");
                builder.AddAttribute(58, "min", "1");
                builder.AddAttribute(59, "max", "50");
                builder.AddAttribute(60, "value", _maxSlots);
                builder.AddAttribute(61, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _maxSlots = e.Value?.ToString() ?? string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(62, "\r\n                        ");

                builder.OpenElement(63, "label");
                builder.AddAttribute(64, "class", "auth-form__label");
                builder.AddMarkupContent(65, "\r\n                            Duração (horas)\r\n                            ");
                builder.OpenElement(66, "input");
                builder.AddAttribute(67, "class", "auth-form__input");
                builder.AddAttribute(68, "type", "number");
                builder.AddAttribute(69, "min", "1");
                builder.AddAttribute(70, "max", "168");
                builder.AddAttribute(71, "value", _durationHours);
                builder.AddAttribute(72, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _durationHours = e.Value?.ToString() ?? string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(73, "\r\n                        ");

                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "type", "submit");
                builder.AddAttribute(76, "class", "kick-button credits-card__submit tasks-create-form__submit");
                // A boolean disabled attribute is emitted only when true, so the button is
                // disabled just while CreateAsync is running, which blocks double submits.
                builder.AddAttribute(77, "disabled", _createBusy);
                builder.AddContent(78, _createBusy ? "Aguarde…" : "Publicar tarefa");
                builder.CloseElement();
                builder.CloseElement();

                // Set by HandleCreateSubmit either from a parse failure or from the error string
                // returned by CreateAsync; cleared at the start of each submit.
                if (_createError != null)
                {
                    builder.OpenElement(79, "p");
                    builder.AddAttribute(80, "class", "auth-form__error");
                    builder.AddContent(81, _createError);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Four stat tiles read straight from the services on each render: available count, credit
        /// balance, active slots as taken/total, and completed count.
        /// </summary>
        private void BuildStats(RenderTreeBuilder builder)
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "tasks-stats");

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "credits-stat");
            builder.AddMarkupContent(86, "<div class=\"credits-stat__icon-badge credits-stat__icon-badge--green\"><svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><rect x=\"4\" y=\"4\" width=\"16\" height=\"16\" rx=\"2\" stroke=\"currentColor\" stroke-width=\"2\"></rect>\r\n                        <path d=\"M8 12l2.5 2.5L16 9\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n                ");
            builder.AddMarkupContent(87, "<p class=\"credits-stat__label\">Disponíveis</p>\r\n                ");
            builder.OpenElement(88, "p");
            builder.AddAttribute(89, "class", "credits-stat__value");
            // This counts every available task, not just those that pass the current type filter.
            builder.AddContent(90, Tasks.Available.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(91, "\r\n            ");

            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "credits-stat");
            builder.AddMarkupContent(94, "<div class=\"credits-stat__icon-badge credits-stat__icon-badge--amber\"><svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\r\n                        <path d=\"M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n                ");
            builder.AddMarkupContent(95, "<p class=\"credits-stat__label\">Seus créditos</p>\r\n                ");
            builder.OpenElement(96, "p");
            builder.AddAttribute(97, "class", "credits-stat__value");
            // N0 means no decimals with group separators, using the pt-BR culture defined above.
            builder.AddContent(98, Points.Points.ToString("N0", PtBr));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n            ");

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "credits-stat");
            builder.AddMarkupContent(102, "<div class=\"credits-stat__icon-badge credits-stat__icon-badge--purple\"><svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"9\" cy=\"8\" r=\"3\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\r\n                        <circle cx=\"17\" cy=\"9\" r=\"2.4\" stroke=\"currentColor\" stroke-width=\"2\"></circle>\r\n                        <path d=\"M3 19c0-3 2.5-5 6-5s6 2 6 5M15.5 14.3c2.6.3 4.5 2 4.5 4.7\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg></div>\r\n                ");
            builder.AddMarkupContent(103, "<p class=\"credits-stat__label\">Tarefas ativas</p>\r\n                ");
            builder.OpenElement(104, "p");
            builder.AddAttribute(105, "class", "credits-stat__value");
            builder.AddContent(106, Tasks.ActiveSlotsTaken);
            builder.AddContent(107, "/");
            builder.AddContent(108, Tasks.ActiveSlotsTotal);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n            ");

            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "credits-stat");
            builder.AddMarkupContent(112, "<div class=\"credits-stat__icon-badge credits-stat__icon-badge--green\"><svg class=\"credits-stat__icon\" viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M4 12.5 9.5 18 20 6.5\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\r\n                ");
            builder.AddMarkupContent(113, "<p class=\"credits-stat__label\">Concluídas por você</p>\r\n                ");
            builder.OpenElement(114, "p");
            builder.AddAttribute(115, "class", "credits-stat__value");
            builder.AddContent(116, Tasks.CompletedCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Shows an empty state when nothing is available. Otherwise it renders three filter
        /// buttons with counts, then the cards that match _tipo, ordered by reward.
        /// </summary>
        private void BuildAvailable(RenderTreeBuilder builder)
        {
            if (Tasks.Available.Count == 0)
            {
                builder.AddMarkupContent(130, "<div class=\"empty-state\"><p class=\"empty-state__title\">Nenhuma tarefa disponível agora</p>\r\n                    <p class=\"empty-state__hint\">Volte mais tarde · novas tarefas aparecem aqui assim que alguém publicar.</p></div>");
                return;
            }

            // Any requirement other than Subscribe counts as follow, and subscribeCount is the
            // remainder, so the two counts always add up to the Todas total.
            var followCount = Tasks.Available.Count(t => t.Requirement != TaskRequirement.Subscribe);
            var subscribeCount = Tasks.Available.Count - followCount;
            // The filter compares "is Subscribe" on both sides, matching how the counts are split.
            // Sorting is highest reward first, with ties broken by the earliest ExpiresAt. For
            // example, rewards 30 (expires in 5h), 50 and 30 (expires in 2h) give the order 50,
            // 30/2h, 30/5h.
            var visible = Tasks.Available
                .Where(t => !_tipo.HasValue || (_tipo == TaskRequirement.Subscribe) == (t.Requirement == TaskRequirement.Subscribe))
                .OrderByDescending(t => t.Reward)
                .ThenBy(t => t.ExpiresAt)
                .ToList();
            // The best-payment badge only makes sense when there is something to compare. With
            // zero or one visible card, int.MaxValue keeps every card unflagged. With more, every
            // card tied at the top reward is flagged: rewards 50, 50 and 30 mark the first two.
            var bestReward = visible.Count > 1 ? visible[0].Reward : int.MaxValue;

            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "tasks-filtro");
            builder.OpenElement(133, "button");
            builder.AddAttribute(134, "type", "button");
            builder.AddAttribute(135, "class", "tasks-filtro__opcao " + (!_tipo.HasValue ? "is-active" : ""));
            // Clicking a filter only sets _tipo; counts and the visible list are recomputed on the
            // next render.
            builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tipo = null; }));
            builder.AddContent(137, "Todas (");
            builder.AddContent(138, Tasks.Available.Count);
            builder.AddContent(139, ")");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n                    ");
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "type", "button");
            builder.AddAttribute(143, "class", "tasks-filtro__opcao " + (_tipo == TaskRequirement.Follow ? "is-active" : ""));
            builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tipo = TaskRequirement.Follow; }));
            builder.AddContent(145, "Seguir (");
            builder.AddContent(146, followCount);
            builder.AddContent(147, ")");
            builder.CloseElement();
            builder.AddMarkupContent(148, "\r\n                    ");
            builder.OpenElement(149, "button");
            builder.AddAttribute(150, "type", "button");
            builder.AddAttribute(151, "class", "tasks-filtro__opcao " + (_tipo == TaskRequirement.Subscribe ? "is-active" : ""));
            builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tipo = TaskRequirement.Subscribe; }));
            builder.AddMarkupContent(153, "Inscrição (");
            builder.AddContent(154, subscribeCount);
            builder.AddContent(155, ")");
            builder.CloseElement();
            builder.AddMarkupContent(156, "\r\n                    ");
            builder.AddMarkupContent(157, "<span class=\"tasks-filtro__dica\">do que paga mais para o que paga menos</span>");
            builder.CloseElement();

            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "tasks-list");
            foreach (var task in visible)
            {
                // Compared with >= against the top reward, so ties with the first card also get
                // the badge.
                BuildTaskCard(builder, task, task.Reward >= bestReward);
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Draws one available-task card: badge if best, creator avatar or initial, channel and
        /// type label, reward, slots and time left. It then shows either the open-channel link or
        /// the confirm button depending on _abertas, and finally this card's accept error if any.
        /// </summary>
        private void BuildTaskCard(RenderTreeBuilder builder, AvailableTask task, bool isBest)
        {
            var isSubscribe = task.Requirement == TaskRequirement.Subscribe;

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "task-card " + (isBest ? "task-card--melhor" : ""));
            if (isBest)
            {
                builder.AddMarkupContent(162, "<span class=\"task-card__selo\">Melhor pagamento</span>");
            }

            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "task-card__header");
            // Without an avatar URL, a placeholder shows the first letter of KickSlug in upper
            // case.
            if (task.CreatorAvatarUrl != null)
            {
                builder.OpenElement(165, "img");
                builder.AddAttribute(166, "class", "task-card__avatar");
                builder.AddAttribute(167, "src", task.CreatorAvatarUrl);
                builder.AddAttribute(168, "alt");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(169, "div");
                builder.AddAttribute(170, "class", "task-card__avatar task-card__avatar--placeholder");
                builder.AddContent(171, task.KickSlug.Substring(0, 1).ToUpperInvariant());
                builder.CloseElement();
            }
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "task-card__identity");
            builder.AddMarkupContent(174, "<span class=\"task-card__kick-icon\">K</span>\r\n                                    ");
            builder.OpenElement(175, "span");
            builder.AddContent(176, "@");
            builder.AddContent(177, task.KickSlug);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n                                ");
            builder.OpenElement(179, "span");
            builder.AddAttribute(180, "class", "task-card__type " + (isSubscribe ? "task-card__type--sub" : ""));
            // The type label comes from TaskKinds.Label, while the sub styling depends only on
            // whether the requirement is Subscribe.
            builder.AddContent(181, TaskKinds.Label(task.Requirement));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(182, "\r\n\r\n                            ");

            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "class", "task-card__meta");
            builder.OpenElement(185, "span");
            builder.AddMarkupContent(186, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle><path d=\"M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\r\n                                    ");
            builder.AddContent(187, task.Reward);
            builder.AddMarkupContent(188, " créditos\r\n                                ");
            builder.CloseElement();
            builder.AddMarkupContent(189, "\r\n                                ");
            builder.OpenElement(190, "span");
            builder.AddMarkupContent(191, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"9\" cy=\"8\" r=\"3\" stroke=\"currentColor\" stroke-width=\"2\"></circle><circle cx=\"17\" cy=\"9\" r=\"2.4\" stroke=\"currentColor\" stroke-width=\"2\"></circle><path d=\"M3 19c0-3 2.5-5 6-5s6 2 6 5\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"></path></svg>\r\n                                    ");
            builder.AddContent(192, task.SlotsLeft);
            builder.AddMarkupContent(193, " vagas\r\n                                ");
            builder.CloseElement();
            builder.AddMarkupContent(194, "\r\n                                ");
            builder.OpenElement(195, "span");
            builder.AddMarkupContent(196, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\" stroke=\"currentColor\" stroke-width=\"2\"></circle><path d=\"M12 7v5l3.5 2\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\r\n                                    ");
            // Time left is computed at render time from the current clock. It changes only when
            // the component re-renders, since nothing here schedules a refresh.
            builder.AddContent(197, FormatTimeLeft(task.ExpiresAt));
            builder.CloseElement();
            builder.CloseElement();

            // First stage: the link opens the channel in a new tab, and its onclick marks the
            // card. The click does not prevent the default, so the navigation still happens while
            // MarcarAberta runs, and the next render swaps in the confirm button.
            if (!_abertas.Contains(task.Id))
            {
                builder.OpenElement(198, "a");
                builder.AddAttribute(199, "class", "task-card__accept task-card__accept--link");
                builder.AddAttribute(200, "href", CanalUrl(task));
                builder.AddAttribute(201, "target", "_blank");
                // The new tab is opened with rel=noopener, so it gets no window.opener reference
                // back to this page.
                builder.AddAttribute(202, "rel", "noopener");
                builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarcarAberta(task)));
                builder.AddContent(204, isSubscribe ? $"Inscrever-se e ganhar {task.Reward} créditos" : $"Seguir e ganhar {task.Reward} créditos");
                builder.CloseElement();
                builder.AddMarkupContent(205, "<p class=\"task-card__note\">\r\n                                    Abre o canal numa aba nova · os créditos entram depois que a Kick avisar.\r\n                                </p>");
            }
            else
            {
                // Second stage: only the card whose id matches _acceptBusyId shows the busy label
                // and is disabled; other cards stay clickable.
                var isBusy = _acceptBusyId == task.Id;

                builder.OpenElement(206, "button");
                builder.AddAttribute(207, "type", "button");
                builder.AddAttribute(208, "class", "task-card__accept");
                builder.AddAttribute(209, "disabled", isBusy);
                builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleAccept(task)));
                builder.AddContent(211, isBusy ? "Conferindo com a Kick…" : isSubscribe ? "Já me inscrevi · confirmar" : "Já segui · confirmar");
                builder.CloseElement();
                builder.OpenElement(212, "p");
                builder.AddAttribute(213, "class", "task-card__note");
                builder.AddMarkupContent(214, "\r\n                                    Use a conta da Kick ligada ao ZenneLor.\r\n                                    ");
                builder.OpenElement(215, "a");
                builder.AddAttribute(216, "class", "auth-form__forgot");
                // The same channel URL is offered again here, so the user can reopen the channel
                // after the first link has been replaced.
                builder.AddAttribute(217, "href", CanalUrl(task));
                builder.AddAttribute(218, "target", "_blank");
                builder.AddAttribute(219, "rel", "noopener");
                builder.AddContent(220, "Abrir o canal de novo");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_acceptErrorId == task.Id && _acceptError != null)
            {
                builder.OpenElement(221, "p");
                builder.AddAttribute(222, "class", "auth-form__error");
                builder.AddContent(223, _acceptError);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Lists the user's own tasks in a table in the order the service provides, with type,
        /// reward, slots filled as taken/max, and a status badge; an empty list shows an empty
        /// state instead.
        /// </summary>
        private void BuildMine(RenderTreeBuilder builder)
        {
            if (Tasks.Mine.Count == 0)
            {
                builder.AddMarkupContent(224, "<div class=\"empty-state\"><p class=\"empty-state__title\">Você ainda não criou nenhuma tarefa</p>\r\n                    <p class=\"empty-state__hint\">Clique em \"Criar tarefa\" pra oferecer créditos por quem seguir seu canal.</p></div>");
                return;
            }

            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "credits-table-wrap");
            builder.OpenElement(227, "table");
            builder.AddAttribute(228, "class", "credits-table");
            builder.AddMarkupContent(229, "<thead><tr><th>Tarefa</th>\r\n                                <th>Recompensa</th>\r\n                                <th>Vagas preenchidas</th>\r\n                                <th>Status</th></tr></thead>\r\n                        ");
            builder.OpenElement(230, "tbody");
            foreach (MyTask mine in Tasks.Mine)
            {
                builder.OpenElement(231, "tr");

                builder.OpenElement(232, "td");
                builder.OpenElement(233, "span");
                builder.AddAttribute(234, "class", "task-card__type " + (mine.Requirement == TaskRequirement.Subscribe ? "task-card__type--sub" : ""));
                builder.AddContent(235, TaskKinds.Label(mine.Requirement));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(236, "\r\n                                    ");

                builder.OpenElement(237, "td");
                builder.AddContent(238, mine.Reward);
                builder.AddMarkupContent(239, " créditos");
                builder.CloseElement();
                builder.AddMarkupContent(240, "\r\n                                    ");

                builder.OpenElement(241, "td");
                builder.AddContent(242, mine.SlotsTaken);
                builder.AddContent(243, "/");
                builder.AddContent(244, mine.MaxSlots);
                builder.CloseElement();
                builder.AddMarkupContent(245, "\r\n                                    ");

                builder.OpenElement(246, "td");
                // Full is checked before expired, so a task whose slots all filled shows as
                // complete even after its expiry has passed. The remaining-time badge appears only
                // when it is neither full nor expired.
                if (mine.IsFull)
                {
                    builder.AddMarkupContent(247, "<span class=\"credits-badge credits-badge--green\">Completa</span>");
                }
                else if (mine.IsExpired)
                {
                    builder.AddMarkupContent(248, "<span class=\"credits-badge credits-badge--amber\">Expirada</span>");
                }
                else
                {
                    builder.OpenElement(249, "span");
                    builder.AddAttribute(250, "class", "credits-badge credits-badge--purple");
                    builder.AddContent(251, FormatTimeLeft(mine.ExpiresAt));
                    builder.AddContent(252, " restantes");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The handler is attached before InitializeAsync runs, so any OnChange raised during
        /// loading already triggers a re-render, for example when HasLoaded turns true.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            Tasks.OnChange += StateHasChanged;
            await Tasks.InitializeAsync(Auth);
        }

        /// <summary>
        /// Returns "expirado" once the time is up. With a day or more left it shows whole days and
        /// the hour remainder; otherwise it shows whole hours and minutes. For example, 1 day 5h
        /// 30m gives "1d 5h", and 3h 20m gives "3h 20m". DateTimeOffset subtraction compares
        /// absolute instants, so the offset of expiresAt does not matter.
        /// </summary>
        private static string FormatTimeLeft(DateTimeOffset expiresAt)
        {
            var left = expiresAt - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero) return "expirado";
            if (left.TotalDays >= 1) return $"{(int)left.TotalDays}d {left.Hours}h";
            return $"{(int)left.TotalHours}h {left.Minutes}m";
        }

        /// <summary>
        /// Parses the three raw inputs, then calls CreateAsync with them and the selected
        /// requirement. A null result means success: the form closes and the view switches to the
        /// user's own tasks, while the inputs keep their text for the next task.
        /// </summary>
        private async Task HandleCreateSubmit()
        {
            _createError = null;
            // The checks short-circuit, so the first unparsable field stops validation. Empty or
            // non-integer text in any field yields the same single message without calling the
            // service.
            if (!int.TryParse(_reward, out var reward)
                || !int.TryParse(_maxSlots, out var maxSlots)
                || !int.TryParse(_durationHours, out var durationHours))
            {
                _createError = "Preencha todos os campos com números válidos.";
                return;
            }

            // The busy flag is set before the await. The event callback re-renders when the
            // handler first yields, so the button shows the waiting label and is disabled during
            // the call.
            _createBusy = true;
            var error = await Tasks.CreateAsync(Auth, reward, maxSlots, durationHours, _createRequirement);
            _createBusy = false;

            if (error == null)
            {
                _showCreateForm = false;
                _tab = Tab.Mine;
            }
            else
            {
                _createError = error;
            }
        }

        /// <summary>
        /// EscapeDataString encodes the slug as a single path segment, so characters like spaces or
        /// slashes cannot change the URL's path; a slug "a b" becomes "a%20b".
        /// </summary>
        private static string CanalUrl(AvailableTask task) => "https://kick.com/" + Uri.EscapeDataString(task.KickSlug);

        /// <summary>
        /// Clears any previous accept error, whichever card it belonged to, and records this card
        /// as opened so it switches to the confirm stage.
        /// </summary>
        private void MarcarAberta(AvailableTask task)
        {
            _acceptErrorId = null;
            _acceptError = null;
            _abertas.Add(task.Id);
        }

        /// <summary>
        /// Clears any shown error and marks this card busy, then asks the service to confirm the
        /// follow or subscription with Kick. A non-null result is an error message shown on this
        /// card only.
        /// </summary>
        private async Task HandleAccept(AvailableTask task)
        {
            _acceptErrorId = null;
            _acceptError = null;
            _acceptBusyId = task.Id;
            // Renders immediately so the busy label and disabled button are visible before the
            // await begins.
            StateHasChanged();

            var error = await Tasks.AcceptAsync(Auth, task.Id);

            // The busy id, if it still belongs to this task, is cleared on both success and
            // failure, so the button is enabled again either way.
            if (_acceptBusyId == task.Id) _acceptBusyId = null;
            // On failure the card stays in the confirm stage, because its id remains in _abertas,
            // so the user can retry.
            if (error != null)
            {
                _acceptErrorId = task.Id;
                _acceptError = error;
            }
        }

        /// <summary>
        /// Removes the same method-group handler that OnInitializedAsync added, so the service's
        /// event no longer holds a reference to this component or calls StateHasChanged on it after
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            Tasks.OnChange -= StateHasChanged;
        }
    }
}
