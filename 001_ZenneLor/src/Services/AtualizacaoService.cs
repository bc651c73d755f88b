/*
 * Runs a background update loop through Velopack. Iniciar starts one task that checks the update
 * server, downloads any newer release and schedules it for when the process exits. The manager is
 * created on the first check and reused. The last downloaded release is kept so later checks skip
 * versions that are not newer. OnChange fires when Pronta starts returning that version, and
 * ReiniciarAgora applies it at once.
 */
using Velopack;
using Velopack.Sources;

namespace ZenneLor.Services;

/// <summary>Velopack + nosso servidor: procura versão nova no <see cref="Endereco"/>, baixa, e no
/// fechar do app ela é aplicada. O app segue normal até a versão nova ser aplicada.</summary>
public class AtualizacaoService
{
    private const string Endereco = "https://updates.example/atualizacoes";
    private static readonly TimeSpan Intervalo = TimeSpan.FromHours(2);

    private UpdateManager? _gerenciador;
    private UpdateInfo? _baixada; // nova versão pronta pra trocar
    private bool _rodando;

    /// <summary>Para o rodapé do app: versão que já está no disco esperando um fechar/abrir.</summary>
    public string? Pronta => _baixada?.TargetFullRelease.Version.ToString();

    /// <summary>Liga a busca em segundo plano (se já não estiver rodando).</summary>
    public void Iniciar()
    {
        // The flag stops repeated calls from starting a second loop. It is never reset, so the
        // loop runs for the whole process.
        if (_rodando) return;
        _rodando = true;
        _ = Task.Run(LacoAsync);
    }

    private async Task LacoAsync()
    {
        while (true)
        {
            await ProcurarAsync();
            // The delay comes after each check, so the first check runs as soon as the loop
            // starts.
            await Task.Delay(Intervalo);
        }
    }

    private async Task ProcurarAsync()
    {
        try
        {
            _gerenciador ??= new UpdateManager(new SimpleWebSource(Endereco));

            // Instalação de desenvolvimento (rodou direto do build): sem auto-update.
            if (!_gerenciador.IsInstalled) return;

            var nova = await _gerenciador.CheckForUpdatesAsync();
            if (nova == null) return; // já está na mais nova
            // Example: with 1.2.0 already downloaded and the server still reporting 1.2.0, nothing
            // is downloaded again. A 1.3.0 would be downloaded and replace it.
            if (_baixada != null && _baixada.TargetFullRelease.Version >= nova.TargetFullRelease.Version)
                return; // já baixada — esperando o próximo fechar/abrir

            await _gerenciador!.DownloadUpdatesAsync(nova);
            // The apply step is scheduled for this process's exit, so the running app is not
            // interrupted and the new version takes effect on the next close and reopen.
            _gerenciador.WaitExitThenApplyUpdates(nova, false, true);
            _baixada = nova;
            OnChange?.Invoke(); // rodapé passa a mostrar a atualização disponível
        }
        catch
        {
            // Sem internet, servidor fora do ar, etc.: silencioso — tenta de novo no próximo ciclo.
        }
    }

    /// <summary>Só dispara se a nova versão já tiver sido baixada.</summary>
    public void ReiniciarAgora()
    {
        if (_gerenciador == null || _baixada == null) return;
        try { _gerenciador.ApplyUpdatesAndRestart(_baixada); } catch { }
    }

    /// <summary>Para o rodapé (nova versão pronta) se atualizar na tela.</summary>
    public event Action? OnChange;
}
