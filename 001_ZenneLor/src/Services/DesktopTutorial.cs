/*
 * Opens the video tutorial on the community website in the default browser, through Site.Abrir,
 * which ignores a launch failure. The sign-in screen and the support-account screen call Abrir.
 */
namespace ZenneLor.Services;

public sealed class DesktopTutorial : ITutorial
{
    // Caminho do tutorial no site. Nada no código diz qual é; "/tutorial" é suposto.
    private const string Caminho = "/tutorial";

    public void Abrir() => Site.Abrir(Caminho);
}
