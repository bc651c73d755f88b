/*
 * Pays chat-help credits in two steps. First the user's text is actually sent, through the
 * twitch_send_chat RPC for Twitch or KickChatService for Kick. Only if that send reports no error
 * is the matching claim RPC called. A successful claim returns credits, a first-time flag and the
 * new balance, which is applied to PointsService. Send failures are mapped by searching the raw
 * body for known codes, and claim failures by reading the JSON message field.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

/// <summary>
/// Ok is true only for a paid claim; on failure only Error is set and the other fields keep their
/// defaults.
/// </summary>
public record ChatHelpResult(bool Ok, int Credits = 0, bool FirstTimeOnChannel = false, string? Error = null);

/// <summary>
/// “Ajudar no chat”: manda a palavra num chat (a do app na Kick, ou a Twitch pela conta de
/// apoio do app) e, se a mensagem realmente entrou, paga os créditos.
/// </summary>
public class ChatHelpService
{
    /// <summary>
    /// Used only for claim replies after the message was already sent; some codes share one text,
    /// such as not_connected and refresh_failed.
    /// </summary>
    private static readonly Dictionary<string, string> Errors = new()
    {
        ["channel_not_found"] = "Esse canal não é parceiro do app.",
        ["canal_sem_impulso"] = "Esse canal não está ao vivo com impulso agora. A ajuda só vale em live impulsionada.",
        ["cooldown"] = "Você já ajudou esse canal há pouco. Espere um pouco pra ganhar de novo.",
        ["daily_cap"] = "Você já bateu o limite de ajudas pagas de hoje.",
        ["own_channel"] = "Não vale ajudar o próprio canal.",
        ["sem_mensagem"] = "Não achei sua mensagem enviada por aqui nesse canal. Envie de novo.",
        ["not_connected"] = "Sua autorização da Kick expirou. Autorize de novo em Minha conta.",
        ["refresh_failed"] = "Sua autorização da Kick expirou. Autorize de novo em Minha conta.",
        ["rate_limited"] = "A Kick segurou a mensagem (chat lento). Espera um pouco e tenta de novo.",
        ["empty_message"] = "Escreva uma mensagem de verdade.",
        ["no_app_credentials"] = "O app da Kick não está configurado no servidor.",
    };

    private readonly HttpClient _http;
    private readonly KickChatService _kickChat;

    public ChatHelpService(HttpClient http, KickChatService kickChat)
    {
        _http = http;
        _kickChat = kickChat;
    }

    public async Task<ChatHelpResult> HelpAsync(SupabaseAuthService auth, PointsService points, string slug, string message, bool twitch = true)
    {
        if (auth.AccessToken is null)
            return new ChatHelpResult(false, Error: "Sessão expirada. Entre de novo.");

        // Trimming first keeps whitespace from passing the length check: "  oi " becomes "oi" with
        // length 2 and goes on, while " a " becomes "a" and is rejected before anything is sent.
        var texto = message.Trim();

        if (texto.Length < 2)
            return new ChatHelpResult(false, Error: "Escreva uma mensagem de verdade.");

        // 1) Manda a mensagem de fato. Sem isto não paga nada.
        var errorEnv = twitch
            ? await EnviarTwitchAsync(auth, slug, texto)
            : await _kickChat.SendAsync(auth, slug, texto);

        // A non-null string from either sender is an error, and in that case the claim RPC is
        // never called.
        if (errorEnv is not null)
            return new ChatHelpResult(false, Error: errorEnv);

        // 2) Conta o crédito no backend.
        using var request = twitch
            ? new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_chat_help_twitch") { Content = JsonContent.Create(new { p_twitch_login = slug }) }
            : new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_chat_help") { Content = JsonContent.Create(new { p_slug = slug }) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

        using var response = await _http.EnviarAsync(request);
        if (response is null) return new ChatHelpResult(false, Error: "Mensagem enviada, mas não deu pra creditar agora.");

        // A 404 is checked before the general failure path because it means the claim RPC is not
        // present in the database, not that the claim was refused.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new ChatHelpResult(false, Error: "Mensagem enviada, mas o banco ainda não paga por ajuda no chat. Rode docs/ajuda-no-chat.sql no Supabase.");

        if (!response.IsSuccessStatusCode)
        {
            var error = await ExtractErrorAsync(response);
            return new ChatHelpResult(false, Error: error);
        }

        try
        {
            // A JSON null body gives a null payload and is reported as an unexpected reply,
            // although the chat message was already sent.
            var payload = await response.Content.ReadFromJsonAsync<HelpPayload>();

            if (payload is null)
                return new ChatHelpResult(false, Error: "Resposta inesperada do servidor.");

            // O backend devolve o saldo atualizado; aplicá-lo em memória evita pontos desencontrados.
            points.ApplyExternalCredit(payload.Balance);

            return new ChatHelpResult(true, payload.Credits, payload.FirstTime);
        }
        catch (JsonException)
        {
            return new ChatHelpResult(false, Error: "Resposta inesperada do servidor.");
        }
    }

    /// <summary>
    /// Envia uma mensagem ao chat da Twitch como o visitante, pela conta de apoio.
    /// </summary>
    public async Task<string?> EnviarTwitchAsync(SupabaseAuthService auth, string login, string texto)
    {
        // Returns null when the RPC accepts the message and a friendly error string otherwise;
        // HelpAsync relies on this to decide whether to claim.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/twitch_send_chat")
        {
            Content = JsonContent.Create(new { p_channel_login = login, p_message = texto }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

        try
        {
            using var response = await _http.SendAsync(request);

            if (response.IsSuccessStatusCode)
                return null;

            // Não parseia JSON: o cruzamento é por texto contendo o código.
            var body = await response.Content.ReadAsStringAsync();

            // The first code found in array order wins, so a body containing both rate_limited and
            // channel_not_found yields the rate-limit text.
            foreach (var (code, friendly) in ErrosEnvioTwitch)
            {
                if (body.Contains(code))
                    return friendly;
            }

            return "A Twitch não aceitou a mensagem agora. Tente de novo.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only transport failures become the no-connection text; other exceptions propagate to
            // the caller.
            return "Sem conexão. Tente de novo.";
        }
    }

    /// <summary>
    /// Matched as plain substrings of the send error body, so the order of entries decides which
    /// text wins when several codes appear.
    /// </summary>
    private static readonly (string Code, string Friendly)[] ErrosEnvioTwitch =
    {
        ("apoio_not_connected", "A sua conta de apoio perdeu a autorização. Conecte de novo em Configurações."),
        ("twitch_not_sent", "A Twitch não entregou a mensagem nesse chat (modo restrito, só seguidores ou a conta de apoio está bloqueada lá)."),
        ("rate_limited", "Calma: são no máximo 6 mensagens por minuto. Espere um pouco."),
        ("channel_not_found", "Esse canal não é parceiro do app."),
        ("empty_message", "Escreva uma mensagem de verdade."),
        ("no_invite", "Sua conta ainda não tem convite."),
        ("account_banned", "Sua conta está banida."),
    };

    private static async Task<string> ExtractErrorAsync(HttpResponseMessage response)
    {
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);

            if (document.RootElement.TryGetProperty("message", out var message))
            {
                var code = message.GetString();

                // For example, a body with message cooldown yields "Mensagem enviada, mas sem
                // crédito: " followed by the cooldown text. Unknown codes, a missing message field
                // or a non-JSON body fall back to the line below.
                if (code is not null && Errors.TryGetValue(code, out var friendly))
                    return "Mensagem enviada, mas sem crédito: " + friendly;
            }
        }
        catch (JsonException)
        {
        }

        return "Mensagem enviada, mas não deu pra creditar agora.";
    }

    /// <summary>
    /// Shape of a successful claim reply; the JSON names credits, first_time and balance are bound
    /// to these properties.
    /// </summary>
    private record HelpPayload(
        [property: JsonPropertyName("credits")] int Credits,
        [property: JsonPropertyName("first_time")] bool FirstTime,
        [property: JsonPropertyName("balance")] int Balance);
}
