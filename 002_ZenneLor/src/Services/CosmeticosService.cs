using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Services;

/// <summary>O que cada um comprou na loja, e os enfeites públicos dos outros, lidos por
/// get_cosmeticos_publicos.</summary>
public class CosmeticosService
{
    /// <summary>Os selos: chave, nome e ícone.</summary>
    public static readonly (string Chave, string Nome, string Icone)[] Selos =
    [
        ("selo_bronze", "Selo Bronze", "🎖️"),
        ("selo_prata", "Selo Prata", "🥈"),
        ("selo_ouro", "Selo Ouro", "🏅"),
        ("selo_safira", "Selo Safira", "💠"),
        ("selo_lenda", "Selo Lenda", "🐉"),
        ("selo_platina", "Selo Platina", "💎"),
    ];

    public const string TituloTexto = "Veterano do Passe";
    public const string EmoteIcone = "🍀";

    private readonly HttpClient _http;

    public CosmeticosService(HttpClient http) => _http = http;

    public bool HasLoaded { get; private set; }
    public event Action? OnChange;

    /// <summary>Os que eu comprei, como chaves de itens.</summary>
    public HashSet<string> Meus { get; } = [];

    /// <summary>Os enfeites públicos de cada um, pelo id do usuário.</summary>
    public Dictionary<string, Publico> DeTodos { get; private set; } = new();

    public bool TemTema => Meus.Contains("tema_passe");
    public bool TemTitulo => Meus.Contains("titulo_passe");
    public bool TemEmote => Meus.Contains("emote_passe");

    /// <summary>Selo que eu exibo: o último da lista de selos que eu tenho.</summary>
    public string? MeuSelo => Selos.Select(s => s.Chave).LastOrDefault(Meus.Contains);

    /// <summary>Nome e ícone do selo — null se a chave não for de um selo.</summary>
    public static (string Nome, string Icone)? Selo(string chave) =>
        Selos.FirstOrDefault(s => s.Chave == chave) is { Chave: not null } selo
            ? (selo.Nome, selo.Icone) : null;

    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        if (auth.AccessToken is null) return;
        try
        {
            // Each call is checked on its own, so a failure in the first one does not stop loading
            // the public items.
            using (var request = Rpc(auth, "get_meus_cosmeticos"))
            using (var response = await _http.SendAsync(request))
                if (response.IsSuccessStatusCode)
                {
                    var chaves = await response.Content.ReadFromJsonAsync<List<string>>();
                    // The set is cleared only after a successful read. On failure the previous
                    // purchases are kept.
                    Meus.Clear();
                    foreach (var chave in chaves ?? []) Meus.Add(chave);
                }

            using (var request = Rpc(auth, "get_cosmeticos_publicos"))
            using (var response = await _http.SendAsync(request))
                if (response.IsSuccessStatusCode)
                {
                    var lista = await response.Content.ReadFromJsonAsync<List<Publico>>();
                    // ToDictionary throws if a user_id repeats, and that exception is not caught
                    // here.
                    DeTodos = (lista ?? []).ToDictionary(p => p.UserId);
                }
        }
        catch (HttpRequestException) { }
        // This runs even after an HttpRequestException, so HasLoaded means a load was attempted,
        // not that the data is fresh.
        HasLoaded = true;
        OnChange?.Invoke();
    }

    private static HttpRequestMessage Rpc(SupabaseAuthService auth, string funcao)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/rest/v1/rpc/{funcao}")
        {
            Content = JsonContent.Create(new { }),
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken) },
        };
        return request;
    }

    public record Publico(
        [property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("selo")] string? Selo,
        [property: JsonPropertyName("titulo")] bool Titulo,
        [property: JsonPropertyName("emote")] bool Emote);
}
