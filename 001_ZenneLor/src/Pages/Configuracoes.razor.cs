/*
 * Renders the settings screen as a hand-built render tree and keeps it in step with several
 * outside sources. On start it copies the saved stream count from Store, launches a loop that
 * takes a usage reading every 3 seconds, and subscribes to start-with-Windows, store and cosmetics
 * change events. Dispose removes those subscriptions and cancels the loop. The stream count lives
 * in _lives: dragging the slider only changes it locally, while releasing the slider or clicking a
 * preset goes through Escolher, which also saves it. The pass-theme switch reads its state from JS
 * storage after the first render and writes it back on every toggle.
 */
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.Threading;

namespace ZenneLor.Pages
{
    /// <summary>
    /// Configurações do app: idioma, tema do Passe, iniciar com o Windows, quantas
    /// lives tocam ao mesmo tempo (com a conta do ganho e o uso medido na tela),
    /// conta e acessos.
    /// </summary>
    [Route("/configuracoes")]
    public class Configuracoes : ComponentBase, IDisposable
    {
        [Inject] private IJSRuntime JS { get; set; } = default!;
        /// <summary>
        /// Read once when the page is built, then refreshed by AoMudar and after each toggle, so
        /// the switch follows the real setting rather than the last click.
        /// </summary>
        private bool _comWindows = OperatingSystem.IsWindows() && InicioComWindows.Ativo;
        private readonly MedidorDeUso _medidor = new();
        /// <summary>
        /// Cancelled in Dispose, which stops the measuring loop and cuts short its 3-second wait.
        /// </summary>
        private readonly CancellationTokenSource _parar = new();
        /// <summary>
        /// Null until the first reading arrives; both meters show "…" until then.
        /// </summary>
        private MedidorDeUso.Leitura? _uso;
        /// <summary>
        /// Becomes true only from the second reading on, because MedirSempreAsync sets it from
        /// whether a previous reading existed before replacing it; the processor figure stays
        /// hidden on the first reading.
        /// </summary>
        private bool _cpuPronta;
        /// <summary>
        /// Starts on; OnAfterRenderAsync turns it off only when storage holds exactly "off", so a
        /// missing value keeps the theme on.
        /// </summary>
        private bool _temaLigado = true;
        /// <summary>
        /// Message shown under the start-with-Windows card; cleared by the next toggle that
        /// succeeds.
        /// </summary>
        private string? _erro;
        private int _lives;
        /// <summary>
        /// Used so decimals render with a comma, as in "1,5 GB".
        /// </summary>
        private static readonly CultureInfo PtBr = new("pt-BR");

        /// <summary>
        /// Preset buttons under the slider; a button is marked active when _lives equals its value
        /// exactly, so a dragged value such as 7 highlights none.
        /// </summary>
        private static readonly (int Valor, string Efeito)[] Atalhos =
        {
            (1, "Mais leve"),
            (5, "Metade dos créditos"),
            (10, "Créditos normais"),
            (20, "O dobro")
        };

        /// <summary>
        /// Keeps the first three parts of the assembly version and falls back to "?" when the
        /// assembly has no version.
        /// </summary>
        private static readonly string Versao = typeof(Configuracoes).Assembly
            .GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";

        /// <summary>
        /// Counts live channels other than the user's own Twitch login, compared without case; when
        /// Login is null, every channel with an Id is counted.
        /// </summary>
        private int NoAr => Store.LiveChannels.Count(c => !string.Equals(c.Id, Twitch.Login, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// With no channels live the share is 100. Otherwise the streams that can actually play,
        /// min(_lives, NoAr), are divided by the target, min(10, NoAr). With 30 live: 5 streams
        /// give 50 and 20 give 200. With 4 live: 2 give 50, and 6 give min(6,4)/4 = 100. Math.Round
        /// rounds halves to even, so 1 of 8 gives 12.
        /// </summary>
        private int PercentualAgora => NoAr == 0 ? 100 : (int)Math.Round(100.0 * Math.Min(_lives, NoAr) / Math.Min(10, NoAr));

        private string MemoriaEstimada
        {
            get
            {
                // A flat estimate of 250 MB plus 300 MB per stream: 2 streams give 850 MB; 10 give
                // 3250 MB, which is shown in gigabytes with at most one decimal.
                var mb = 250 + _lives * 300;
                return mb >= 1000 ? (mb / 1000.0).ToString("0.#", PtBr) + " GB" : $"{mb} MB";
            }
        }

        /// <summary>
        /// Sequence numbers are fixed per source position and must keep rising through the method;
        /// the renderer's diff matches elements by them, so new markup needs new numbers rather
        /// than reused ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "tasks-page config");
            __builder.AddMarkupContent(2, "<div class=\"tasks-page__header\"><div><p class=\"empty-state__title\" style=\"margin: 0;\">Configurações</p>\n            <p class=\"empty-state__hint\" style=\"margin: var(--space-2) 0 0;\">\n                Como o ZenneLor funciona neste computador.\n            </p></div></div>\n\n    ");

            // Idioma
            __builder.OpenElement(3, "section");
            __builder.AddAttribute(4, "class", "credits-card config__card");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "config__linha");
            __builder.AddMarkupContent(7, "<div><h2 class=\"credits-card__title\">Idioma</h2>\n                <p class=\"credits-card__hint\">Português, English, Español.</p></div>\n            ");
            __builder.OpenComponent<SeletorIdioma>(8);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();

            // Tema do Passe
            if (Cosmeticos.TemTema)
            {
                // Only built when Cosmeticos.TemTema is true; the Cosmeticos.OnChange subscription
                // re-renders the page so the card appears or disappears when that changes.
                __builder.OpenElement(9, "section");
                __builder.AddAttribute(10, "class", "credits-card config__card");
                __builder.OpenElement(11, "div");
                __builder.AddAttribute(12, "class", "config__linha");
                __builder.AddMarkupContent(13, "<div><h2 class=\"credits-card__title\">Tema do Passe</h2>\n                    <p class=\"credits-card__hint\">Troca a cor do ZenneLor pelo dourado do Passe de Batalha.</p></div>\n                ");
                __builder.OpenElement(14, "button");
                __builder.AddAttribute(15, "type", "button");
                __builder.AddAttribute(16, "role", "switch");
                __builder.AddAttribute(17, "aria-checked", _temaLigado ? "true" : "false");
                __builder.AddAttribute(18, "class", "config__chave " + (_temaLigado ? "config__chave--ligada" : ""));
                __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AlternarTema));
                __builder.AddAttribute(20, "aria-label", "Usar o tema do Passe");
                __builder.AddMarkupContent(21, "<span class=\"config__chave-bola\"></span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Iniciar com o Windows
            __builder.OpenElement(22, "section");
            __builder.AddAttribute(23, "class", "credits-card config__card");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "config__linha");
            __builder.AddMarkupContent(26, "<div><h2 class=\"credits-card__title\">Iniciar com o Windows</h2>\n                <p class=\"credits-card__hint\">\n                    Abre sozinho quando você liga o PC, já na tela e contando horas.\n                </p></div>\n            ");
            __builder.OpenElement(27, "button");
            __builder.AddAttribute(28, "type", "button");
            __builder.AddAttribute(29, "role", "switch");
            __builder.AddAttribute(30, "aria-checked", _comWindows ? "true" : "false");
            __builder.AddAttribute(31, "class", "config__chave " + (_comWindows ? "config__chave--ligada" : ""));
            // Goes through AlternarComWindows, which may set _erro instead of changing the switch.
            __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AlternarComWindows));
            __builder.AddAttribute(33, "aria-label", "Iniciar com o Windows");
            __builder.AddMarkupContent(34, "<span class=\"config__chave-bola\"></span>");
            __builder.CloseElement();
            __builder.CloseElement();
            // Sits inside the same card as the switch, right under its row.
            if (_erro != null)
            {
                __builder.OpenElement(35, "p");
                __builder.AddAttribute(36, "class", "auth-form__error");
                __builder.AddContent(37, _erro);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\n\n    ");

            // Lives ao mesmo tempo
            __builder.OpenElement(39, "section");
            __builder.AddAttribute(40, "class", "credits-card config__card");
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "config__linha");
            __builder.AddMarkupContent(43, "<h2 class=\"credits-card__title\">Lives ao mesmo tempo</h2>\n            ");
            __builder.OpenElement(44, "strong");
            __builder.AddAttribute(45, "class", "config__numero");
            __builder.AddContent(46, _lives);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\n        ");
            __builder.AddMarkupContent(48, "<p class=\"credits-card__hint\">\n            Quantas lives tocam juntas com a janela aberta. Quem ajuda mais streamers ganha mais: 10 lives\n            pagam os créditos normais do seu plano, menos pagam proporcional e 20 pagam o dobro. Com menos de\n            10 canais no ar, tocar todos já paga o normal. Escondido perto do relógio, continua tocando e ganhando igual, só que mudo.\n        </p>\n        ");
            __builder.OpenElement(49, "input");
            __builder.AddAttribute(50, "type", "range");
            __builder.AddAttribute(51, "class", "config__barra");
            __builder.AddAttribute(52, "min", "1");
            // The range 1 to 20 matches the smallest and largest presets and the 20-stream cap
            // described in the hint text.
            __builder.AddAttribute(53, "max", 20);
            __builder.AddAttribute(54, "step", "1");
            __builder.AddAttribute(55, "value", _lives);
            __builder.AddAttribute(56, "aria-label", "Lives ao mesmo tempo");
            // oninput only updates _lives, so the number, share and estimate follow the drag
            // without saving; onchange fires on release and saves through AoSoltar.
            __builder.AddAttribute(57, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, AoArrastar));
            __builder.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AoSoltar));
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\n        ");
            __builder.OpenElement(60, "div");
            __builder.AddAttribute(61, "class", "config__opcoes");
            foreach (var (valor, efeito) in Atalhos)
            {
                __builder.OpenElement(62, "button");
                __builder.AddAttribute(63, "type", "button");
                __builder.AddAttribute(64, "class", "config__opcao " + (_lives == valor ? "config__opcao--ativa" : ""));
                // Each loop pass gets its own valor, so every button's lambda chooses its own
                // preset.
                __builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Escolher(valor)));
                __builder.OpenElement(66, "strong");
                __builder.AddContent(67, valor);
                __builder.AddContent(68, " live");
                __builder.AddContent(69, valor == 1 ? "" : "s");
                __builder.CloseElement();
                __builder.AddMarkupContent(70, "\n                    ");
                __builder.OpenElement(71, "span");
                __builder.AddContent(72, efeito);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(73, "\n        ");
            __builder.OpenElement(74, "p");
            __builder.AddAttribute(75, "class", "config__ganho");
            __builder.AddMarkupContent(76, "\n            Créditos agora: ");
            __builder.OpenElement(77, "strong");
            __builder.AddContent(78, PercentualAgora);
            __builder.AddContent(79, "%");
            __builder.CloseElement();
            __builder.AddMarkupContent(80, " do normal\n            ");
            // The counter text is built from NoAr, the same count PercentualAgora uses, so the
            // figure and the percentage always agree.
            __builder.AddContent(81, NoAr == 0
                ? "(ninguém no ar com impulso: paga o normal)"
                : $"({NoAr} {(NoAr == 1 ? "canal" : "canais")} no ar com impulso)");
            __builder.CloseElement();
            __builder.AddMarkupContent(82, "\n        ");
            __builder.OpenElement(83, "div");
            __builder.AddAttribute(84, "class", "config__medidor");
            __builder.AddAttribute(85, "aria-live", "polite");
            __builder.OpenElement(86, "div");
            __builder.AddMarkupContent(87, "<span class=\"config__medidor-rotulo\">Memória agora</span>\n                ");
            __builder.OpenElement(88, "strong");
            // The memory figure comes from the measured reading, not from MemoriaEstimada.
            __builder.AddContent(89, _uso == null ? "…" : FormatarMemoria(_uso.MemoriaBytes));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(90, "\n            ");
            __builder.OpenElement(91, "div");
            __builder.AddMarkupContent(92, "<span class=\"config__medidor-rotulo\">Processador agora</span>\n                ");
            __builder.OpenElement(93, "strong");
            // Hidden until a second reading exists; see _cpuPronta.
            __builder.AddContent(94, _uso == null || !_cpuPronta ? "…" : _uso.ProcessadorPorcento.ToString("0", PtBr) + "%");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(95, "\n            ");
            __builder.AddMarkupContent(96, "<span class=\"config__medidor-nota\">O app e as lives tocando, medido neste PC a cada 3 segundos.</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(97, "\n        ");
            __builder.OpenElement(98, "p");
            // Above 8 streams the estimate gets the alert class and a warning sentence; the same
            // threshold drives both.
            __builder.AddAttribute(99, "class", "config__memoria " + (_lives > 8 ? "config__memoria--alerta" : ""));
            __builder.AddMarkupContent(100, "\n            Uso estimado: cerca de ");
            __builder.AddContent(101, MemoriaEstimada);
            __builder.AddMarkupContent(102, " de memória.\n");
            if (_lives > 8)
            {
                __builder.AddContent(103, " Se o PC ficar lento ou as lives travarem, diminua.");
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(104, "\n\n    ");

            // Conta
            __builder.OpenElement(105, "section");
            __builder.AddAttribute(106, "class", "credits-card config__card");
            __builder.OpenElement(107, "div");
            __builder.AddAttribute(108, "class", "config__linha");
            __builder.OpenElement(109, "div");
            __builder.AddMarkupContent(110, "<h2 class=\"credits-card__title\">Conta</h2>\n                ");
            __builder.OpenElement(111, "p");
            __builder.AddAttribute(112, "class", "credits-card__hint");
            // With no email, or an email ending in the given suffix, the account is described by
            // its Twitch connection instead, with the login appended when known.
            var email = Auth.CurrentUser?.Email;
            string conta;
            if (email == null || email.EndsWith(".zennelor.example"))
            {
                var login = Twitch.Login;
                conta = "Conectado pela Twitch" + (login != null ? " (" + login + ")" : "");
            }
            else
            {
                conta = email;
            }
            __builder.AddContent(113, conta);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(114, "\n            ");
            __builder.OpenElement(115, "button");
            __builder.AddAttribute(116, "type", "button");
            __builder.AddAttribute(117, "class", "config__sair");
            // Calls SignOutAsync with null; the returned task is awaited by the event callback.
            __builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Auth.SignOutAsync(null)));
            __builder.AddContent(119, "Sair da conta");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(120, "\n\n    ");

            // Contas da Twitch
            __builder.OpenElement(121, "section");
            __builder.AddAttribute(122, "class", "config__card");
            __builder.OpenComponent<ContasTwitch>(123);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(124, "\n\n    ");

            // Acessos
            __builder.OpenElement(125, "section");
            __builder.AddAttribute(126, "class", "credits-card config__card");
            __builder.AddMarkupContent(127, "<h2 class=\"credits-card__title\">Acessos</h2>\n        ");
            __builder.AddMarkupContent(128, "<p class=\"credits-card__hint\">Onde a sua conta está aberta. Se aparecer um aparelho que não é seu, desconecte e troque a senha.</p>\n        ");
            __builder.OpenComponent<AcessosConta>(129);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(130, "\n\n    ");

            __builder.OpenElement(131, "p");
            __builder.AddAttribute(132, "class", "config__versao");
            __builder.AddContent(133, "ZenneLor v");
            __builder.AddContent(134, Versao);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        /// <summary>
        /// Uses decimal units and integer division for megabytes: 734_500_000 bytes show as "734
        /// MB", and 1_500_000_000 as "1,5 GB".
        /// </summary>
        private static string FormatarMemoria(long bytes) => bytes < 1_000_000_000
            ? $"{bytes / 1_000_000} MB"
            : (bytes / 1_000_000_000.0).ToString("0.0", PtBr) + " GB";

        /// <summary>
        /// Runs for the page's whole life, started unawaited in OnInitialized. Each pass measures
        /// off the UI thread, stores the reading, asks for a re-render and waits 3 seconds.
        /// Cancelling _parar ends the wait with TaskCanceledException, which is caught so the loop
        /// ends quietly.
        /// </summary>
        private async Task MedirSempreAsync()
        {
            try
            {
                while (!_parar.IsCancellationRequested)
                {
                    var leitura = await Task.Run(_medidor.Medir);
                    // Must run before _uso is replaced, or the first reading would already count
                    // as the second.
                    _cpuPronta = _uso != null;
                    _uso = leitura;
                    StateHasChanged();
                    await Task.Delay(TimeSpan.FromSeconds(3), _parar.Token);
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Text that isn't a whole number is ignored, and nothing is saved here.
        /// </summary>
        private void AoArrastar(ChangeEventArgs e)
        {
            if (int.TryParse(e.Value?.ToString(), out var n))
                _lives = n;
        }

        /// <summary>
        /// Ignores a value that doesn't parse; otherwise saves through Escolher like a preset
        /// click.
        /// </summary>
        private Task AoSoltar(ChangeEventArgs e)
        {
            if (!int.TryParse(e.Value?.ToString(), out var n))
                return Task.CompletedTask;
            return Escolher(n);
        }

        /// <summary>
        /// Sets _lives before saving so the screen updates at once; the returned save task is
        /// awaited by the event callback.
        /// </summary>
        private Task Escolher(int n)
        {
            _lives = n;
            return Store.SetLivesAsync(n);
        }

        /// <summary>
        /// Every subscription made here has a matching removal in Dispose; without it the services
        /// would keep calling back into a closed page.
        /// </summary>
        protected override void OnInitialized()
        {
            _lives = Store.Lives;
            if (OperatingSystem.IsWindows()) _ = MedirSempreAsync();
            InicioComWindows.Mudou += AoMudar;
            Store.OnChange += Redesenhar;
            Cosmeticos.OnChange += Redesenhar;
        }
        /// <summary>
        /// Change events may arrive off the renderer's context, so the state change and re-render
        /// are sent through InvokeAsync.
        /// </summary>
        private void AoMudar() => InvokeAsync(() => { _comWindows = OperatingSystem.IsWindows() && InicioComWindows.Ativo; StateHasChanged(); });

        /// <summary>
        /// Reloads _lives from Store as well as re-rendering, so a count changed elsewhere replaces
        /// the shown one.
        /// </summary>
        private void Redesenhar() => InvokeAsync(() => { _lives = Store.Lives; StateHasChanged(); });

        private void AlternarComWindows()
        {
            // Definir reports success as a bool; on failure the message is shown, and Ativo is
            // reread either way so the switch shows the real state.
            _erro = OperatingSystem.IsWindows() && InicioComWindows.Definir(!_comWindows) ? null : "O Windows não deixou mudar esta opção neste computador.";
            _comWindows = OperatingSystem.IsWindows() && InicioComWindows.Ativo;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs once, after the first render, when JS calls can be made; the following
            // StateHasChanged shows the stored theme state.
            if (!firstRender) return;
            try
            {
                var salvo = await JS.InvokeAsync<string>("appStorage.get", "ltl-tema-passe");
                // Any value other than "off", including null, leaves the theme on.
                _temaLigado = salvo != "off";
                StateHasChanged();
            }
            catch (JSException) { }
        }

        [Inject] private CosmeticosService Cosmeticos { get; set; } = default!;
        [Inject] private ITwitchConta Twitch { get; set; } = default!;

        /// <summary>
        /// Flips the flag, tries to save it, and applies the theme even when the save throws
        /// JSException, so the look matches the switch for this session.
        /// </summary>
        private async Task AlternarTema()
        {
            _temaLigado = !_temaLigado;
            try { await JS.InvokeVoidAsync("appStorage.set", "ltl-tema-passe", _temaLigado ? "on" : "off"); }
            catch (JSException) { }
            await TemaPasse.AplicarAsync(JS, Cosmeticos, Auth);
        }

        [Inject] private ChannelStore Store { get; set; } = default!;
        [Inject] private SupabaseAuthService Auth { get; set; } = default!;

        /// <summary>
        /// Cancelling _parar stops the measuring loop; the three removals undo the subscriptions
        /// from OnInitialized.
        /// </summary>
        public void Dispose()
        {
            Cosmeticos.OnChange -= Redesenhar;
            _parar.Cancel();
            InicioComWindows.Mudou -= AoMudar;
            Store.OnChange -= Redesenhar;
        }
    }
}
