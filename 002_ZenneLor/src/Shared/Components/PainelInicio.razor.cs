/*
 * Renders the home-screen hero card for the signed-in person. It shows today's date and a greeting
 * in Brasília time, a live status line, their place and points in the weekly ranking, the week's
 * top three, and a progress bar of active days toward the next journey level. Most values are
 * computed on each render from TemporadasService, KickAuthService, ITwitchConta and
 * SupabaseAuthService, so the card stays current without keeping its own copies. The card redraws
 * when the Temporadas or KickAuth services raise OnChange, and it unsubscribes on Dispose. Admin
 * status comes from one Postgrest call, cached per user across all instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ZenneLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZenneLor.Shared.Components
{
    /// <summary>
    /// O cartão do início: saudação com a data, o status ao vivo, a posição da pessoa
    /// no ranking da semana, o top 3 e a "jornada" — uma barra que se enche com os
    /// dias ativos até o próximo nível.
    /// </summary>
    public class PainelInicio : ComponentBase, IDisposable
    {
        [Parameter] public int? OnlineAgora { get; set; }
        [Parameter] public int? AoVivo { get; set; }
        [Parameter] public string? AppAbertoHa { get; set; }
        [Parameter] public RenderFragment? Acoes { get; set; }
        /// <summary>Conteúdo extra renderizado no início da área de números.</summary>
        [Parameter] public RenderFragment? Extra { get; set; }
        /// <summary>Abre o ranking completo; os números da semana e o top 3 levam até ele.</summary>
        [Parameter] public EventCallback AoAbrirRanking { get; set; }

        [Inject] private HttpClient Http { get; set; } = null!;
        [Inject] private NavigationManager Nav { get; set; } = null!;
        [Inject] private TemporadasService Temporadas { get; set; } = null!;
        [Inject] private KickAuthService KickAuth { get; set; } = null!;
        [Inject] private ITwitchConta Twitch { get; set; } = null!;
        [Inject] private SupabaseAuthService Auth { get; set; } = null!;

        /// <summary>
        /// Set once at the end of OnInitializedAsync; until then the "Sua semana" card for someone
        /// outside the ranking shows the dash rather than "Admin".
        /// </summary>
        private bool _souAdmin;
        /// <summary>
        /// O resultado de <see cref="SouAdminAsync"/> cacheado pela conta que o gerou.
        /// Sem isto, cada navegação de volta para o início dispara um round-trip ao
        /// Postgrest que devolve exatamente o que acabou de ser devolvido.
        /// A indexação por <c>UserId</c> invalida o cache em troca de conta.
        /// </summary>
        private static (string? UserId, bool Admin) _adminCache;

        /// <summary>
        /// Used for every number and date meant for people to read, so thousands use a dot (1.234)
        /// and day and month names come out in Portuguese.
        /// </summary>
        private static readonly CultureInfo PtBr = new("pt-BR");
        /// <summary>
        /// Used only for the CSS width, where the decimal separator must be a dot; pt-BR would
        /// write 42,9, which CSS rejects.
        /// </summary>
        private static readonly CultureInfo Css = CultureInfo.InvariantCulture;
        /// <summary>
        /// Nivel and Proximo both scan this array in order, so they expect it sorted by ascending
        /// Dias.
        /// </summary>
        private static readonly (string Titulo, int Dias)[] Niveis = TemporadasService.NiveisJornada;

        /// <remarks>
        /// O dia e a hora vêm do relógio de Brasília, não do fuso de quem executa:
        /// um servidor em UTC chamaria o dia seguinte a partir das 21h.
        /// </remarks>
        private static readonly TimeZoneInfo Brasilia = AcharBrasilia();

        /// <summary>"Sexta-feira, 14 de junho" — a data de hoje no horário de Brasília.</summary>
        private string Hoje
        {
            get
            {
                // Converting UtcNow keeps the date correct whatever the host's time zone is.
                var agora = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Brasilia);
                var dia = agora.ToString("dddd, d 'de' MMMM", PtBr);
                // pt-BR day names start in lower case ("sexta-feira"), so only the first character
                // is upper-cased.
                return char.ToUpper(dia[0]) + dia[1..];
            }
        }

        /// <summary>
        /// Sequence numbers are fixed for each source position so the diff can match elements
        /// between renders; inside the top-3 loop the same numbers 71–81 are reused for each item.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "hero");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "hero__topo");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "hero__ola");
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "hero__data");
            builder.AddContent(8, Hoje);
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n            ");
            builder.OpenElement(10, "h1");
            builder.AddAttribute(11, "class", "hero__titulo");
            builder.AddContent(12, Saudacao);
            builder.AddContent(13, ", ");
            builder.OpenElement(14, "strong");
            builder.AddContent(15, Nome);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n            ");

            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "hero__status");
            // AppAbertoHa takes priority; the monthly hours appear only when it is null and the
            // journey reports more than zero hours, so a new month with 0 h shows nothing here.
            if (AppAbertoHa is not null)
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "hero__ao-vivo");
                builder.AddMarkupContent(21, "<span class=\"hero__ponto\" aria-hidden=\"true\"></span>App aberto há ");
                builder.AddContent(22, AppAbertoHa);
                builder.CloseElement();
            }
            else if (Temporadas.MinhaJornada is { HorasMes: > 0 } jornada)
            {
                builder.OpenElement(23, "span");
                builder.AddContent(24, jornada.HorasMes.ToString("N0", PtBr));
                builder.AddMarkupContent(25, " h com o app neste mês");
                builder.CloseElement();
            }
            // OnlineAgora and AoVivo are independent of the service data; a null parameter hides
            // its span.
            if (OnlineAgora is int online)
            {
                builder.OpenElement(26, "span");
                builder.AddContent(27, online.ToString("N0", PtBr));
                builder.AddContent(28, " online agora");
                builder.CloseElement();
            }
            // A supplied AoVivo count replaces the "competindo na semana" count from
            // Temporadas.Apoio, so at most one of the two appears.
            if (AoVivo is int aoVivo)
            {
                builder.OpenElement(29, "span");
                builder.AddContent(30, aoVivo);
                builder.AddContent(31, " ao vivo com impulso");
                builder.CloseElement();
            }
            else if (Temporadas.Apoio is { } apoio)
            {
                builder.OpenElement(32, "span");
                builder.AddContent(33, apoio.Competindo);
                builder.AddContent(34, " competindo na semana");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (Acoes is not null)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "hero__acoes");
                builder.AddContent(37, Acoes);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n\n    ");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "hero__numeros");
            builder.AddContent(41, Extra);
            builder.AddMarkupContent(42, "\n\n        ");

            // Sua semana
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "type", "button");
            builder.AddAttribute(45, "class", "hero__num");
            // Both ranking buttons invoke the same callback; if the parent leaves it unset,
            // InvokeAsync does nothing.
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AoAbrirRanking.InvokeAsync()));
            builder.AddMarkupContent(47, "<span class=\"hero__rotulo\">Sua semana</span>");
            // Three cases: in the ranking shows place, points and the gap; outside it but admin
            // shows "Admin"; otherwise a hint on how points are earned.
            if (MinhaPosicao is int posicao)
            {
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "hero__valor");
                builder.AddContent(50, posicao);
                builder.AddMarkupContent(51, "º lugar");
                builder.CloseElement();
                builder.AddMarkupContent(52, "\n                ");
                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "hero__dica");
                builder.AddContent(55, MeusPontos.ToString("N0", PtBr));
                builder.AddMarkupContent(56, " pts · ");
                builder.AddContent(57, Faltam);
                builder.CloseElement();
            }
            else if (_souAdmin)
            {
                builder.AddMarkupContent(58, "<span class=\"hero__valor\">Admin</span>\n                ");
                builder.AddMarkupContent(59, "<span class=\"hero__dica\">Fora do ranking</span>");
            }
            else
            {
                builder.AddMarkupContent(60, "<span class=\"hero__valor\">—</span>\n                ");
                builder.AddMarkupContent(61, "<span class=\"hero__dica\">Cada minuto com o app aberto vale 1 ponto</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n\n        ");

            // Top 3 da semana
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "class", "hero__num");
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AoAbrirRanking.InvokeAsync()));
            builder.AddMarkupContent(67, "<span class=\"hero__rotulo\">Top 3 da semana</span>");
            var top3 = Top3;
            // Empty both when Apoio has not loaded and when no one has scored, since Membros falls
            // back to an empty list.
            if (top3.Count == 0)
            {
                builder.AddMarkupContent(68, "<span class=\"hero__dica\">Ninguém pontuou ainda</span>");
            }
            else
            {
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "hero__top");
                for (var i = 0; i < top3.Count; i++)
                {
                    var membro = top3[i];
                    builder.OpenElement(71, "span");
                    builder.AddAttribute(72, "class", "hero__top-item");
                    builder.AddAttribute(73, "title", $"{i + 1}º · {membro.NomeExibido}");
                    builder.OpenComponent<Avatar>(74);
                    builder.AddComponentParameter(75, "Url", membro.AvatarUrl);
                    builder.AddComponentParameter(76, "Nome", membro.NomeExibido);
                    builder.AddComponentParameter(77, "Classe", "hero__avatar");
                    builder.CloseComponent();
                    builder.AddMarkupContent(78, "\n                            ");
                    builder.OpenElement(79, "span");
                    builder.AddAttribute(80, "class", "hero__top-nome");
                    builder.AddContent(81, membro.NomeExibido);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(82, "\n\n        ");

            // Jornada
            builder.OpenElement(83, "div");
            // The level title picks an extra CSS class, so each level can be styled differently.
            builder.AddAttribute(84, "class", "hero__num " + TemporadasService.ClasseDoNivel(Nivel.Titulo));
            builder.AddMarkupContent(85, "<span class=\"hero__rotulo\">Jornada</span>\n            ");
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "hero__valor hero__valor--nivel");
            builder.AddMarkupContent(88, "<svg viewBox=\"0 0 24 24\" fill=\"none\" aria-hidden=\"true\"><path d=\"M12 2.5 20.5 7v10L12 21.5 3.5 17V7L12 2.5Z\" fill=\"currentColor\" fill-opacity=\".18\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linejoin=\"round\"></path><path d=\"m12 7.2 1.5 3.1 3.4.5-2.5 2.4.6 3.4-3-1.6-3 1.6.6-3.4-2.5-2.4 3.4-.5L12 7.2Z\" fill=\"currentColor\"></path></svg>\n                ");
            builder.AddContent(89, Nivel.Titulo);
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n            ");
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class", "hero__barra");
            builder.AddAttribute(93, "aria-hidden", "true");
            builder.OpenElement(94, "span");
            // For example, 42.857 becomes "width: 42.9%;".
            builder.AddAttribute(95, "style", "width: " + ProgressoPercent.ToString("0.#", Css) + "%;");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(96, "\n            ");
            builder.OpenElement(97, "span");
            builder.AddAttribute(98, "class", "hero__dica");
            builder.AddContent(99, Dias);
            builder.AddContent(100, " dia");
            builder.AddContent(101, Dias == 1 ? "" : "s");
            builder.AddContent(102, " ativo");
            builder.AddContent(103, Dias == 1 ? "" : "s");
            // At the highest level Proximo is null and the "faltam" part is left out.
            builder.AddContent(104, Proximo is { } proximo ? $" · faltam {proximo.Dias - Dias} para {proximo.Titulo}" : "");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The handlers are attached before any await, so a change that lands during the refresh
        /// still redraws the card.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            Temporadas.OnChange += Redesenhar;
            KickAuth.OnChange += Redesenhar;
            // Refreshes only when the service has never loaded or lacks this person's journey;
            // otherwise the data already in memory is reused.
            if (!Temporadas.HasLoaded || Temporadas.MinhaJornada is null)
            {
                await Temporadas.RefreshAsync(Auth);
            }
            _souAdmin = await SouAdminAsync();
        }

        /// <summary>
        /// Pergunta ao Postgrest (<c>rpc/is_admin</c>) se a conta atual é admin.
        /// Uma falha de rede vale <see langword="false"/> e nunca quebra a tela.
        /// </summary>
        private async Task<bool> SouAdminAsync()
        {
            // With no user or token there is no one to ask, so the answer is false and nothing is
            // cached.
            var usuario = Auth.CurrentUser?.Id;
            if (usuario is null || Auth.AccessToken is null) return false;
            // A cache hit for the same user skips the request; a different user misses and gets a
            // fresh check.
            if (_adminCache.UserId == usuario) return _adminCache.Admin;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/is_admin");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Auth.AccessToken);
                using var response = await Http.SendAsync(request);
                // Only a success status whose body trims to exactly "true" counts as admin; any
                // other status or body is cached as false for this user.
                var admin = response.IsSuccessStatusCode
                    && (await response.Content.ReadAsStringAsync()).Trim() == "true";
                _adminCache = (usuario, admin);
                return admin;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                return false;
            }
        }

        private string Saudacao
        {
            get
            {
                // For example, 4h gives "Boa noite" and 12h gives "Boa tarde"; hours 18–23 and 0–4
                // fall to the default.
                var hora = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Brasilia).Hour;
                return hora switch
                {
                    >= 5 and < 12 => "Bom dia",
                    >= 12 and < 18 => "Boa tarde",
                    _ => "Boa noite"
                };
            }
        }

        private static TimeZoneInfo AcharBrasilia()
        {
            // Tries the IANA id first and then the Windows id, so the lookup works on either kind
            // of system.
            foreach (var id in new[] { "America/Sao_Paulo", "E. South America Standard Time" })
            {
                try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
                catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { }
            }
            // Sem tzdata no sistema cai no fuso fixo: o Brasil extinguiu o horário de
            // verão em 2019, então UTC-3 basta.
            return TimeZoneInfo.CreateCustomTimeZone("BRT", TimeSpan.FromHours(-3), "BRT", "BRT");
        }

        /// <remarks>
        /// O nick da Kick (ou o login da Twitch) quando se conhece, senão a parte local do e-mail —
        /// nunca um e-mail do domínio interno usado para contas da Kick, que viraria
        /// o nome da pessoa na saudação.
        /// </remarks>
        private string Nome
        {
            get
            {
                // A linked Kick nick, else the Twitch login, always wins over the e-mail.
                var nick = KickAuth.LinkedSlug ?? Twitch.Login;
                if (!string.IsNullOrWhiteSpace(nick)) return nick;
                var email = Auth.CurrentUser?.Email;                if (email is null || !email.Contains('@') || email.EndsWith("@kick.app.example")) return "membro";
                return email[..email.IndexOf('@')];
            }
        }

        /// <remarks>Sempre uma lista, nunca null.</remarks>
        private List<TemporadasService.Membro> Membros => Temporadas.Apoio?.Membros ?? [];
        private List<TemporadasService.Membro> Top3 => Membros.Take(3).ToList();

        /// <summary>
        /// The position is the list index plus one, so Membros is treated as already in ranking
        /// order; a user not in the list gives null.
        /// </summary>
        private int? MinhaPosicao
        {
            get
            {
                var lugar = Membros.FindIndex(m => m.UserId == Auth.CurrentUser?.Id);
                return lugar >= 0 ? lugar + 1 : null;
            }
        }

        /// <summary>
        /// A user not in the list counts as 0 points.
        /// </summary>
        private int MeusPontos => Membros.FirstOrDefault(m => m.UserId == Auth.CurrentUser?.Id)?.Pontos ?? 0;

        /// <remarks>O que falta para a pessoa subir um lugar.</remarks>
        private string Faltam
        {
            get
            {
                if (MinhaPosicao is not int lugar) return "";
                if (lugar == 1) return "você lidera";
                var acima = Membros[lugar - 2].Pontos - MeusPontos + 1;
                return $"{acima.ToString("N0", PtBr)} para subir";
            }
        }

        /// <summary>
        /// Without a loaded journey the person counts as 0 days, which puts them on the lowest
        /// threshold they reach.
        /// </summary>
        private int Dias => Temporadas.MinhaJornada?.Dias ?? 0;

        /// <summary>
        /// The last level whose threshold Dias has been reached, that is, the highest one reached
        /// when the array is ascending.
        /// </summary>
        private (string Titulo, int Dias) Nivel => Niveis.Last(n => Dias >= n.Dias);

        /// <summary>
        /// The first level whose threshold is still above Dias; null once every level has been
        /// reached.
        /// </summary>
        private (string Titulo, int Dias)? Proximo
        {
            get
            {
                foreach (var nivel in Niveis)
                {
                    if (nivel.Dias > Dias) return nivel;
                }
                return null;
            }
        }

        /// <summary>
        /// Progress from the current level's floor to the next threshold. For example, floor 7,
        /// next 14 and 10 days gives (3×100)/7 ≈ 42.9; with no next level the bar is full at 100.
        /// </summary>
        private double ProgressoPercent
        {
            get
            {
                if (Proximo is not (_, int meta)) return 100;
                var (_, piso) = Nivel;
                return Math.Clamp((Dias - piso) * 100.0 / (meta - piso), 0, 100);
            }
        }

        /// <summary>
        /// The service events may fire outside the renderer's context, so StateHasChanged is
        /// marshalled through InvokeAsync.
        /// </summary>
        private void Redesenhar() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Detaches both handlers so the services no longer call back into this component after it
        /// leaves the page.
        /// </summary>
        public void Dispose()
        {
            Temporadas.OnChange -= Redesenhar;
            KickAuth.OnChange -= Redesenhar;
        }
    }
}
