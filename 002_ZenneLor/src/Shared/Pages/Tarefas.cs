/*
 * Renders the follow-task page: a header with a toggle for the create form, four counters, and two
 * tabs listing open tasks from other creators and the viewer's own tasks. All data and counters
 * come from the injected TasksService, PointsService and ITwitchConta. This component only keeps
 * UI state: the current tab, the form's raw text, busy flags, per-card errors, and which cards
 * have had their channel opened. Tasks.InitializeAsync runs once on init, and nothing but the
 * loading message renders until Tasks.HasLoaded is true. Change events from Tasks and Twitch
 * trigger re-renders; Dispose detaches them.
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
    /// Routable page at /tarefas; the markup is built by hand in BuildRenderTree instead of from a
    /// .razor template.
    /// </summary>
    [Route("/tarefas")]
    public class Tarefas : ComponentBase, IDisposable
    {
        /// <summary>
        /// Created once and shared by every instance; used to format the credit balance with pt-BR
        /// grouping, e.g. 12345 becomes "12.345".
        /// </summary>
        private static readonly CultureInfo PtBr = new("pt-BR");

        /// <summary>
        /// Available is the enum's default value, so a fresh page opens on the Disponíveis tab.
        /// </summary>
        private enum Tab { Available, Mine }

        /// <summary>
        /// Supplies the loaded flag, the Available and Mine lists, the counters and the
        /// create/accept operations; every call into it also receives Auth.
        /// </summary>
        [Inject] private TasksService Tasks { get; set; } = default!;
        /// <summary>
        /// Read for the main account's Login, which gates the create form, and for the support
        /// account in Apoio, which drives the permission warning and the confirm note.
        /// </summary>
        [Inject] private ITwitchConta Twitch { get; set; } = default!;
        [Inject] private PointsService Points { get; set; } = default!;
        [Inject] private SupabaseAuthService Auth { get; set; } = default!;

        /// <summary>
        /// Selects which list renders below the tabs; set only by the tab buttons and by a
        /// successful create.
        /// </summary>
        private Tab _tab;
        private bool _showCreateForm;
        private string? _createError;
        private bool _createBusy;
        /// <summary>
        /// Id of the task whose confirmation is in flight; only the card with this id shows the
        /// disabled "Conferindo…" button.
        /// </summary>
        private long? _acceptBusyId;
        /// <summary>
        /// Paired with _acceptError so the last confirmation error appears only under the card that
        /// produced it.
        /// </summary>
        private long? _acceptErrorId;
        private string? _acceptError;

        /// <summary>
        /// Every helper uses its own fixed block of sequence numbers (header 0–10, form 11–66,
        /// stats 67–101, tabs 102–114, available list 115–184, own list 185–213). Blazor diffs by
        /// these numbers, so they must stay constant per source position and must not be computed
        /// at runtime.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tasks-page");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tasks-page__header");
            builder.AddMarkupContent(4, """<div><p class="empty-state__title" style="margin: 0;">Tarefas</p> <p class="empty-state__hint" style="margin: var(--space-2) 0 0;">Crie tarefas para a comunidade ou complete tarefas de outros streamers e ganhe créditos.</p></div> """);
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "tasks-create-toggle");
            // Only flips visibility. The button stays in the header while loading, but the form
            // itself renders only once Tasks.HasLoaded is true.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showCreateForm = !_showCreateForm));
            builder.AddMarkupContent(9, """<svg viewBox="0 0 24 24" fill="none" aria-hidden="true"><rect x="4" y="4" width="16" height="16" rx="2" stroke="currentColor" stroke-width="2"></rect><path d="M8 12l2.5 2.5L16 9" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"></path></svg> Criar tarefa """);
            builder.CloseElement();
            builder.CloseElement();

            // Until the service reports its first load, only the loading message renders. The
            // form, stats and tabs all read service collections that are not ready yet.
            if (!Tasks.HasLoaded)
            {
                builder.AddMarkupContent(10, """<div class="empty-state"><p class="empty-state__title">Carregando…</p></div>""");
            }
            else
            {
                if (_showCreateForm)
                {
                    // Shown above the stats when toggled on; it stays open after a failed create
                    // so the error and the typed values remain visible.
                    BuildCreateForm(builder);
                }

                BuildStats(builder);

                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "tasks-tabs");
                builder.OpenElement(104, "button");
                builder.AddAttribute(105, "type", "button");
                builder.AddAttribute(106, "class", "tasks-tab " + (_tab == Tab.Available ? "is-active" : ""));
                builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = Tab.Available));
                builder.AddMarkupContent(108, " Disponíveis ");
                builder.CloseElement();
                builder.AddMarkupContent(109, " ");
                builder.OpenElement(110, "button");
                builder.AddAttribute(111, "type", "button");
                builder.AddAttribute(112, "class", "tasks-tab " + (_tab == Tab.Mine ? "is-active" : ""));
                builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = Tab.Mine));
                builder.AddMarkupContent(114, " Minhas tarefas ");
                builder.CloseElement();
                builder.CloseElement();

                // Lista de tarefas disponíveis (outros streamers criaram)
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
        /// Gated on the main Twitch login, because a task always pays for follows of that login's
        /// channel. The three inputs keep raw strings that are parsed only on submit.
        /// </summary>
        private void BuildCreateForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "credits-card");
            builder.AddMarkupContent(13, """<h2 class="credits-card__title">Nova tarefa</h2>""");

            // Tarefas são de Follow da Twitch: o criador paga por quem seguir o canal dele na plataforma
            if (Twitch.Login is null)
            {
                builder.AddMarkupContent(14, """<p class="credits-card__hint">Conecte a sua conta principal da Twitch pra poder criar uma tarefa.</p>""");
            }
            else
            {
                builder.OpenElement(15, "p");
                builder.AddAttribute(16, "class", "credits-card__hint");
                builder.AddMarkupContent(17, " Oferece créditos pra quem seguir ");
                builder.OpenElement(18, "strong");
                builder.AddContent(19, "@");
                // Added with AddContent, not AddMarkupContent, so the login is rendered as encoded
                // text rather than HTML.
                builder.AddContent(20, Twitch.Login);
                builder.CloseElement();
                builder.AddMarkupContent(21, " na Twitch. Quem completa segue com a conta de apoio, e a Twitch confirma. Você paga o valor combinado assim que alguém completar · não é cobrado na hora de criar. ");
                builder.CloseElement();

                builder.OpenElement(22, "form");
                builder.AddAttribute(23, "class", "tasks-create-form");
                // Submit is handled in C#; the preventDefault on the next line stops the browser
                // from doing a real form post and navigating away.
                builder.AddAttribute(24, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleCreateSubmit));
                builder.AddEventPreventDefaultAttribute(25, "onsubmit", true);

                builder.OpenElement(26, "label");
                builder.AddAttribute(27, "class", "auth-form__label");
                builder.AddMarkupContent(28, " Créditos por conclusão ");
                builder.OpenElement(29, "input");
                builder.AddAttribute(30, "class", "auth-form__input");
                builder.AddAttribute(31, "type", "number");
                // min and max limit only the browser's number input. HandleCreateSubmit checks
                // just that the text parses as an int.
                builder.AddAttribute(32, "min", "1");
                builder.AddAttribute(33, "max", "1000");
                builder.AddAttribute(34, "value", _reward);
                // Stores the raw text on every keystroke; a null value becomes an empty string,
                // which will fail parsing on submit.
                builder.AddAttribute(35, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _reward = e.Value?.ToString() ?? string.Empty));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(36, " ");

                builder.OpenElement(37, "label");
                builder.AddAttribute(38, "class", "auth-form__label");
                builder.AddMarkupContent(39, " Vagas ");
                builder.OpenElement(40, "input");
                builder.AddAttribute(41, "class", "auth-form__input");
                builder.AddAttribute(42, "type", "number");
                builder.AddAttribute(43, "min", "1");
                builder.AddAttribute(44, "max", "50");
                builder.AddAttribute(45, "value", _maxSlots);
                builder.AddAttribute(46, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _maxSlots = e.Value?.ToString() ?? string.Empty));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(47, " ");

                builder.OpenElement(48, "label");
                builder.AddAttribute(49, "class", "auth-form__label");
                builder.AddMarkupContent(50, " Duração (horas) ");
                builder.OpenElement(51, "input");
                builder.AddAttribute(52, "class", "auth-form__input");
                builder.AddAttribute(53, "type", "number");
                builder.AddAttribute(54, "min", "1");
                builder.AddAttribute(55, "max", "168");
                builder.AddAttribute(56, "value", _durationHours);
                builder.AddAttribute(57, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _durationHours = e.Value?.ToString() ?? string.Empty));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(58, " ");

                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "type", "submit");
                builder.AddAttribute(61, "class", "kick-button credits-card__submit tasks-create-form__submit");
                // Disabled while CreateAsync is pending, so repeated clicks cannot publish
                // duplicate tasks.
                builder.AddAttribute(62, "disabled", _createBusy);
                builder.AddContent(63, _createBusy ? "Aguarde…" : "Publicar tarefa");
                builder.CloseElement();
                builder.CloseElement();

                if (_createError is not null)
                {
                    builder.OpenElement(64, "p");
                    builder.AddAttribute(65, "class", "auth-form__error");
                    builder.AddContent(66, _createError);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Every value is read from the services at render time, so the counters reflect whatever
        /// state was current on the last re-render.
        /// </summary>
        private void BuildStats(RenderTreeBuilder builder)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "tasks-stats");

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "credits-stat");
            builder.AddMarkupContent(71, """<div class="credits-stat__icon-badge credits-stat__icon-badge--green"><svg class="credits-stat__icon" viewBox="0 0 24 24" fill="none" aria-hidden="true"><rect x="4" y="4" width="16" height="16" rx="2" stroke="currentColor" stroke-width="2"></rect><path d="M8 12l2.5 2.5L16 9" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"></path></svg></div> """);
            builder.AddMarkupContent(72, """<p class="credits-stat__label">Disponíveis</p> """);
            builder.OpenElement(73, "p");
            builder.AddAttribute(74, "class", "credits-stat__value");
            builder.AddContent(75, Tasks.Available.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(76, " ");

            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "credits-stat");
            builder.AddMarkupContent(79, """<div class="credits-stat__icon-badge credits-stat__icon-badge--amber"><svg class="credits-stat__icon" viewBox="0 0 24 24" fill="none" aria-hidden="true"><circle cx="12" cy="12" r="9" stroke="currentColor" stroke-width="2"></circle><path d="M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7" stroke="currentColor" stroke-width="1.6" stroke-linecap="round" stroke-linejoin="round"></path></svg></div> """);
            builder.AddMarkupContent(80, """<p class="credits-stat__label">Seus créditos</p> """);
            builder.OpenElement(81, "p");
            builder.AddAttribute(82, "class", "credits-stat__value");
            // Formatted with "N0" and pt-BR: no decimals and "." between thousands.
            builder.AddContent(83, Points.Points.ToString("N0", PtBr));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(84, " ");

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "credits-stat");
            builder.AddMarkupContent(87, """<div class="credits-stat__icon-badge credits-stat__icon-badge--purple"><svg class="credits-stat__icon" viewBox="0 0 24 24" fill="none" aria-hidden="true"><circle cx="9" cy="8" r="3" stroke="currentColor" stroke-width="2"></circle><circle cx="17" cy="9" r="2.4" stroke="currentColor" stroke-width="2"></circle><path d="M3 19c0-3 2.5-5 6-5s6 2 6 5M15.5 14.3c2.6.3 4.5 2 4.5 4.7" stroke="currentColor" stroke-width="2" stroke-linecap="round"></path></svg></div> """);
            builder.AddMarkupContent(88, """<p class="credits-stat__label">Tarefas ativas</p> """);
            builder.OpenElement(89, "p");
            builder.AddAttribute(90, "class", "credits-stat__value");
            // Renders taken/total across active slots, e.g. "3/8".
            builder.AddContent(91, Tasks.ActiveSlotsTaken);
            builder.AddContent(92, "/");
            builder.AddContent(93, Tasks.ActiveSlotsTotal);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, " ");

            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "credits-stat");
            builder.AddMarkupContent(97, """<div class="credits-stat__icon-badge credits-stat__icon-badge--green"><svg class="credits-stat__icon" viewBox="0 0 24 24" fill="none" aria-hidden="true"><path d="M4 12.5 9.5 18 20 6.5" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"></path></svg></div> """);
            builder.AddMarkupContent(98, """<p class="credits-stat__label">Concluídas por você</p> """);
            builder.OpenElement(99, "p");
            builder.AddAttribute(100, "class", "credits-stat__value");
            builder.AddContent(101, Tasks.CompletedCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Orders the open tasks by pay, marks the top payer when there is more than one task, and
        /// gives each card two states. First comes a link that opens the channel and records the
        /// card in _abertas; then a button that asks Tasks.AcceptAsync to confirm the follow.
        /// </summary>
        private void BuildAvailable(RenderTreeBuilder builder)
        {
            if (Tasks.Available.Count == 0)
            {
                builder.AddMarkupContent(115, """<div class="empty-state"><p class="empty-state__title">Nenhuma tarefa disponível agora</p> <p class="empty-state__hint">Volte mais tarde · novas tarefas aparecem aqui assim que alguém publicar.</p></div>""");
                return;
            }

            // Highest reward first; among equal rewards the one that expires soonest comes first.
            // Rewards 50 (2h left), 50 (10h left) and 30 list in that order.
            var tarefas = Tasks.Available.OrderByDescending(t => t.Reward).ThenBy(t => t.ExpiresAt).ToList();
            // With a single task the threshold is int.MaxValue, which no reward reaches, so
            // nothing is highlighted. With rewards 50, 40 and 30 the threshold is 50 and only the
            // first card is marked.
            var melhorReward = tarefas.Count > 1 ? tarefas[0].Reward : int.MaxValue; // só destaca se houver contraste

            // Conta de apoio conectada antes de existir a permissão de ler quem ela segue não consegue concluir.
            if (Twitch.Apoio is { Connected: true, PodeSeguir: false })
            {
                builder.AddMarkupContent(116, """<p class="auth-form__error"> Pra fazer tarefas, a sua conta de apoio precisa de uma permissão nova (ver quem ela segue). Reconecte a conta de apoio em Minha conta, no botão "Trocar conta de apoio". </p>""");
            }
            builder.AddMarkupContent(117, """<p class="tasks-filtro__dica">Siga com a sua conta de APOIO, logada na Twitch do navegador. Do que paga mais para o que paga menos.</p>""");

            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "tasks-list");
            // The cards get no key, so across re-renders Blazor matches them by position in this
            // sorted list.
            foreach (var task in tarefas)
            {
                // Uses >=, so every card that pays exactly the top reward gets the "Melhor
                // pagamento" badge.
                var melhor = task.Reward >= melhorReward;

                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "task-card " + (melhor ? "task-card--melhor" : ""));
                if (melhor)
                {
                    builder.AddMarkupContent(122, """<span class="task-card__selo">Melhor pagamento</span>""");
                }

                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "task-card__header");
                if (task.CreatorAvatarUrl is not null)
                {
                    builder.OpenElement(125, "img");
                    builder.AddAttribute(126, "class", "task-card__avatar");
                    builder.AddAttribute(127, "src", task.CreatorAvatarUrl);
                    builder.AddAttribute(128, "alt");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "task-card__avatar task-card__avatar--placeholder");
                    // With no avatar URL, the placeholder shows the first character of KickSlug in
                    // upper case.
                    builder.AddContent(131, task.KickSlug[..1].ToUpperInvariant());
                    builder.CloseElement();
                }
                builder.OpenElement(132, "div");
                builder.AddAttribute(133, "class", "task-card__identity");
                builder.OpenElement(134, "span");
                builder.AddContent(135, "@");
                builder.AddContent(136, task.KickSlug);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(137, " ");
                builder.OpenElement(138, "span");
                // Adds the --sub modifier only for Subscribe tasks; the visible text comes from
                // TaskKinds.Label.
                builder.AddAttribute(139, "class", "task-card__type " + (task.Requirement == TaskRequirement.Subscribe ? "task-card__type--sub" : ""));
                builder.AddContent(140, TaskKinds.Label(task.Requirement));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(141, " ");

                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "task-card__meta");
                builder.OpenElement(144, "span");
                builder.AddMarkupContent(145, """<svg viewBox="0 0 24 24" fill="none" aria-hidden="true"><circle cx="12" cy="12" r="9" stroke="currentColor" stroke-width="2"></circle><path d="M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7" stroke="currentColor" stroke-width="1.6" stroke-linecap="round" stroke-linejoin="round"></path></svg> """);
                builder.AddContent(146, task.Reward);
                builder.AddMarkupContent(147, " créditos ");
                builder.CloseElement();
                builder.AddMarkupContent(148, " ");
                builder.OpenElement(149, "span");
                builder.AddMarkupContent(150, """<svg viewBox="0 0 24 24" fill="none" aria-hidden="true"><circle cx="9" cy="8" r="3" stroke="currentColor" stroke-width="2"></circle><circle cx="17" cy="9" r="2.4" stroke="currentColor" stroke-width="2"></circle><path d="M3 19c0-3 2.5-5 6-5s6 2 6 5" stroke="currentColor" stroke-width="2" stroke-linecap="round"></path></svg> """);
                builder.AddContent(151, task.SlotsLeft);
                builder.AddMarkupContent(152, " vagas ");
                builder.CloseElement();
                builder.AddMarkupContent(153, " ");
                builder.OpenElement(154, "span");
                builder.AddMarkupContent(155, """<svg viewBox="0 0 24 24" fill="none" aria-hidden="true"><circle cx="12" cy="12" r="9" stroke="currentColor" stroke-width="2"></circle><path d="M12 7v5l3.5 2" stroke="currentColor" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"></path></svg> """);
                // Computed once per render, so the countdown moves only when something else causes
                // a re-render.
                builder.AddContent(156, FormatTimeLeft(task.ExpiresAt));
                builder.CloseElement();
                builder.CloseElement();

                // Before the channel link has been clicked for this task, the card offers only the
                // link. After that, it offers the confirm button plus a link to reopen the
                // channel.
                if (!_abertas.Contains(task.Id))
                {
                    builder.OpenElement(157, "a");
                    builder.AddAttribute(158, "class", "task-card__accept task-card__accept--link");
                    builder.AddAttribute(159, "href", CanalUrl(task));
                    builder.AddAttribute(160, "target", "_blank");
                    builder.AddAttribute(161, "rel", "noopener");
                    // The anchor's default navigation is not prevented, so one click both opens
                    // the channel in a new tab and switches this card to its confirm state.
                    builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarcarAberta(task)));
                    builder.AddContent(163, $"Seguir e ganhar {task.Reward} créditos");
                    builder.CloseElement();
                    builder.AddMarkupContent(164, """<p class="task-card__note"> Abre o canal na Twitch numa aba nova · siga com a conta de apoio e volte aqui pra confirmar. </p>""");
                }
                else
                {
                    // True only for the card whose confirmation is currently awaiting AcceptAsync.
                    var conferindo = _acceptBusyId == task.Id;

                    builder.OpenElement(165, "button");
                    builder.AddAttribute(166, "type", "button");
                    builder.AddAttribute(167, "class", "task-card__accept");
                    builder.AddAttribute(168, "disabled", conferindo);
                    builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleAccept(task)));
                    builder.AddContent(170, conferindo ? "Conferindo com a Twitch…" : "Já segui · confirmar");
                    builder.CloseElement();

                    builder.OpenElement(171, "p");
                    builder.AddAttribute(172, "class", "task-card__note");
                    builder.AddMarkupContent(173, " Vale o follow da sua conta de apoio");
                    var apoioLogin = Twitch.Apoio?.Login;
                    // The support login is appended only when one is known; it is added as encoded
                    // text.
                    builder.AddContent(174, apoioLogin is not null ? $" (@{apoioLogin})" : "");
                    builder.AddMarkupContent(175, ". ");
                    builder.OpenElement(176, "a");
                    builder.AddAttribute(177, "class", "auth-form__forgot");
                    builder.AddAttribute(178, "href", CanalUrl(task));
                    builder.AddAttribute(179, "target", "_blank");
                    builder.AddAttribute(180, "rel", "noopener");
                    builder.AddContent(181, "Abrir o canal de novo");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Both checks are needed: the error text is shared, and the id limits it to the
                // card that produced it.
                if (_acceptErrorId == task.Id && _acceptError is not null)
                {
                    builder.OpenElement(182, "p");
                    builder.AddAttribute(183, "class", "auth-form__error");
                    builder.AddContent(184, _acceptError);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Lists the creator's own tasks as table rows with reward, filled slots and a status
        /// badge.
        /// </summary>
        private void BuildMine(RenderTreeBuilder builder)
        {
            if (Tasks.Mine.Count == 0)
            {
                builder.AddMarkupContent(185, """<div class="empty-state"><p class="empty-state__title">Você ainda não criou nenhuma tarefa</p> <p class="empty-state__hint">Clique em "Criar tarefa" pra oferecer créditos por quem seguir seu canal.</p></div>""");
                return;
            }

            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "credits-table-wrap");
            builder.OpenElement(188, "table");
            builder.AddAttribute(189, "class", "credits-table");
            builder.AddMarkupContent(190, """<thead><tr><th>Tarefa</th> <th>Recompensa</th> <th>Vagas preenchidas</th> <th>Status</th></tr></thead> """);
            builder.OpenElement(191, "tbody");
            foreach (var row in Tasks.Mine)
            {
                builder.OpenElement(192, "tr");

                builder.OpenElement(193, "td");
                builder.OpenElement(194, "span");
                builder.AddAttribute(195, "class", "task-card__type " + (row.Requirement == TaskRequirement.Subscribe ? "task-card__type--sub" : ""));
                builder.AddContent(196, TaskKinds.Label(row.Requirement));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(197, " ");

                builder.OpenElement(198, "td");
                builder.AddContent(199, row.Reward);
                builder.AddMarkupContent(200, " créditos");
                builder.CloseElement();
                builder.AddMarkupContent(201, " ");

                builder.OpenElement(202, "td");
                builder.AddContent(203, row.SlotsTaken);
                builder.AddContent(204, "/");
                builder.AddContent(205, row.MaxSlots);
                builder.CloseElement();
                builder.AddMarkupContent(206, " ");

                builder.OpenElement(207, "td");
                // Full is checked first, so a task that filled every slot shows "Completa" even
                // after it has expired. Only tasks that are neither full nor expired show their
                // remaining time.
                if (row.IsFull)
                {
                    builder.AddMarkupContent(208, """<span class="credits-badge credits-badge--green">Completa</span>""");
                }
                else if (row.IsExpired)
                {
                    builder.AddMarkupContent(209, """<span class="credits-badge credits-badge--amber">Expirada</span>""");
                }
                else
                {
                    builder.OpenElement(210, "span");
                    builder.AddAttribute(211, "class", "credits-badge credits-badge--purple");
                    builder.AddContent(212, FormatTimeLeft(row.ExpiresAt));
                    builder.AddContent(213, " restantes");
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
        /// Handlers are attached before the await, so changes raised while the first load is still
        /// running already trigger a re-render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Attached directly to StateHasChanged, while Twitch's event goes through Redesenhar
            // and InvokeAsync. Dispose must detach these same method groups; they compare equal,
            // so -= removes them.
            Tasks.OnChange += StateHasChanged;
            Twitch.OnChange += Redesenhar;
            await Tasks.InitializeAsync(Auth);
        }

        /// <summary>
        /// Whole days plus leftover hours when at least one day remains, otherwise whole hours plus
        /// minutes. 1d 5h 30m left gives "1d 5h", 3h 20m gives "3h 20m", and zero or less gives
        /// "expirado".
        /// </summary>
        private static string FormatTimeLeft(DateTimeOffset expiresAt)
        {
            var diff = expiresAt - DateTimeOffset.UtcNow;
            if (diff <= TimeSpan.Zero) return "expirado";
            if (diff.TotalDays >= 1) return $"{(int)diff.TotalDays}d {diff.Hours}h";
            return $"{(int)diff.TotalHours}h {diff.Minutes}m";
        }

        /// <summary>
        /// Defaults that prefill the create form; they are not reset after a successful publish, so
        /// the next form opens with the last values typed.
        /// </summary>
        private string _reward = "40";
        private string _maxSlots = "4";
        private string _durationHours = "24";

        /// <summary>
        /// Clears the previous error, parses the three fields, and calls CreateAsync, which returns
        /// null on success or an error message to show under the form.
        /// </summary>
        private async Task HandleCreateSubmit()
        {
            _createError = null;

            // Only int parsing is checked here. An empty field or text such as "4.5" fails and
            // shows the message below without calling the service.
            if (!int.TryParse(_reward, out var reward)
                || !int.TryParse(_maxSlots, out var maxSlots)
                || !int.TryParse(_durationHours, out var durationHours))
            {
                _createError = "Preencha todos os campos com números válidos.";
                return;
            }

            // The await below yields to Blazor's event handling, which re-renders at that point,
            // so the button shows "Aguarde…" and is disabled while the task is created.
            _createBusy = true;
            // Tarefa nova é sempre de follow: o criador paga quem segue a conta principal da Twitch dele.
            var error = await Tasks.CreateAsync(Auth, reward, maxSlots, durationHours, TaskRequirement.Follow);
            _createBusy = false;

            if (error is null)
            {
                // On success the form closes and the view switches to Minhas tarefas, where the
                // new task is expected to appear.
                _showCreateForm = false;
                _tab = Tab.Mine;
            }
            else
            {
                _createError = error;
            }
        }

        // Tarefas de Follow abrem o canal na Twitch; quem completa segue com a conta de apoio.
        private static string CanalUrl(AvailableTask task) =>
            "https://www.twitch.tv/" + Uri.EscapeDataString(task.KickSlug);

        /// <summary>
        /// Ids of tasks whose channel link was clicked. It lives on this component instance only,
        /// so opening the page again starts every card back at the link state.
        /// </summary>
        private readonly HashSet<long> _abertas = new();

        /// <summary>
        /// Clears any earlier confirmation error before flipping the card, so a stale message from
        /// another card disappears.
        /// </summary>
        private void MarcarAberta(AvailableTask task) { _acceptErrorId = null; _acceptError = null; _abertas.Add(task.Id); }

        /// <summary>
        /// Marks the card busy, asks Tasks.AcceptAsync to check the follow, and keeps any returned
        /// error for that card. On success it only clears the busy flag; it does not change the
        /// lists itself.
        /// </summary>
        private async Task HandleAccept(AvailableTask task)
        {
            _acceptErrorId = null;
            _acceptError = null;
            _acceptBusyId = task.Id;
            // Renders right away so the button is disabled and shows "Conferindo com a Twitch…"
            // while the check runs.
            StateHasChanged();

            var error = await Tasks.AcceptAsync(Auth, task.Id);
            // Cleared whether or not the check failed, so the button can be pressed again to
            // retry.
            if (_acceptBusyId == task.Id) _acceptBusyId = null;
            if (error is not null)
            {
                _acceptErrorId = task.Id;
                _acceptError = error;
            }
        }

        /// <summary>
        /// Detaches both handlers so the services stop calling into this component after it leaves
        /// the page.
        /// </summary>
        public void Dispose()
        {
            Tasks.OnChange -= StateHasChanged;
            Twitch.OnChange -= Redesenhar;
        }

        /// <summary>
        /// Routes the re-render through InvokeAsync, so the Twitch event can be raised from outside
        /// the component's rendering context.
        /// </summary>
        private void Redesenhar() => InvokeAsync(StateHasChanged);
    }
}
