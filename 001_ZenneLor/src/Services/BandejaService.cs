/*
 * Keeps the app alive in the notification area. Iniciar builds the tray icon and its menu on a
 * dedicated STA thread with its own message loop, separate from the Photino window's thread. The
 * window's closing handler must call AoClicarNoX, which turns a close into a hide. Mostrar brings
 * the window back, and Sair sets a flag so the next close really closes. Work for the tray thread
 * goes through a hidden control, and window calls go through the window's Invoke.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Photino.NET;

namespace ZenneLor.Services;

/// <summary>Ícone no tray perto do relógio + fechar no X esconde a janela (Photino para na
/// primeira janela a fechar — sem isso o rastreio morreria com a janela).</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class BandejaService
{
    // ShowWindow(hwnd, SW_SHOW): torna visível de novo, preservando tamanho e posição.
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    // Traz a janela pra frente ao voltar do tray.
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Used to choose restore rather than plain show when the window is minimized.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint hWnd);

    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;
    private const int SW_RESTORE = 9;

    private PhotinoWindow? _janela;
    private NotifyIcon? _icone;
    private Control? _filaDoIcone;
    /// <summary>
    /// Once Sair sets this, AoClicarNoX stops intercepting and lets the real close through.
    /// </summary>
    private bool _saindo;

    /// <summary>Disparado quando a janela some pro tray (X).</summary>
    public event Action? Escondendo;

    /// <summary>Quando o user fecha pelo X (a janela continua rodando no tray).</summary>
    public bool Escondida { get; private set; }

    /// <summary>Disparado quando a janela volta do tray.</summary>
    public event Action? Reaberto;

    public void Iniciar(PhotinoWindow janela, string caminhoIcone)
    {
        _janela = janela;

        // Ícone/menu/evento no MESMO thread (com loop de mensagens), separado do thread do Photino.
        // O controle-fila é criado antes do Application.Run pra receber chamadas nesse thread.
        var pronto = new ManualResetEventSlim();
        var tela = new Thread(() =>
        {
            _filaDoIcone = new Control();
            // The handle exists before pronto is signaled, so BeginInvoke works from other threads
            // right away. NaThreadDoIcone skips any call made while there is no handle.
            _filaDoIcone.CreateControl(); // handle agora, antes de qualquer evento do ícone

            var menu = new ContextMenuStrip();
            menu.Items.Add("Abrir ZenneLor", null, (_, _) => Mostrar());
            menu.Items.Add("Sair", null, (_, _) => Sair());
            _icone = new NotifyIcon
            {
                Icon = File.Exists(caminhoIcone) ? new System.Drawing.Icon(caminhoIcone) : System.Drawing.SystemIcons.Application,
                Text = "ZenneLor",
                ContextMenuStrip = menu,
                Visible = true
            };
            _icone.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left) Mostrar(); // menu quem abre é o botão direito
            };
            // This is signaled before Application.Run blocks, which frees the caller while the
            // loop keeps running. The thread is a background thread, so it does not keep the
            // process alive.
            pronto.Set();
            Application.Run();
        })
        { IsBackground = true, Name = "Icone perto do relogio" };
        // WinForms controls and the tray menu need a single-threaded apartment.
        tela.SetApartmentState(ApartmentState.STA);
        tela.Start();
        // The wait gives up after five seconds, and Iniciar returns either way.
        pronto.Wait(TimeSpan.FromSeconds(5)); // espera o ícone estar pronto
    }

    /// <summary>Chamado no WindowClosing: esconde em vez de fechar, sempre que o ícone existir.</summary>
    public bool AoClicarNoX()
    {
        // Returns false, letting the window really close, while quitting, before Iniciar, or when
        // the icon was never created.
        if (_saindo || _janela == null || _icone == null) return false;
        Esconder();
        return true;
    }

    private void Esconder()
    {
        if (_janela == null) return;
        Escondida = true;
        Escondendo?.Invoke();
        // Esconde de forma assíncrona, depois de um pequeno atraso, fora do handler do fechar.
        var janela = _janela;
        System.Threading.Tasks.Task.Run(async () =>
        {
            // The 700 ms delay lets the closing handler return first. The hide is then passed to
            // the window's own thread.
            await System.Threading.Tasks.Task.Delay(700);
            janela.Invoke(() => ShowWindow(janela.WindowHandle, SW_HIDE));
        });
    }

    public void Mostrar()
    {
        if (_janela == null) return;
        var hwnd = _janela.WindowHandle;
        Escondida = false;
        // Example: a minimized window gets SW_RESTORE. A maximized window that was hidden gets
        // SW_SHOW and stays maximized.
        ShowWindow(hwnd, IsIconic(hwnd) ? SW_RESTORE : SW_SHOW); // não tira a maximização se já tiver
        SetForegroundWindow(hwnd);
        Reaberto?.Invoke();
    }

    private void Sair()
    {
        _saindo = true;
        NaThreadDoIcone(() =>
        {
            if (_icone != null) _icone.Visible = false;
        });
        // _saindo is already true, so AoClicarNoX returns false and this close goes through.
        _janela?.Invoke(() => _janela.Close()); // dispara o WindowClosing de verdade agora
    }

    private void NaThreadDoIcone(Action acao)
    {
        var fila = _filaDoIcone;
        if (fila is { IsHandleCreated: true }) fila.BeginInvoke(acao);
    }
}
