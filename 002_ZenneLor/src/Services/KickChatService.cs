using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZenneLor.Services;

/// <summary>
/// Envia mensagem no chat da Kick.
///
/// A renovação do token expirado acontece no servidor; aqui só se traduz a resposta
/// e, se a autorização caiu, marca-se o estado como desconectado.
/// </summary>
public class KickChatService
{
    private static readonly Dictionary<string, string> Erros = new()
    {
        ["not_authenticated"]   = "Sessão expirada. Entre de novo.",
        ["not_connected"]       = "Sua autorização da Kick expirou. Autorize de novo pra continuar.",
        ["refresh_failed"]      = "Sua autorização da Kick expirou. Autorize de novo pra continuar.",
        ["no_app_credentials"]  = "O app da Kick não está configurado no servidor.",
        ["channel_not_found"]   = "Não achei esse canal na Kick.",
        ["rate_limited"]        = "A Kick segurou a mensagem (chat lento). Espera um pouco e tenta de novo.",
        ["empty_message"]       = "Escreva uma mensagem de verdade.",
        ["kick_not_sent"]       = "A Kick não entregou sua mensagem nesse chat (modo restrito ou você está bloqueado lá).",
    };

    private readonly HttpClient _http;
    private readonly IKickOAuthEstado _oauth;

    public KickChatService(HttpClient http, IKickOAuthEstado oauth)
    {
        _http = http;
        _oauth = oauth;
    }

    /// <summary>Envia uma mensagem. Devolve null se ok ou a mensagem de erro pro usuário.</summary>
    public async Task<string?> SendAsync(SupabaseAuthService auth, string slug, string content)
    {
        if (auth.AccessToken is null) return "Sessão expirada. Entre de novo.";
        // Blank text is rejected locally with the same text as the server's empty_message code.
        if (string.IsNullOrWhiteSpace(content)) return "Escreva uma mensagem de verdade.";

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/kick_send_chat")
        {
            Content = JsonContent.Create(new { slug, content = content.Trim() })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        // Network exceptions here are not caught and reach the caller.
        var response = await _http.SendAsync(request);

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NotFound)
                return "O banco ainda não tem o envio pela Kick. Rode docs/kick-oauth.sql no Supabase.";

            if (response.IsSuccessStatusCode) return null;

            var body = await response.Content.ReadAsStringAsync();
            // apoio_* traz hint com ação de reconectar — fica a mensagem específica
            // (senão TraduzErro colapsa num "Conecte de novo" do principal, que não resolve)
            if (body.Contains("apoio_"))
                return body.Contains("apoio_not_connected") || body.Contains("apoio_refresh_failed")
                    ? "A Kick cortou o acesso da sua conta de apoio. Conecte de novo em Minha conta (no site) ou em Configurações (no app)."
                    : TraduzErro(body);
            // Substring match on the raw body; only failures of the main authorization change the
            // local OAuth state.
            if (body.Contains("not_connected") || body.Contains("refresh_failed"))
                _oauth.MarcarDesconectado(); // a autorização da Kick caiu no servidor
            return TraduzErro(body);
        }
    }

    private static string TraduzErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            var code = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
            if (code is null) return "Não deu pra enviar agora.";
            if (Erros.TryGetValue(code, out var msg)) return msg;
            // Shows the suffix after the prefix; for example, "kick_error_403" becomes code 403.
            if (code.StartsWith("kick_error_")) return $"A Kick recusou a mensagem (código {code["kick_error_".Length..]}).";
            // An unknown server code is shown as is, unlike the inventory translation, which falls
            // back to a generic phrase.
            return code;
        }
        catch (JsonException) { return "Não deu pra enviar agora."; }
    }
}
