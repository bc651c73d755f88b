/*
 * Display helpers: an elapsed live-time label, an uppercase initial for a slug, and a shared pt-BR
 * culture.
 */
using System.Globalization;

namespace ZenneLor.Components;

public static class Formatos
{
    public static string TempoAoVivo(DateTimeOffset? inicio)
    {
        if (inicio is not { } comeco)
            return "•";

        var decorrido = DateTimeOffset.UtcNow - comeco;
        if (decorrido < TimeSpan.Zero)
            return "•";

        // Under an hour shows minutes, at least 1, so 30 s gives 1min. Beyond that, total hours
        // are used, so 25h05m gives 25h05.
        if (decorrido.TotalHours < 1)
            return $"{Math.Max(decorrido.Minutes, 1)}min";

        return $"{(int)decorrido.TotalHours}h{decorrido.Minutes:00}";
    }

    public static string Inicial(string slug)
    {
        if (slug.Length <= 0)
            return "?";

        return slug.Substring(0, 1).ToUpperInvariant();
    }

    public static readonly CultureInfo PtBr = new("pt-BR");
}
