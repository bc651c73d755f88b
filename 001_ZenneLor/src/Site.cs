/*
 * Opens the community website, Endereco plus a path, in the default browser and ignores any launch
 * failure.
 */
using System.Diagnostics;

namespace ZenneLor;

public static class Site
{
    public const string Endereco = "https://sala.example";

    public static void Abrir(string caminho = "/")
    {
        try
        {
            Process.Start(new ProcessStartInfo(Endereco + caminho) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
