/*
 * Renders the app's top header from the values passed in by its parent. It shows an online-people
 * badge, the boost estimate chip, a compact language selector and the notification bell. It adds
 * the credit balance when loaded, and either the linked Kick profile (avatar optionally wrapped in
 * the equipped frame's ring) or a login button with any link error. The header keeps no state of
 * its own. Clicking login only forwards to the parent's OnLoginKick callback, so the parent must
 * update LinkedSlug for the profile to replace the button.
 */
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace ZenneLor.Shared.Components;

public class Header : ComponentBase
{
    [Parameter, EditorRequired] public EventCallback OnLoginKick { get; set; }

    /// <summary>Slug da conta Kick vinculada — null se não vinculada.</summary>
    [Parameter] public string? LinkedSlug { get; set; }

    /// <summary>Foto da conta Kick vinculada — null se não houver.</summary>
    [Parameter] public string? LinkedAvatarUrl { get; set; }

    /// <summary>Erro do fluxo de vínculo, null quando ok.</summary>
    [Parameter] public string? LinkError { get; set; }

    /// <summary>Categoria da moldura equipada (anel sobre o avatar) — null se sem moldura.</summary>
    [Parameter] public string? EquippedFrame { get; set; }

    /// <summary>
    /// pt-BR grouping makes N0 render 12345 as "12.345".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
    /// <summary>
    /// The badge needs at least this many people online: a count of 4 hides it, 5 shows it.
    /// </summary>
    private const int MinOnlineToShow = 5;

    /// <summary>
    /// Looks up EquippedFrame's display name in FramesService.Categories, with ?? turning a null
    /// name into an empty tooltip. It is read only inside the framed-avatar branch, where
    /// EquippedFrame is already non-null.
    /// </summary>
    private string FrameLabel =>
        FramesService.Categories.FirstOrDefault(c => c.cat == EquippedFrame).nome ?? "";

    /// <summary>Créditos do espectador.</summary>
    [Parameter] public int Points { get; set; }

    /// <summary>Pontos já carregados?</summary>
    [Parameter] public bool PointsLoaded { get; set; }

    /// <summary>Pessoas com o app aberto agora (presence total).</summary>
    [Parameter] public int OnlineCount { get; set; }

    /// <summary>Contagem de presença já carregada?</summary>
    [Parameter] public bool OnlineCountLoaded { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "header");
        __builder.AddAttribute(1, "class", "header");
        // The loaded flag and the threshold together keep the badge hidden until presence data has
        // arrived and enough people are online.
        if (OnlineCountLoaded && OnlineCount >= MinOnlineToShow)
        {
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "header__online");
            __builder.AddAttribute(4, "title", "Pessoas com o app aberto agora");
            __builder.AddMarkupContent(5, @"<svg viewBox=""0 0 24 24"" fill=""none"" aria-hidden=""true""><circle cx=""9"" cy=""8"" r=""3"" stroke=""currentColor"" stroke-width=""2""></circle><circle cx=""17"" cy=""9"" r=""2.4"" stroke=""currentColor"" stroke-width=""2""></circle><path d=""M3 19c0-3 2.5-5 6-5s6 2 6 5M15.5 14.3c2.6.3 4.5 2 4.5 4.7"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round""></path></svg>
            ");
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "header__online-value");
            __builder.AddContent(8, OnlineCount);
            __builder.CloseElement();
            __builder.AddMarkupContent(9, @"
            online agora
        ");
            __builder.CloseElement();
        }
        // Rendered unconditionally, because EstimativaChip decides its own visibility from
        // TierService.
        __builder.OpenComponent<EstimativaChip>(10);
        __builder.CloseComponent();
        __builder.AddMarkupContent(11, "\n\n    ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "header__actions");
        __builder.OpenComponent<SeletorIdioma>(14);
        // TypeCheck<bool> only checks at compile time that the literal matches the parameter type;
        // it passes true through as Compacto.
        __builder.AddComponentParameter(15, "Compacto", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder.CloseComponent();
        __builder.AddMarkupContent(16, "\n        ");
        __builder.OpenComponent<AvisosSino>(17);
        __builder.CloseComponent();
        // Hidden until loaded, so a default Points of 0 is never shown as a real balance.
        if (PointsLoaded)
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "header__points");
            __builder.AddAttribute(20, "title", "Créditos: +10 a cada hora com o app aberto");
            __builder.AddMarkupContent(21, @"<svg class=""header__points-icon"" viewBox=""0 0 24 24"" fill=""none"" aria-hidden=""true""><circle cx=""12"" cy=""12"" r=""9"" stroke=""currentColor"" stroke-width=""2""></circle>
                    <path d=""M12 7v10M9.5 9.2c0-1 .9-1.7 2.5-1.7s2.5.6 2.5 1.6c0 2.2-5 .9-5 3.1 0 1 .9 1.7 2.5 1.7s2.5-.7 2.5-1.7"" stroke=""currentColor"" stroke-width=""1.6"" stroke-linecap=""round"" stroke-linejoin=""round""></path></svg>
                ");
            __builder.OpenElement(22, "span");
            __builder.AddAttribute(23, "class", "header__points-value");
            // For example, 1500 credits display as "1.500".
            __builder.AddContent(24, Points.ToString("N0", PtBr));
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n                ");
            __builder.AddMarkupContent(26, "<span class=\"header__points-label\">créditos</span>");
            __builder.CloseElement();
        }
        // A non-null slug alone decides that the account is linked. The avatar and frame below are
        // optional extras inside that branch.
        if (LinkedSlug is not null)
        {
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "header__profile");
            __builder.AddAttribute(29, "title", "Conta da Kick vinculada");
            // Without an avatar URL, no image and no frame are drawn, even if a frame is equipped,
            // and only the slug appears.
            if (LinkedAvatarUrl is not null)
            {
                // With a frame equipped, the avatar is wrapped in a span carrying the ring style
                // from FramesService.RingStyle and the frame's name as tooltip. The ring span is
                // added after the image inside that wrapper.
                if (EquippedFrame is not null)
                {
                    __builder.OpenElement(30, "span");
                    __builder.AddAttribute(31, "class", "profile-frame");
                    __builder.AddAttribute(32, "title", FrameLabel);
                    __builder.AddAttribute(33, "style", FramesService.RingStyle(EquippedFrame));
                    __builder.OpenElement(34, "img");
                    __builder.AddAttribute(35, "class", "header__avatar");
                    __builder.AddAttribute(36, "src", LinkedAvatarUrl);
                    __builder.AddAttribute(37, "alt");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(38, "\n                            <span class=\"profile-frame__ring\" aria-hidden=\"true\"></span>");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(39, "img");
                    __builder.AddAttribute(40, "class", "header__avatar");
                    __builder.AddAttribute(41, "src", LinkedAvatarUrl);
                    __builder.AddAttribute(42, "alt");
                    __builder.CloseElement();
                }
            }
            __builder.OpenElement(43, "span");
            __builder.AddAttribute(44, "class", "header__profile-name");
            __builder.AddContent(45, LinkedSlug);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "header__kick-wrap");
            __builder.OpenElement(48, "button");
            __builder.AddAttribute(49, "type", "button");
            __builder.AddAttribute(50, "class", "kick-button");
            // Passing this as receiver makes the header re-render after the click is handled. The
            // mouse event arguments are ignored and the call just forwards to the parent.
            __builder.AddAttribute(51, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnLoginKick.InvokeAsync()));
            __builder.AddAttribute(52, "title", "Abre a página de login da Kick numa janela separada; vincula essa conta ao seu perfil.");
            __builder.AddMarkupContent(53, "\n                    Entrar na Kick\n                ");
            __builder.CloseElement();
            // LinkError is only rendered in the unlinked branch, so any error left set is hidden
            // once LinkedSlug becomes non-null.
            if (LinkError is not null)
            {
                __builder.OpenElement(54, "p");
                __builder.AddAttribute(55, "class", "header__kick-error");
                __builder.AddContent(56, LinkError);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // The first close ends header__actions and the second ends the outer header element.
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
