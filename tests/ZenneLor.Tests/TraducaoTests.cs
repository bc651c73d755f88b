#pragma warning disable BL0006 // the render tree, read as the page gets it
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Bunit;
using Microsoft.AspNetCore.Components.RenderTree;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// The language switch: ltlI18n (A/wwwroot/index.html) translates each text node of the page by the
// table in A/wwwroot/traducoes.js.
public class TraducaoTests
{
    // Job: the language switch: the table has English and Spanish for every text that the sign-in
    // screen, the gates and each page of the Sidebar render, as the page gets them (node by node, or
    // an element's pieces as one sentence). Names, e-mails, codes and the stand-in's own texts aside.
    [Fact]
    public async Task Traducao_TabelaCobreOsTextosDasTelas()
    {
        var tabela = Tabela.Carregar();
        var faltam = new List<string>();
        void Ver(BunitContext app, int tela) => faltam.AddRange(Tabela.Textos(app.Renderer, tela)
            .Where(t => !tabela.Cobre(t) && !Dado(string.Concat(t))).Select(t => string.Join("|", t)));

        using (var fora = new AppDeTeste())
        {
            var entrar = fora.Render<AuthScreen>();
            Ver(fora, entrar.ComponentId);
            entrar.FindAll("button.auth-tab")[1].Click();
            Ver(fora, entrar.ComponentId);
            await fora.NovaContaAsync();
            var portao = PortaoTests.Layout(fora);
            portao.WaitForElement("h1", NoShell.Espera);
            Ver(fora, portao.ComponentId);
            await NoShell.RpcAsync(fora, "twitch_oauth_exchange", new { code = Guid.NewGuid().ToString("N")[..8] });
            await portao.InvokeAsync(() => fora.Servico<ITwitchConta>().RefreshStatusAsync(fora.Auth));
            portao.WaitForAssertion(() => Assert.Equal("Agora, a sua conta de apoio", portao.Find("h1").TextContent.Trim()), NoShell.Espera);
            Ver(fora, portao.ComponentId);
        }

        using var app = await NoShell.NovoMembroAsync();
        var inicio = Rota.Abrir(app, "/");
        foreach (var rota in inicio.FindAll("nav.sidebar a[href]").Select(a => a.GetAttribute("href")!).ToList())
        {
            var tela = Rota.Abrir(app, rota);
            // Until the page's data has come: the markup stops changing (the crash round never does).
            for (var (antes, i) = ("", 0); antes != tela.Markup && i < 10; i++, await Task.Delay(300)) antes = tela.Markup;
            Ver(app, tela.ComponentId);
        }

        Assert.Empty(faltam.Distinct());
    }

    /// <summary>Logins, e-mails, referral codes, and the texts the stand-in itself writes.</summary>
    static bool Dado(string texto) =>
        Regex.IsMatch(texto.Trim(), @"^@?[a-z0-9_]+$|^\S+@\S+\.\w+$|^[0-9A-F]{6}$") || texto.Trim() == "Créditos de boas-vindas";
}

/// <summary>
/// The host page's translation table. A text is covered when it has no letters, is a key, or fits a
/// pattern whose {n} each hold a number, a name (no space) or another covered text.
/// </summary>
static class Tabela
{
    public sealed record Dados(HashSet<string> Chaves, List<Regex> Padroes)
    {
        /// <summary>A node, or an element's pieces: the whole sentence, or each piece on its own.</summary>
        public bool Cobre(string[] pedacos) => Cobre(string.Concat(pedacos)) || pedacos.All(Cobre);

        public bool Cobre(string texto)
        {
            var chave = Regex.Replace(texto, @"\s+", " ").Trim();
            return !chave.Any(char.IsLetter) || Chaves.Contains(chave) || Padroes.Any(p =>
                p.Match(chave) is { Success: true } m && m.Groups.Values.Skip(1).All(g => !g.Value.Trim().Contains(' ') || Cobre(g.Value)));
        }
    }

    static readonly MethodInfo Frames = typeof(Renderer).GetMethod("GetCurrentRenderTreeFrames", BindingFlags.NonPublic | BindingFlags.Instance)!;

    public static Dados Carregar()
    {
        var js = File.ReadAllText(Path.Combine(Backend.Raiz, "001_ZenneLor", "src", "wwwroot", "traducoes.js"));
        var textos = JsonSerializer.Deserialize<Dictionary<string, string[]>>(js[js.IndexOf("= {")..(js.LastIndexOf('}') + 1)][2..])!;
        Assert.All(textos.Values, par => Assert.Equal(2, par.Length));
        var padroes = textos.Keys.Where(k => Regex.IsMatch(k, @"\{\d\}"))
            .Select(k => new Regex("^" + string.Join("(.*?)", Regex.Split(k, @"\{\d\}").Select(Regex.Escape)) + "$"))
            .ToList();
        return new(textos.Keys.ToHashSet(), padroes);
    }

    /// <summary>
    /// The text nodes and title/placeholder values a component renders, outside [translate=no]: one
    /// entry a node, and for an element with only text inside, one entry with its pieces.
    /// </summary>
    public static IEnumerable<string[]> Textos(Renderer renderer, int componente)
    {
        var frames = (ArrayRange<RenderTreeFrame>)Frames.Invoke(renderer, [componente])!;
        return Textos(renderer, frames.Array, 0, frames.Count);
    }

    static IEnumerable<string[]> Textos(Renderer renderer, RenderTreeFrame[] f, int de, int ate)
    {
        for (var i = de; i < ate; i++)
            switch (f[i].FrameType)
            {
                case RenderTreeFrameType.Text:
                    yield return [f[i].TextContent];
                    break;
                case RenderTreeFrameType.Markup:
                    var modelo = (AngleSharp.Html.Dom.IHtmlTemplateElement)new HtmlParser().ParseDocument("<template>" + f[i].MarkupContent).Head!.FirstElementChild!;
                    foreach (var no in modelo.Content.Descendants())
                    {
                        if (no is IText t && t.ParentElement?.Closest("[translate=no],script,style") is null) yield return [t.Data];
                        if (no is IElement e)
                            foreach (var a in new[] { "title", "placeholder" })
                                if (e.GetAttribute(a) is { } v) yield return [v];
                    }
                    break;
                case RenderTreeFrameType.Attribute:
                    if (f[i].AttributeName is "title" or "placeholder" && f[i].AttributeValue is string valor) yield return [valor];
                    break;
                case RenderTreeFrameType.Component:
                    foreach (var t in Textos(renderer, f[i].ComponentId)) yield return t;
                    i += f[i].ComponentSubtreeLength - 1;
                    break;
                case RenderTreeFrameType.Element:
                    var fim = i + f[i].ElementSubtreeLength;
                    var dentro = f[(i + 1)..fim];
                    if (f[i].ElementName is "script" or "style" or "textarea" ||
                        dentro.Any(a => a.FrameType == RenderTreeFrameType.Attribute && a.AttributeName == "translate" && a.AttributeValue as string == "no"))
                    { i = fim - 1; break; }
                    var filhos = dentro.Where(c => c.FrameType is not (RenderTreeFrameType.Attribute or RenderTreeFrameType.Region)).ToList();
                    if (filhos.Count > 1 && filhos.All(c => c.FrameType == RenderTreeFrameType.Text || c.FrameType == RenderTreeFrameType.Markup && !c.MarkupContent.Contains('<')))
                    {
                        foreach (var a in dentro.Where(a => a.FrameType == RenderTreeFrameType.Attribute && a.AttributeName is "title" or "placeholder" && a.AttributeValue is string))
                            yield return [(string)a.AttributeValue];
                        yield return filhos.Select(c => c.FrameType == RenderTreeFrameType.Text ? c.TextContent : System.Net.WebUtility.HtmlDecode(c.MarkupContent)).ToArray();
                        i = fim - 1;
                    }
                    break;
            }
    }
}
