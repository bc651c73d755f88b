/*
 * Protects the stored session before SupabaseAuthService writes it to the web view's storage, and
 * opens it again on read. It seals the text with AES-GCM under a random key kept in a file in the
 * user's local app data folder (readable only by the user), so a copied storage blob is useless on
 * another account or machine. A text that does not open (an older plain session, or one sealed
 * with another key) comes back as it was, and the JSON read that follows rejects it.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenneLor.Services;

public static class SessaoProtegida
{
    private const int TamanhoNonce = 12;
    private const int TamanhoTag = 16;

    private static readonly Lazy<byte[]> Chave = new(LerOuCriarChave);

    private static string CaminhoDaChave => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneLor", "sessao.chave");

    public static string Proteger(string texto)
    {
        var aberto = Encoding.UTF8.GetBytes(texto);
        var selado = new byte[TamanhoNonce + TamanhoTag + aberto.Length];
        var nonce = selado.AsSpan(0, TamanhoNonce);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Chave.Value, TamanhoTag);
        aes.Encrypt(nonce, aberto, selado.AsSpan(TamanhoNonce + TamanhoTag), selado.AsSpan(TamanhoNonce, TamanhoTag));
        return Convert.ToBase64String(selado);
    }

    public static string Abrir(string texto)
    {
        try
        {
            var selado = Convert.FromBase64String(texto);
            var aberto = new byte[selado.Length - TamanhoNonce - TamanhoTag];
            using var aes = new AesGcm(Chave.Value, TamanhoTag);
            aes.Decrypt(selado.AsSpan(0, TamanhoNonce), selado.AsSpan(TamanhoNonce + TamanhoTag),
                selado.AsSpan(TamanhoNonce, TamanhoTag), aberto);
            return Encoding.UTF8.GetString(aberto);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or OverflowException)
        {
            return texto;
        }
    }

    private static byte[] LerOuCriarChave()
    {
        var caminho = CaminhoDaChave;
        if (File.Exists(caminho) && File.ReadAllBytes(caminho) is { Length: 32 } guardada)
            return guardada;
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        var nova = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(caminho, nova);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(caminho, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return nova;
    }
}
