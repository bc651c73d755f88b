using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ZenneLor.Services;

/// <summary>
/// Operações "puras" da conta de apoio: consultar, trocar o código e remover.
///
/// Não guarda estado: quem chama recebe o resultado e decide o que fazer com ele.
/// </summary>
public static class KickApoioApi
{
    /// <summary>Status da conta de apoio do usuário — null se a consulta falhar.</summary>
    public static async Task<KickAuthorization?> StatusAsync(
        HttpClient http, SupabaseAuthService auth)
    {
        // Null here means the same as a failed query, so callers cannot tell a missing session
        // from a network error.
        if (auth.AccessToken is null) return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/kick_apoio_status")
            {
                Content = JsonContent.Create(new { })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            // Any other exception type, such as a missing session or non-JSON content type,
            // propagates to the caller.
            return await response.Content.ReadFromJsonAsync<KickAuthorization>();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            // Returning null instead of a "disconnected" status keeps callers from wiping the link
            // state on a transient failure.
            return null; // rede ruim não pode limpar nada (pode estar caindo a conexão)
        }
    }

    /// <summary>
    /// Troca o código do PKCE recém-vindo da Kick pela conta de apoio. Null se deu
    /// certo; a mensagem traduzida se não.
    /// </summary>
    public static async Task<string?> TrocarCodigoAsync(
        HttpClient http, SupabaseAuthService auth,
        string? codigo, string verifier, string redirect, int appId)
    {
        // Returns the message without a request, matching the wording used for an expired session
        // elsewhere.
        if (auth.AccessToken is null) return "Sessão expirada. Entre de novo.";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/kick_apoio_exchange")
            {
                Content = JsonContent.Create(new
                {
                    p_code = codigo,
                    p_verifier = verifier,
                    p_redirect = redirect,
                    p_client_id = appId
                })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await http.SendAsync(request);
            if (response.IsSuccessStatusCode) return null;
            // Only non-success bodies are translated; JSON errors are not caught here because the
            // body is never parsed.
            return Traduzir(await response.Content.ReadAsStringAsync());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Sem conexão. Tente de novo.";
        }
    }

    /// <summary>Apaga os tokens de apoio. Null se deu certo, mensagem se não.</summary>
    public static async Task<string?> RemoverAsync(HttpClient http, SupabaseAuthService auth)
    {
        if (auth.AccessToken is null) return "Sessão expirada. Entre de novo.";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/remover_kick_apoio")
            {
                Content = JsonContent.Create(new { })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await http.SendAsync(request);
            // Any non-success status gets one fixed message; the body is not inspected.
            return response.IsSuccessStatusCode ? null : "Não deu pra remover agora. Tente de novo.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Sem conexão. Tente de novo.";
        }
    }

    /// <summary>Traduz o corpo do erro da API numa frase pro usuário — nunca o erro técnico.</summary>
    private static string Traduzir(string corpo)
    {
        // Matching is by substring anywhere in the body, so order matters: the first code found
        // wins. For example, a body with both "sem_principal" and "kick_rejected" shows the
        // sem_principal message.
        if (corpo.Contains("apoio_igual_principal"))
            return "Essa é a sua conta principal da Kick. Para a conta de apoio, saia da Kick no navegador e entre com a OUTRA conta antes de autorizar.";
        if (corpo.Contains("kick_em_outra_conta"))
            return "Essa conta da Kick já é de outro membro do ZenneLor.";
        if (corpo.Contains("sem_principal"))
            return "Conecte primeiro a sua conta principal da Kick.";
        if (corpo.Contains("kick_rejected"))
            return "A Kick recusou a autorização. Tente de novo.";
        return "Não deu pra ligar a conta de apoio agora. Tente de novo.";
    }
}

/// <summary>
/// Status da conta de apoio do usuário logado. Mesmo formato da resposta do
/// Supabase <c>kick_apoio_status</c>.
/// </summary>
public record KickAuthorization(
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("kick_username")] string? Username,
    [property: JsonPropertyName("kick_user_id")] long? UserId,
    [property: JsonPropertyName("scope")] string? Scope,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);
