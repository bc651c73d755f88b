using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ZenneLor.Services;
public class KickAuthService
{
    /// <summary>
    /// One row from the channels table; only slug and avatar_url are selected.
    /// </summary>
    private record LinkedChannelRow(
        [property: JsonPropertyName("slug")] string Slug,
        [property: JsonPropertyName("avatar_url")] string AvatarUrl);

    public string? LinkedSlug { get; private set; }
    public string? LinkedAvatarUrl { get; private set; }
    public bool HasCheckedLink { get; private set; }

    /// <summary>
    /// Motivo de a vinculação automática ter falhado (ex.: a conta da Kick já é de
    /// outro membro), ou null. A tela le isto e para na tela certa, em vez de seguir
    /// adiante como se vinculasse.
    /// </summary>
    public string? LinkError { get; private set; }

    public event Action? OnChange;

    private readonly HttpClient _http;

    public KickAuthService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Consulta a conta principal vinculada do usuário logado em channels.</summary>
    public async Task LoadLinkedProfileAsync(SupabaseAuthService auth)
    {
        // With no user logged in, the previous state and HasCheckedLink are left untouched and no
        // change is announced.
        if (auth.CurrentUser is null) return;

        // Limpa o estado anterior antes de re-checar: se o usuário desconectar/trocar
        // a conta, não pode continuar exibindo a identidade guardada da sessão antiga
        LinkedSlug = null;
        LinkedAvatarUrl = null;
        HasCheckedLink = false;

        // Uma falha de rede na consulta vira "não vinculada" (HasCheckedLink=true,
        // Slug/Avatar continuam nulos) — nunca deixa a flag presa e a tela travada
        // carregando
        try
        {
            // The filter value is the raw user id in the query string; with several rows only the
            // first one is used.
            var row = (await _http.GetFromJsonAsync<List<LinkedChannelRow>>(
                $"/rest/v1/channels?user_id=eq.{auth.CurrentUser.Id}&select=slug,avatar_url"))?.FirstOrDefault();
            if (row is not null)
            {
                LinkedSlug = row.Slug;
                LinkedAvatarUrl = row.AvatarUrl;
            }
        }
        catch (HttpRequestException) { /* segue como "não vinculada" */ }
        finally
        {
            // Runs even when an unhandled exception propagates, so the screen never stays stuck
            // waiting.
            HasCheckedLink = true;
            OnChange?.Invoke();
        }
    }

    /// <summary>
    /// Descarta o aviso de vinculação com falha — chamado antes da próxima tentativa,
    /// para uma mensagem velha não aparecer de novo.
    /// </summary>
    public void ClearLinkError() => LinkError = null;

    /// <summary>
    /// Vincula a conta da Kick já autorizada ao usuário logado, via RPC. Precisa
    /// estar logado.
    /// </summary>
    public async Task LinkFromAuthorizationAsync(SupabaseAuthService auth)
    {
        // Returns without touching LinkError, so an earlier message stays until ClearLinkError.
        if (auth.AccessToken is null) return; // endpoint do site, exige login

        // Se der erro de rede aqui, LinkError fica com o aviso genérico em vez de a
        // tela ficar travada — o usuário pode tentar de novo
        string? resultado = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/vincular_kick_autorizado")
            {
                Content = JsonContent.Create(new { })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
            if (response.IsSuccessStatusCode)
                resultado = (await response.Content.ReadAsStringAsync()).Trim('"', ' ', '\n');
        }
        catch (HttpRequestException)
        {
            // resultado segue nulo → cai no aviso genérico abaixo
        }

        // A failure status, a network error, or an unknown value all fall to the generic message;
        // only "ok" clears the error.
        LinkError = resultado switch
        {
            "ok" => null,
            "ja_vinculada" => "Essa conta da Kick já está vinculada a outro e-mail no ZenneLor.",
            "sem_autorizacao" => "Autorize o ZenneLor na Kick primeiro.",
            _ => "Não deu pra vincular sua conta da Kick agora. Tenta de novo em instantes."
        };

        // Reloading the profile also announces OnChange, so the screen sees the new LinkError.
        await LoadLinkedProfileAsync(auth); // re-verifica a conta vinculada
    }
}
