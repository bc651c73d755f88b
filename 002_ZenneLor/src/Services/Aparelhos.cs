/*
 * Turns a session User-Agent string into a readable label, such as "Chrome no Windows".
 */
namespace ZenneLor.Services;

/// Nome legível do aparelho a partir do User-Agent da sessão.
public static class Aparelhos
{
    public static string Descrever(string? userAgent)
    {
        var ua = userAgent ?? "";
        if (ua.Contains("ZenneLor-App", StringComparison.OrdinalIgnoreCase))
            return "App do ZenneLor";
        if (ua.Contains("Deno", StringComparison.OrdinalIgnoreCase))
            return "Entrada pela Kick";
        // This check comes after the app and Kick checks, and a null agent already became ""
        // above.
        if (string.IsNullOrWhiteSpace(ua))
            return "App do ZenneLor (versão antiga)";

        // Edge e Opera mentem no token Chrome/, por isso vêm primeiro.
        var nav = ua.Contains("Edg/") ? "Edge"
                : ua.Contains("OPR/") || ua.Contains("Opera") ? "Opera"
                : ua.Contains("Firefox/") ? "Firefox"
                : ua.Contains("Chrome/") || ua.Contains("CriOS/") ? "Chrome"
                : ua.Contains("Safari/") ? "Safari"
                : "Navegador";

        // Android agents also contain "Linux", and iPhone agents contain "Mac OS X", so those two
        // are tested before Linux and Mac.
        var so = ua.Contains("Android") ? "Android"
               : ua.Contains("iPhone") ? "iPhone"
               : ua.Contains("iPad") ? "iPad"
               : ua.Contains("Windows") ? "Windows"
               : ua.Contains("Mac OS X") || ua.Contains("Macintosh") ? "Mac"
               : ua.Contains("Linux") ? "Linux"
               : null;

        // For example, a Windows agent carrying "Chrome/" and "Safari/" matches Chrome first and
        // Windows, giving "Chrome no Windows".
        return so == null ? nav : $"{nav} no {so}";
    }
}
