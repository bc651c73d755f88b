/*
 * Tracks whether the signed-in account is paused for inactivity and lets the user ask for
 * reactivation by email. VerificarAsync posts to registrar_atividade, which also stamps activity,
 * and fills Pausada and EmailSugerido from the JSON reply, while Limpar resets both.
 * PedirReativacaoAsync sends the typed email and turns the server's error text into a message for
 * the screen. Both calls go through Rpc to build an authenticated POST, and state changes are
 * announced through OnChange.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;

namespace ZenneLor.Services;

/// <summary>A conta pausada por inatividade: a conta não vira "excluída" — pode ser
/// reativada pelo e-mail.</summary>
public class ContaService
{
    private readonly HttpClient _http;

    public ContaService(HttpClient http) => _http = http;

    /// <summary>Conta pausada por inatividade.</summary>
    public bool Pausada { get; private set; }

    /// <summary>E-mail da conta, pra sugerir no formulário de pedir acesso.</summary>
    public string? EmailSugerido { get; private set; }

    public event Action? OnChange;

    /// <summary>Carimba a atividade e lê se a conta está pausada.</summary>
    public async Task VerificarAsync(SupabaseAuthService auth)
    {
        if (auth.AccessToken is null) return;
        try
        {
            // The body is an empty JSON object, so the function receives no arguments.
            using var request = Rpc(auth, "registrar_atividade", new { });
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return; // sem rede: confia no que já sabe

            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // Pausada is true only for a literal JSON true: a missing key, false, or a string like
            // "true" all give false, and EmailSugerido likewise becomes null unless email is a
            // JSON string.
            Pausada = root.TryGetProperty("inativo", out var inativo)
                      && inativo.ValueKind == System.Text.Json.JsonValueKind.True;
            EmailSugerido = root.TryGetProperty("email", out var email)
                            && email.ValueKind == System.Text.Json.JsonValueKind.String
                ? email.GetString() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException) { }
        // Reached after a parsed reply or a swallowed network, JSON or timeout error, but not
        // after a non-success status, which returns earlier without notifying.
        OnChange?.Invoke();
    }

    public void Limpar()
    {
        Pausada = false;
        EmailSugerido = null;
        OnChange?.Invoke();
    }

    /// <summary>Pede a reativação pelo e-mail usado no convite.</summary>
    public async Task<string?> PedirReativacaoAsync(SupabaseAuthService auth, string email)
    {
        if (auth.AccessToken is null) return "Sessão expirada. Entre de novo.";
        try
        {
            using var request = Rpc(auth, "pedir_reativacao", new { email = email.Trim() });
            using var response = await _http.SendAsync(request);
            if (response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync();
            // Codes are matched as substrings of the raw body in array order, so the first listed
            // code found decides the message.
            foreach (var (codigo, frase) in Erros)
                if (body.Contains(codigo)) return frase;
            return "Não deu pra enviar agora. Tente de novo em instantes.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Sem conexão. Tente de novo.";
        }
    }

    /// <summary>
    /// Callers own the returned message and dispose it with using; the token is read when the
    /// request is built.
    /// </summary>
    private static HttpRequestMessage Rpc(SupabaseAuthService auth, string funcao, object corpo)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/rest/v1/rpc/{funcao}")
        {
            Content = JsonContent.Create(corpo),
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken) },
        };
        return request;
    }

    private static readonly (string Codigo, string Frase)[] Erros =
    [
        ("email_invalido", "Digite um e-mail válido."),
        ("muitos_pedidos", "Você já pediu 3 e-mails na última hora. Espere um pouco e confira a caixa de spam."),
        ("conta_ativa", "Sua conta já está ativa. Feche e abra de novo."),
        ("no_invite", "Esta conta não entrou com convite, então não tem o que reativar. Entre com a conta que usou o convite."),
        ("envio_ocupado", "Muitos e-mails de reativação saíram hoje. Tente de novo mais tarde."),
        ("email_nao_configurado", "O envio de e-mail ainda não foi configurado. Avise a equipe do ZenneLor."),
        ("email_falhou", "O e-mail não saiu. Confira o endereço e tente de novo."),
    ];
}
