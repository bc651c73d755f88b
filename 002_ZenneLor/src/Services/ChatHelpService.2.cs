/*
 * Sends a help message into a channel's Kick chat through KickChatService, then asks the database
 * RPC claim_chat_help to credit the sender for that channel slug. The two steps run in that order,
 * so every failure after the send happens with the message already in the chat, and the error
 * texts say so. Server error codes are turned into short messages through the Errors table, and a
 * successful reply updates PointsService with the new balance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

/// <summary>
/// Ok is true only on the success path, which also fills Credits and FirstTimeOnChannel; every
/// failure leaves those at their defaults and sets Error.
/// </summary>
public record ChatHelpResult(bool Ok, int Credits = 0, bool FirstTimeOnChannel = false, string? Error = null);

/// <summary>
/// Ajuda qualquer pessoa: o texto tem que virar mensagem de verdade no chat do canal (pela
/// integracao da Kick do aluno dono). Se entrar, a propria Kick trata chat lento/seguidor/
/// assinante: quem nao pode enviar nao ganha credito.
/// </summary>
public class ChatHelpService
{
    /// <summary>
    /// Keys are the "message" field of the RPC's error JSON. Two codes share one text, and any code
    /// not listed gets the generic text in ExtractErrorAsync.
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

    public async Task<ChatHelpResult> HelpAsync(SupabaseAuthService auth, PointsService points, string slug, string message)
    {
        if (auth.AccessToken is null)
            return new ChatHelpResult(Ok: false, Error: "Sessão expirada. Entre de novo.");
        // Trimming comes before the length check, so " a " becomes "a" (length 1) and is rejected
        // before any network call, while " ok " passes with length 2.
        var texto = message.Trim();
        if (texto.Length < 2)
            return new ChatHelpResult(Ok: false, Error: "Escreva uma mensagem de verdade.");

        // 1) Manda a mensagem no chat da live (com a integracao do aluno dono do canal).
        var erroChat = await _kickChat.SendAsync(auth, slug, texto);
        // The KickChatService error is returned unchanged, and claim_chat_help is never called in
        // this case.
        if (erroChat is not null)
            return new ChatHelpResult(Ok: false, Error: erroChat);

        // 2) Pede pro banco creditar (regras no servidor).
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/claim_chat_help")
        {
            Content = JsonContent.Create(new { p_slug = slug }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

        using var response = await _http.SendAsync(request);
        // 404 is checked before the general failure branch, so it gets its own message instead of
        // going through ExtractErrorAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new ChatHelpResult(
                Ok: false,
                Error: "Mensagem enviada, mas o banco ainda não paga por ajuda no chat. Rode docs/ajuda-no-chat.sql no Supabase.");

        if (!response.IsSuccessStatusCode)
        {
            // Mensagem ja entrou no chat. So o credito falhou.
            var erro = await ExtractErrorAsync(response);
            // The returned text always starts with "Mensagem enviada", because the chat step
            // already succeeded.
            return new ChatHelpResult(Ok: false, Error: erro);
        }

        try
        {
            var data = await response.Content.ReadFromJsonAsync<HelpPayload>();
            if (data is null)
                return new ChatHelpResult(Ok: false, Error: "Resposta inesperada do servidor.");
            // PointsService gets Balance, the total from the payload, while Credits only goes back
            // to the caller in the result.
            points.ApplyExternalCredit(data.Balance);
            return new ChatHelpResult(Ok: true, Credits: data.Credits, FirstTimeOnChannel: data.FirstTime);
        }
        catch (JsonException)
        {
            return new ChatHelpResult(Ok: false, Error: "Resposta inesperada do servidor.");
        }
    }

    private static async Task<string> ExtractErrorAsync(HttpResponseMessage response)
    {
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            // A mapped code gets the "sent but no credit" prefix; a body that is not JSON falls
            // through to the generic text below.
            if (doc.RootElement.TryGetProperty("message", out var message)
                && message.GetString() is { } code
                && Errors.TryGetValue(code, out var humano))
                return "Mensagem enviada, mas sem crédito: " + humano;
        }
        catch (JsonException) { }
        return "Mensagem enviada, mas não deu pra creditar agora.";
    }

    /// <summary>
    /// The JSON names map the RPC's snake_case fields onto these properties.
    /// </summary>
    private record HelpPayload(
        [property: JsonPropertyName("credits")] int Credits,
        [property: JsonPropertyName("first_time")] bool FirstTime,
        [property: JsonPropertyName("balance")] int Balance);
}
