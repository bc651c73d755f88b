/*
 * Measures the memory and processor use of this app together with every process it started,
 * directly or through descendants. ArvoreDoApp takes a Toolhelp snapshot to map each process to
 * its parent and grows a set outward from the current process id. Medir then sums working set and
 * total processor time over that set. The processor share is computed against the per-process times
 * saved in _cpuPorProcesso and _quandoAntes by the previous call, so the first call always reports 0.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZenneLor.Services;

[SupportedOSPlatform("windows")]
public sealed class MedidorDeUso
{
    private const uint TH32CS_SNAPPROCESS = 0x00000002;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32
    {
        /// <summary>
        /// dwSize must hold the struct's own size before Process32First, or the enumeration fails.
        /// </summary>
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)]
    private static extern bool Process32First(nint hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(nint hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Together these hold the previous sample. _quandoAntes staying default marks that no sample
    /// has been taken yet.
    /// </summary>
    private DateTime _quandoAntes;
    private Dictionary<int, TimeSpan> _cpuPorProcesso = new();

    public Leitura Medir()
    {
        var arvore = ArvoreDoApp();

        long memoria = 0;
        var cpuNovo = TimeSpan.Zero;
        var atual = new Dictionary<int, TimeSpan>();
        var processos = 0;
        foreach (var id in arvore)
        {
            // A process that exits between the snapshot and this lookup, or cannot be read, is
            // skipped and left out of the count.
            try
            {
                using var processo = Process.GetProcessById(id);
                memoria += processo.WorkingSet64;
                var tempo = processo.TotalProcessorTime;
                var antes = _cpuPorProcesso.GetValueOrDefault(id);
                cpuNovo += tempo >= antes ? tempo - antes : tempo;
                atual[id] = tempo;
                processos++;
            }
            catch (Exception e) when (e is ArgumentException
                                       or InvalidOperationException
                                       or System.ComponentModel.Win32Exception)
            {
            }
        }

        var agora = DateTime.UtcNow;
        double porcento = 0;
        if (_quandoAntes != default)
        {
            // The budget is wall time multiplied by core count. For example, 1000 ms on 4 cores
            // gives 4000 ms, so 200 ms of new CPU time reports 5%, clamped to the 0–100 range.
            var decorrido = (agora - _quandoAntes).TotalMilliseconds * Environment.ProcessorCount;
            if (decorrido > 0)
                porcento = Math.Clamp(cpuNovo.TotalMilliseconds / decorrido * 100, 0, 100);
        }
        _cpuPorProcesso = atual;
        _quandoAntes = agora;

        return new Leitura(memoria, porcento, processos);
    }

    public record Leitura(long MemoriaBytes, double ProcessadorPorcento, int Processos);

    private static HashSet<int> ArvoreDoApp()
    {
        var pais = new Dictionary<int, int>();
        var foto = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // If the snapshot fails, only this process is measured.
        if (foto == IntPtr.Zero || foto == new IntPtr(-1))
            return [Environment.ProcessId];

        try
        {
            var entrada = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
            if (Process32First(foto, ref entrada))
            {
                do
                {
                    pais[(int)entrada.th32ProcessID] = (int)entrada.th32ParentProcessID;
                } while (Process32Next(foto, ref entrada));
            }
        }
        finally
        {
            CloseHandle(foto);
        }

        var arvore = new HashSet<int> { Environment.ProcessId };
        bool cresceu;
        // Repeats passes until one adds nothing, so grandchildren are found even when they are
        // listed before their parents.
        do
        {
            cresceu = false;
            foreach (var (filho, pai) in pais)
            {
                // Entries that list themselves as their own parent are skipped.
                if (arvore.Contains(filho) || !arvore.Contains(pai) || filho == pai) continue;
                arvore.Add(filho);
                cresceu = true;
            }
        } while (cresceu);
        return arvore;
    }
}
