/*
 * Builds the home screen's markup with the render tree builder, reading state from the component's
 * other half and from the injected services on every render. From top to bottom it shows: a header
 * with account, points, online count and frame; the start panel with check-in and boost buttons
 * and the hour-progress bar; one banner per running chat event; the featured task; and the live
 * section. The live section shows either a single status message or LiveChannels split into hero,
 * waiting grid and remaining cards. Each call site has a fixed sequence number, so loop bodies
 * reuse theirs and rely on SetKey to match items across renders. The buttons call back into the
 * handlers that change rotation and order.
 */
using ZenneLor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace ZenneLor.Pages
{
    public partial class Home
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ZenneLor.Shared.Components.Header>(0);
            // The header's login callback opens the login flow with the auth service passed in.
            builder.AddComponentParameter(1, "OnLoginKick", EventCallback.Factory.Create(this, new Action(() => KickLogin.AbrirLogin(Auth))));
            builder.AddComponentParameter(2, "LinkedSlug", KickAuth.LinkedSlug);
            builder.AddComponentParameter(3, "LinkedAvatarUrl", KickAuth.LinkedAvatarUrl);
            builder.AddComponentParameter(4, "LinkError", KickAuth.LinkError);
            builder.AddComponentParameter(5, "Points", Points.Points);
            builder.AddComponentParameter(6, "PointsLoaded", Points.HasLoaded);
            builder.AddComponentParameter(7, "OnlineCount", Presence.OnlineCount);
            builder.AddComponentParameter(8, "OnlineCountLoaded", Presence.HasLoaded);
            builder.AddComponentParameter(9, "EquippedFrame", Frames.EquippedFrame);
            builder.CloseComponent();
            builder.AddMarkupContent(10, "\n\n");
            builder.OpenComponent<ZenneLor.Shared.Components.PainelInicio>(11);
            // Null tells the panel a value is still loading, rather than showing zero.
            builder.AddComponentParameter(12, "OnlineAgora", Presence.HasLoaded ? Presence.OnlineCount : (int?)null);
            builder.AddComponentParameter(13, "AoVivo", Store.HasCheckedLiveStatus ? Store.LiveChannels.Count : (int?)null);
            builder.AddComponentParameter(14, "AppAbertoHa", AppAbertoHa);
            // Acoes and Extra are passed to the panel as render fragments, so the panel decides
            // where they appear. Their contents are rebuilt on every render of this component.
            builder.AddAttribute(15, "Acoes", (RenderFragment)(acoes =>
            {
                // The check-in button appears only once check-in state has loaded and today's
                // check-in is still open.
                if (Checkin.HasLoaded && !Checkin.CheckedInToday)
                {
                    acoes.OpenElement(16, "button");
                    acoes.AddAttribute(17, "type", "button");
                    acoes.AddAttribute(18, "class", "hero__botao");
                    // Disabled while a check-in is running, so a second click cannot start
                    // another.
                    acoes.AddAttribute(19, "disabled", _checkinBusy);
                    acoes.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCheckin));
                    acoes.AddAttribute(21, "title", "Grátis, uma vez por dia");
                    // The day's value uses pt-BR grouping, so 1500 shows as "+1.500".
                    acoes.AddContent(22, _checkinBusy ? "Aguarde…" : "Check-in +" + Checkin.TodayValue.ToString("N0", PtBr));
                    acoes.CloseElement();
                }
                acoes.OpenElement(23, "button");
                acoes.AddAttribute(24, "type", "button");
                acoes.AddAttribute(25, "class", "hero__botao hero__botao--principal");
                acoes.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToPainel));
                // The credit figure in this tooltip is a fixed 60 and does not come from any
                // service.
                acoes.AddAttribute(27, "title", $"{60} créditos por hora · destaque na grade Ao vivo");
                acoes.AddMarkupContent(28, "\n            Impulsionar minha live\n        ");
                acoes.CloseElement();
            }));
            builder.AddAttribute(29, "Extra", (RenderFragment)(extra =>
            {
                // The hour-progress block stays hidden until points have loaded, so a zero is not
                // shown before data arrives.
                if (Points.HasLoaded)
                {
                    // Minutes into the current watched hour. With 7290 s, 7290 % 3600 is 90 s,
                    // which is 1 minute.
                    var minutesInHour = (int)(Points.WatchedSeconds % 3600 / 60);
                    extra.OpenElement(30, "div");
                    extra.AddAttribute(31, "class", "hero__num");
                    extra.AddMarkupContent(32, "<span class=\"hero__rotulo\">Próxima hora</span>\n                ");
                    extra.OpenElement(33, "span");
                    extra.AddAttribute(34, "class", "hero__valor");
                    extra.AddContent(35, minutesInHour);
                    extra.AddMarkupContent(36, "<small>/60 min</small>");
                    extra.CloseElement();
                    extra.AddMarkupContent(37, "\n                ");
                    extra.OpenElement(38, "span");
                    extra.AddAttribute(39, "class", "hero__barra");
                    extra.AddAttribute(40, "aria-hidden", "true");
                    extra.OpenElement(41, "span");
                    // Integer percentage of the hour: 30 minutes gives 50% and 59 gives 98%.
                    // Invariant culture keeps the digits CSS-safe.
                    extra.AddAttribute(42, "style", "width: " + (minutesInHour * 100 / 60).ToString(CultureInfo.InvariantCulture) + "%;");
                    extra.CloseElement();
                    extra.CloseElement();
                    extra.AddMarkupContent(43, "\n                ");
                    extra.AddMarkupContent(44, "<span class=\"hero__dica\">Rende créditos ao completar a hora</span>");
                    extra.CloseElement();
                }
            }));
            builder.CloseComponent();

            // One banner per running event. Every banner shares sequence 45, and SetKey(ev.Id)
            // keeps each instance tied to its event when events start or end.
            foreach (var ev in Events.Running)
            {
                builder.OpenComponent<ZenneLor.Shared.Components.ChatEventBanner>(45);
                builder.AddComponentParameter(46, "Event", ev);
                builder.AddComponentParameter(47, "ShowChat", false);
                builder.SetKey(ev.Id);
                builder.CloseComponent();
            }

            // FeaturedTask is worked out again on each access. The pattern below takes one
            // non-null value and uses it for the whole card.
            if (Tasks.HasLoaded && FeaturedTask is not null)
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "home-promos");
                if (FeaturedTask is { } featured)
                {
                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "home-promo home-promo--task");
                    builder.AddMarkupContent(52, "<div class=\"home-promo__icon-badge\"><svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M12 3l2.6 5.9 6.4.6-4.8 4.3 1.4 6.2L12 16.9 6.4 20l1.4-6.2-4.8-4.3 6.4-.6L12 3Z\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg></div>\n                ");
                    builder.OpenElement(53, "div");
                    builder.AddAttribute(54, "class", "home-promo__body");
                    builder.OpenElement(55, "p");
                    builder.AddAttribute(56, "class", "home-promo__title");
                    builder.AddContent(57, "Ganhe ");
                    builder.OpenElement(58, "span");
                    builder.AddAttribute(59, "class", "home-promo__reward-value");
                    builder.AddContent(60, "+");
                    // Reward is written right after a literal "+", so 50 reads "+50".
                    builder.AddContent(61, featured.Reward);
                    builder.CloseElement();
                    builder.AddMarkupContent(62, " créditos agora");
                    builder.CloseElement();
                    builder.AddMarkupContent(63, "\n                    ");
                    builder.OpenElement(64, "p");
                    builder.AddAttribute(65, "class", "home-promo__hint");
                    builder.AddMarkupContent(66, "<span class=\"home-promo__kick-icon\">K</span>Siga ");
                    builder.OpenElement(67, "strong");
                    builder.AddContent(68, "@");
                    builder.AddContent(69, featured.KickSlug);
                    builder.CloseElement();
                    builder.AddMarkupContent(70, "\n                        · ");
                    builder.AddContent(71, featured.SlotsLeft);
                    builder.AddMarkupContent(72, " vagas · termina em ");
                    // A task past its expiry shows "expirado".
                    builder.AddContent(73, FormatTimeLeft(featured.ExpiresAt));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(74, "\n                ");
                    builder.OpenElement(75, "button");
                    builder.AddAttribute(76, "type", "button");
                    builder.AddAttribute(77, "class", "home-promo__button");
                    // The button opens the tasks page through Site.Abrir instead of in-app
                    // navigation.
                    builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToTasks));
                    builder.AddMarkupContent(79, "\n                    Completar tarefa\n                ");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "home-section");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "home-section__header");
            builder.OpenElement(84, "div");
            builder.OpenElement(85, "p");
            builder.AddAttribute(86, "class", "home-section__title");
            builder.AddMarkupContent(87, "\n                Ao vivo agora\n");
            // The count badge appears only after live status has been checked, so a zero is not
            // shown while checking.
            if (Store.HasCheckedLiveStatus)
            {
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "class", "home-section__contagem");
                builder.AddContent(90, Store.LiveChannels.Count);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n            ");
            builder.AddMarkupContent(92, "<p class=\"home-section__hint\">Lives da comunidade com impulso. Elas tocam aqui enquanto o app fica aberto.</p>");
            builder.CloseElement();
            builder.CloseElement();

            // Only the first matching state renders. The order is: still loading, load error, no
            // channels registered, live status not checked yet, nobody live, and otherwise the
            // full layout.
            if (!Store.HasLoaded)
            {
                builder.AddMarkupContent(93, "<div class=\"empty-state\"><p class=\"empty-state__title\">Carregando canais…</p></div>");
            }
            else if (Store.LoadError is not null)
            {
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "empty-state");
                builder.AddMarkupContent(96, "<p class=\"empty-state__title\">Não deu pra carregar</p>\n            ");
                builder.OpenElement(97, "p");
                builder.AddAttribute(98, "class", "empty-state__hint");
                // The store's error text is added as content, so it renders as text, not markup.
                builder.AddContent(99, Store.LoadError);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (Store.Channels.Count == 0)
            {
                builder.AddMarkupContent(100, "<div class=\"empty-state\"><p class=\"empty-state__title\">Nenhum canal cadastrado ainda</p>\n            <p class=\"empty-state__hint\">A lista de canais é gerenciada pelo painel do Supabase.</p></div>");
            }
            else if (!Store.HasCheckedLiveStatus)
            {
                builder.AddMarkupContent(101, "<div class=\"empty-state\"><p class=\"empty-state__title\">Verificando quem está ao vivo…</p></div>");
            }
            else if (Store.LiveChannels.Count == 0)
            {
                builder.AddMarkupContent(102, "<div class=\"empty-state\"><p class=\"empty-state__title\">Nenhuma live impulsionada agora</p>\n            <p class=\"empty-state__hint\">Só aparece aqui quem está ao vivo na Kick e impulsionou a live. Assim que alguém impulsionar, entra automaticamente.</p></div>");
            }
            else
            {
                // The live list is split by position. With 10 lives and Lives 3, WaitingCount is
                // max(3, 2) = 3, so index 0 is hero, 1–3 are waiting, and 4–9 become cards.
                var all = Store.LiveChannels;
                var hero = all.Take(HeroCount).ToList();
                var waiting = all.Skip(HeroCount).Take(WaitingCount).ToList();
                var pool = all.Skip(HeroCount + WaitingCount).ToList();
                // The rotation bar uses the capped boosted pool of the whole list and appears only
                // when at least two lives can rotate.
                var rotationPool = RotationPool(all);

                if (rotationPool.Count > 1)
                {
                    builder.OpenElement(103, "div");
                    builder.AddAttribute(104, "class", "rotation");
                    builder.AddMarkupContent(105, "<span class=\"rotation__label\"><span class=\"rotation__spinner\" aria-hidden=\"true\"></span>\n                    Rodízio automático\n                </span>\n\n                ");
                    builder.OpenElement(106, "span");
                    builder.AddAttribute(107, "class", "rotation__info");
                    if (_rotationPaused)
                    {
                        builder.AddContent(108, "pausado");
                    }
                    else
                    {
                        // The countdown comes from the deadline the tick loop checks, and each
                        // one-second tick redraws it.
                        builder.AddContent(109, "troca em " + FormatCountdown(NextRotationIn));
                    }
                    builder.AddMarkupContent(110, "                    · ");
                    builder.AddContent(111, rotationPool.Count);
                    builder.AddContent(112, " ");
                    builder.AddContent(113, BoostedPool(all).Count > 1 ? "lives com impulso dividindo a tela" : "lives no rodízio");
                    builder.CloseElement();
                    builder.AddMarkupContent(114, "\n\n                ");
                    builder.OpenElement(115, "span");
                    builder.AddAttribute(116, "class", "rotation__actions");
                    builder.OpenElement(117, "button");
                    builder.AddAttribute(118, "type", "button");
                    builder.AddAttribute(119, "class", "rotation__button");
                    // Pause and resume only flip the flag. Resuming restarts the full interval.
                    builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRotation));
                    builder.AddAttribute(121, "title", _rotationPaused ? "Retomar rodízio" : "Pausar rodízio");
                    builder.AddContent(122, _rotationPaused ? "▶" : "❚❚");
                    builder.CloseElement();
                    builder.AddMarkupContent(123, "\n                    ");
                    builder.OpenElement(124, "button");
                    builder.AddAttribute(125, "type", "button");
                    builder.AddAttribute(126, "class", "rotation__button");
                    // Skip runs a rotation at once, through the same path the timer uses.
                    builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RotateNowAsync));
                    builder.AddAttribute(128, "title", "Próxima live");
                    builder.AddMarkupContent(129, "▶❚");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(130, "\n\n                ");
                    builder.OpenElement(131, "span");
                    builder.AddAttribute(132, "class", "rotation__bar");
                    builder.AddAttribute(133, "aria-hidden", "true");
                    builder.OpenElement(134, "span");
                    builder.AddAttribute(135, "class", "rotation__bar-fill");
                    // Formatted with at most one decimal and a dot separator, for example "37.5%".
                    builder.AddAttribute(136, "style", "width: " + RotationProgressPercent.ToString("0.#", Css) + "%;");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(137, "main");
                // The hero container adds its modifier only when waiting tiles exist.
                builder.AddAttribute(138, "class", "hero " + (waiting.Count > 0 ? "hero--with-waiting" : ""));
                // The hero list holds at most HeroCount channels, taken from the front of
                // LiveChannels.
                foreach (var channel in hero)
                {
                    builder.OpenComponent<ZenneLor.Components.StreamTile>(139);
                    builder.AddComponentParameter(140, "Channel", channel);
                    builder.AddComponentParameter(141, "IsHero", true);
                    builder.AddComponentParameter(142, "OnToggleMute", EventCallback.Factory.Create<string>(this, new Func<string, Task>(HandleToggleMute)));
                    // Keyed by channel id, so when the hero changes Blazor swaps in a new tile
                    // instead of reusing the old one for another channel.
                    builder.SetKey(channel.Id);
                    builder.CloseComponent();
                }
                builder.CloseElement();

                if (waiting.Count > 0)
                {
                    builder.OpenElement(143, "div");
                    builder.AddAttribute(144, "class", "home-section__header home-section__header--extra");
                    builder.AddMarkupContent(145, "<div><p class=\"home-section__title\">Em espera</p>\n                    <p class=\"home-section__hint\">Clique pra trazer para a tela principal.</p></div>\n\n                ");
                    builder.OpenElement(146, "a");
                    builder.AddAttribute(147, "class", "performance");
                    builder.AddAttribute(148, "href", "/configuracoes");
                    builder.AddAttribute(149, "title", "Escolha quantas lives tocam ao mesmo tempo. Não muda os créditos.");
                    builder.AddMarkupContent(150, "<span class=\"performance__label\">Tocando</span>\n                    ");
                    builder.OpenElement(151, "span");
                    builder.AddAttribute(152, "class", "performance__option is-active");
                    builder.AddContent(153, Store.Lives);
                    builder.AddContent(154, " live");
                    builder.AddContent(155, Store.Lives == 1 ? "" : "s");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(156, "\n            ");
                    builder.OpenElement(157, "div");
                    // More than six waiting entries add a modifier class to the grid.
                    builder.AddAttribute(158, "class", "grid grid--waiting " + (waiting.Count > 6 ? "grid--waiting-muitas" : ""));
                    for (var i = 0; i < waiting.Count; i++)
                    {
                        var channel = waiting[i];
                        // The index and channel are locals declared inside the loop, so each
                        // callback captures its own iteration's values.
                        var index = i;
                        // The first PlayingWaitingCount entries get a full StreamTile with
                        // controls. The rest are idle buttons. Example: Lives 2 gives WaitingCount
                        // 3 and PlayingWaitingCount 1, so one tile plays and two are idle.
                        if (i < PlayingWaitingCount)
                        {
                            builder.OpenComponent<ZenneLor.Components.StreamTile>(159);
                            builder.AddComponentParameter(160, "Channel", channel);
                            builder.AddComponentParameter(161, "Index", index);
                            builder.AddComponentParameter(162, "Total", waiting.Count);
                            builder.AddComponentParameter(163, "IsHero", false);
                            builder.AddComponentParameter(164, "OnToggleMute", EventCallback.Factory.Create<string>(this, new Func<string, Task>(HandleToggleMute)));
                            // The tile reports an id with a position delta, and the store applies
                            // the reorder.
                            builder.AddComponentParameter(165, "OnReorder", EventCallback.Factory.Create<(string Id, int Delta)>(this, new Func<(string Id, int Delta), Task>(HandleReorder)));
                            builder.AddComponentParameter(166, "OnPromote", EventCallback.Factory.Create<string>(this, new Func<string, Task>(HandlePromoteToHero)));
                            builder.SetKey(channel.Id);
                            builder.CloseComponent();
                        }
                        else
                        {
                            builder.OpenElement(167, "button");
                            builder.AddAttribute(168, "type", "button");
                            builder.AddAttribute(169, "class", "tile tile--waiting tile--idle");
                            // Clicking an idle entry promotes that channel to hero and restarts
                            // the rotation timer.
                            builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => HandlePromoteToHero(channel.Id))));
                            builder.AddAttribute(171, "title", "Trazer " + channel.Slug + " para a tela principal");
                            builder.SetKey(channel.Id);
                            builder.AddMarkupContent(172, "<span class=\"tile__frame tile__frame--idle\"><img class=\"tile__idle-logo\" src=\"images/logo.png\" alt>\n                                <span class=\"tile__idle-note\">Em espera · mais lives em Configurações</span></span>\n                            ");
                            builder.OpenElement(173, "span");
                            builder.AddAttribute(174, "class", "tile__footer");
                            builder.OpenElement(175, "span");
                            builder.AddAttribute(176, "class", "tile__footer-info");
                            builder.OpenElement(177, "span");
                            builder.AddAttribute(178, "class", "tile__slug");
                            builder.AddContent(179, channel.Slug);
                            builder.CloseElement();
                            builder.AddMarkupContent(180, "\n                                    ");
                            builder.OpenElement(181, "span");
                            builder.AddAttribute(182, "class", "tile__stats");
                            builder.AddMarkupContent(183, "👥 ");
                            // The viewer count uses pt-BR grouping, so 1200 shows as "1.200".
                            builder.AddContent(184, channel.ViewerCount.ToString("N0", PtBr));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }

                // Anything past hero and waiting becomes a card. Adding a card to the rotation
                // goes through HandleAddToRotation, which restarts the timer.
                if (pool.Count > 0)
                {
                    builder.AddMarkupContent(185, "<div class=\"home-section__header home-section__header--extra\"><div><p class=\"home-section__title\">Mais streamers ao vivo</p>\n                    <p class=\"home-section__hint\">Escolha quem apoiar • o vídeo só começa a tocar depois que entra na rotação.</p></div></div>\n            ");
                    builder.OpenElement(186, "div");
                    builder.AddAttribute(187, "class", "grid grid--cards");
                    foreach (var channel in pool)
                    {
                        builder.OpenComponent<ZenneLor.Components.StreamCard>(188);
                        builder.AddComponentParameter(189, "Channel", channel);
                        builder.AddComponentParameter(190, "OnAddToRotation", EventCallback.Factory.Create<string>(this, new Func<string, Task>(HandleAddToRotation)));
                        builder.SetKey(channel.Id);
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                }
            }
            // Closes the section container, which also holds the status message or live layout
            // rendered above.
            builder.CloseElement();
        }
    }
}
