/*
 * Manages the per-user Run registry value that launches the app at sign-in with a marker argument.
 * Ativo reads whether the value exists. Definir writes or deletes it and raises Mudou only on
 * success. Atualizar rewrites it at startup so it follows the executable's current path. Registry
 * access errors become false instead of exceptions.
 */
using System.Runtime.Versioning;

namespace ZenneLor.Services;

/// <summary>"Iniciar com o Windows" do usuário: entrada em HKCU\...\Run apontando pro executável
/// atual com "--com-windows".</summary>
[SupportedOSPlatform("windows")]
public static class InicioComWindows
{
    public const string Argumento = "--com-windows";
    private const string Chave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Nome = "ZenneLor";

    /// <summary>Disparado quando a entrada da Run é criada/removida (botão no app).</summary>
    public static event Action? Mudou;

    public static bool Ativo
    {
        get
        {
            // Only a string value counts as enabled, and a missing key or value gives false.
            try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Chave); return k?.GetValue(Nome) is string; }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return false; }
        }
    }

    public static bool Definir(bool ligar)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Chave, true);
            if (ligar)
            {
                var comando = Comando();
                // Without a known process path nothing is written, and false is returned.
                if (comando == null) return false;
                k.SetValue(Nome, comando);
            }
            else
            {
                // Passing false means deleting a value that is already absent is not an error.
                k.DeleteValue(Nome, false);
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Política de grupo no Windows pode bloquear escrita em Software\Microsoft\Windows\CurrentVersion\Run.
            return false;
        }
        // Reached only after a successful write or delete, so listeners never hear about failed
        // attempts.
        Mudou?.Invoke();
        return true;
    }

    /// <summary>Chamado no boot: se o app roda da pasta "current" da instalação e a entrada
    /// existe, ela é regravada com o caminho atual.</summary>
    public static void Atualizar()
    {
        // Runs only from a path containing a current folder and only when the entry already
        // exists, so it never turns the option on by itself.
        if (Environment.ProcessPath?.Contains("\\current\\", StringComparison.OrdinalIgnoreCase) == true && Ativo)
            Definir(true);
    }

    private static string? Comando()
    {
        var exe = Environment.ProcessPath;
        // The path is quoted so that spaces in it keep it a single argument, with the marker
        // argument after it.
        return string.IsNullOrEmpty(exe) ? null : $"\"{exe}\" {Argumento}";
    }
}
