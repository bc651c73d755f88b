/*
 * Holds the backend URL and publishable key that the app reads. Both start as the production pair,
 * and one call can repoint them to a test project. That call refuses the production URL.
 */
namespace ZenneLor.Services;

public static class SupabaseConfig
{
    public const string UrlProducao = "https://projeto-producao.supabase.example";
    public const string PublishableKeyProducao = "<SUPABASE_PUBLISHABLE_KEY>";

    // Valores que o app usa. Começam como os de produção; a Simulação troca por
    // UsarProjetoDeTeste(), que aponta para o banco de teste.
    public static string Url { get; private set; } = UrlProducao;
    public static string PublishableKey { get; private set; } = PublishableKeyProducao;

    /// <summary>
    /// Both the check and the stored URL ignore trailing slashes, so the production URL with a '/'
    /// on the end still throws. The key is stored as given, with no check.
    /// </summary>
    public static void UsarProjetoDeTeste(string url, string publishableKey)
    {
        // Blindagem: nunca aceitar a URL de produção aqui, mesmo se algo passar por engano.
        if (url.TrimEnd('/') == UrlProducao)
        {
            throw new InvalidOperationException("A simulação não pode usar o Supabase de produção.");
        }

        Url = url.TrimEnd('/');
        PublishableKey = publishableKey;
    }
}
