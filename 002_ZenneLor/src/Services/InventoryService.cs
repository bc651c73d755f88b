using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using ZenneLor.Models;

namespace ZenneLor.Services;

/// <summary>
/// Inventário do usuário: prêmios que ele comprou na Loja usando seu saldo de apoio.
///
/// A conversa é por RPC, como o resto do jogo — nada de REST direto na tabela. O
/// "usar" é o que dá o valor: o servidor é quem confere o dono, o prazo e o uso
/// único, de uma vez só.
/// </summary>
public class InventoryService
{
    public List<InventoryItem> Items { get; private set; } = [];

    /// <summary>Quantos estão disponíveis agora.</summary>
    public int DisponiveisCount => Items.Count(i => i.Disponivel);

    /// <summary>Avisado a cada mudança, pra a tela do inventário refletir.</summary>
    public event Action? OnChange;

    private readonly HttpClient _http;

    public InventoryService(HttpClient http) => _http = http;

    // ---- Ações ----

    public async Task RefreshAsync(SupabaseAuthService auth)
    {
        // A null result means the call failed or the session expired; the current list is kept and
        // no change is announced, so a failed refresh never empties the screen.
        var (result, _) = await CallAsync(auth, "get_inventory", new { });
        if (result is not JsonElement list) return;

        // A JSON null body deserializes to null and becomes an empty list rather than leaving
        // Items null.
        Items = JsonSerializer.Deserialize<List<InventoryItem>>(list) ?? [];
        OnChange?.Invoke();
    }

    /// <summary>
    /// Usa um item. Devolve null se deu certo ou a mensagem de erro.
    ///
    /// Quando a resposta traz o saldo, ele é aplicado na hora no PointsService, e o
    /// inventário é recarregado.
    /// </summary>
    public async Task<string?> RedeemAsync(SupabaseAuthService auth, long id, PointsService points)
    {
        var (result, error) = await CallAsync(auth, "redeem_inventory_item", new { p_id = id });
        if (error is not null) return error;

        // The balance is applied only when the response is an object with a numeric "balance"; any
        // other success shape just reloads the inventory.
        if (result is { } saldo
            && saldo.ValueKind == JsonValueKind.Object
            && saldo.TryGetProperty("balance", out var novoSaldo)
            && novoSaldo.ValueKind == JsonValueKind.Number)
        {
            // GetInt32 throws if the number has a fraction or exceeds the int range.
            points.ApplyExternalCredit(novoSaldo.GetInt32());
        }

        // Reloads even when no balance came back, so the used item's new state always shows.
        await RefreshAsync(auth);
        return null;
    }

    /// <summary>Chama uma função RPC e devolve o JSON da resposta, ou a mensagem de erro.</summary>
    private async Task<(JsonElement? Result, string? Error)> CallAsync(
        SupabaseAuthService auth, string function, object body)
    {
        // Without a token no request is sent; the caller gets the same text the server's
        // not_authenticated code maps to.
        if (auth.AccessToken is null)
            return (null, "Sessão expirada. Entre de novo.");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"/rest/v1/rpc/{function}")
        {
            Content = JsonContent.Create(body)
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        var response = await _http.EnviarAsync(request);
        if (response is null) return (null, "Não deu pra usar agora. Tenta de novo em instantes.");

        using (response)
        {
            // 404 no RPC = o SQL do inventário ainda não rodou no projeto.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (null, "O banco ainda não tem o inventário. Rode docs/inventario.sql no SQL Editor do Supabase.");

            // The body is read before the status check because both the error translation and the
            // success parse need it.
            var body_ = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (null, TraduzErro(body_));

            try
            {
                using var doc = JsonDocument.Parse(body_);
                // Clone is required: the JsonDocument is disposed on return, and an element
                // pointing into it would become invalid.
                return (doc.RootElement.Clone(), null);
            }
            catch (JsonException) { return (null, "Resposta inesperada do servidor."); }
        }
    }

    /// <summary>
    /// O Postgres levanta erros com identificadores em inglês (RAISE EXCEPTION 'item_not_found').
    /// A tela nunca mostra esse identificador cru: isso traduz os conhecidos, e cai numa
    /// frase genérica em qualquer outra coisa.
    /// </summary>
    private static string TraduzErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            // GetString throws InvalidOperationException if "message" is not a string; only
            // JsonException is caught here.
            if (doc.RootElement.TryGetProperty("message", out var m) &&
                m.GetString() is { } mensagem && Erros.TryGetValue(mensagem, out var traduzido))
                return traduzido;
        }
        catch (JsonException) { }

        // Covers unknown codes, a missing "message", and bodies that are not JSON.
        return "Não deu pra usar agora. Tenta de novo em instantes.";
    }

    private static readonly Dictionary<string, string> Erros = new()
    {
        ["not_authenticated"]      = "Sessão expirada. Entre de novo.",
        ["item_not_found"]         = "Esse item não está mais no seu inventário.",
        ["item_used"]              = "Você já usou esse item.",
        ["item_expired"]           = "Esse item venceu.",
        ["no_channel"]             = "Cadastre seu canal da Kick antes de usar o impulso.",
        ["not_redeemable"]         = "Esse item é usado na própria Loja, não aqui."
    };
}
