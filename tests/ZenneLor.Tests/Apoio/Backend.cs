using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ZenneLor.Services;

namespace ZenneLor.Tests.Apoio;

/// <summary>
/// Starts the backend stand-in (stubs/Supabase) once per test run on a free 127.0.0.1 port, points
/// SupabaseConfig at it as the program's LTL_SUPABASE_URL does, and puts the browser stand-in first
/// on PATH so the OAuth flows complete. The process ends with the test run.
/// </summary>
public static class Backend
{
    public static string Raiz { get; } = AcharRaiz();
    public static string LogDoNavegador { get; } = Path.Combine(Path.GetTempPath(), $"xdg-open-{Environment.ProcessId}.log");

    private static readonly Lazy<string> _url = new(Iniciar);
    public static string Url => _url.Value;

    private static string AcharRaiz()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "ZenneLor.slnx"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("ZenneLor.slnx not found");
    }

    /// <summary>A client whose server is unreachable: a free 127.0.0.1 port that nothing listens on.</summary>
    public static HttpClient SemRede() => new() { BaseAddress = new Uri($"http://127.0.0.1:{PortaLivre()}") };

    private static int PortaLivre()
    {
        var escuta = new TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        var porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
        escuta.Stop();
        return porta;
    }

    private static string Iniciar()
    {
        var porta = PortaLivre();
        // Same configuration folder (Debug/Release) as this test assembly.
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(Raiz, "stubs", "Supabase", "bin", config, "net10.0", "StubSupabase.dll");
        var processo = Process.Start(new ProcessStartInfo("dotnet", [dll, porta.ToString()]))!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { processo.Kill(); } catch { } };
        var url = $"http://127.0.0.1:{porta}";
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try { http.GetAsync(url + "/").Wait(); break; }
            catch when (i < 150 && !processo.HasExited) { Thread.Sleep(200); }
        }
        SupabaseConfig.UsarProjetoDeTeste(url, "stub-publishable-key");
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(Raiz, "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", LogDoNavegador);
        return url;
    }
}
