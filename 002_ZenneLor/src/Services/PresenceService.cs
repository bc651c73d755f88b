using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace ZenneLor.Services;

/// <summary>
/// Mantém a conta marcada como online e conta quantas pessoas estão online agora.
/// Enquanto alguém estiver navegando o site, um heartbeat é enviado a cada
/// <see cref="HeartbeatInterval"/> (1 min).
/// </summary>
public class PresenceService
{
    private readonly HttpClient _http;

    /// <summary>Intervalo entre cada heartbeat (keep-alive).</summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);

    /// <summary>Usuários online agora.</summary>
    public int OnlineCount { get; private set; }

    /// <summary>Indica que a contagem inicial já foi carregada pela primeira vez.</summary>
    public bool HasLoaded { get; private set; }

    /// <summary>Impede que o laço de heartbeat seja iniciado mais de uma vez.</summary>
    private bool _laçoLigado;

    /// <summary>Quantas voltas o laço de heartbeat já deu.</summary>
    private int _voltas;

    /// <summary>É disparado sempre que a contagem de online muda.</summary>
    public event Action? OnChange;

    public PresenceService(HttpClient http) => _http = http;

    /// <summary>Chamado uma vez pelo app, logo que terminar de restaurar a sessão.</summary>
    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        // With no signed-in user or token there is nothing to report. HasLoaded stays false and
        // the loop is not started.
        if (auth.CurrentUser is null || auth.AccessToken is null) return;
        // A conta pode estar banida; nesse caso encerra a sessão aqui mesmo.
        var ban = await GetBanMessageAsync(auth);
        // A banned account is signed out before any heartbeat, so it is never marked online.
        if (ban is not null)
        {
            await auth.SignOutAsync(ban);
            return;
        }
        await HeartbeatAsync(auth);
        await RegistrarVersaoAsync(auth);
        await RefreshOnlineCountAsync(auth);
        HasLoaded = true;
        OnChange?.Invoke();
        // Laço assíncrono em segundo plano, iniciado uma única vez.
        if (_laçoLigado) return;
        _laçoLigado = true;
        // The task is not awaited, so InitializeAsync returns once the first load is done. Errors
        // inside the loop are handled by its own catch.
        _ = RunHeartbeatLoopAsync(auth);
    }

    private async Task RunHeartbeatLoopAsync(SupabaseAuthService auth)
    {
        // A cada 1 min envia o heartbeat. A cada 5 min confere se a conta foi
        // banida e atualiza a contagem de online.
        while (true)
        {
            // The delay comes first because InitializeAsync has already sent the first heartbeat.
            await Task.Delay(HeartbeatInterval);
            // The counter makes every fifth turn a check turn: turns 5, 10 and 15 fall at minutes
            // 5, 10 and 15. Turns in between only send the heartbeat.
            var verificaBan = (++_voltas) % 5 == 0;
            try
            {
                if (verificaBan)
                {
                    var ban = await GetBanMessageAsync(auth);
                    if (ban is not null)
                    {
                        await auth.SignOutAsync(ban);
                        // Leaving the loop after sign-out stops all further heartbeats for this
                        // instance. Since _laçoLigado stays true, a later InitializeAsync will not
                        // start the loop again.
                        break;
                    }
                }

                await HeartbeatAsync(auth);
                if (verificaBan)
                    await RefreshOnlineCountAsync(auth);
                // The event fires on every turn, even when OnlineCount was not refreshed.
                OnChange?.Invoke();
            }
            catch (Exception ex)
            {
                // Any other failure is handed on here and the loop keeps running, so one bad turn
                // does not stop the heartbeat.
                ErrosService.SeForDefeito("PresenceService", ex);
            }
        }
    }

    /// <summary>
    /// Consulta se a conta está banida. Devolve a mensagem a mostrar ao usuário quando
    /// estiver banida, ou <c>null</c> se estiver tudo certo (ou se não foi possível verificar).
    /// </summary>
    private async Task<string?> GetBanMessageAsync(SupabaseAuthService auth)
    {
        if (auth.AccessToken is null) return null;
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/check_not_banned");
        try
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
            // Any success status means the account is allowed. Only a failing response can carry
            // the ban.
            if (response.IsSuccessStatusCode) return null;

            var body = await response.Content.ReadAsStringAsync();
            // A failure without the account_banned marker is treated as not banned, so server
            // errors never sign the user out.
            if (!body.Contains("account_banned")) return null;

            try
            {
                using var doc = JsonDocument.Parse(body);
                var raw = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
                // Splitting at the first colon only keeps any later colons in the reason. For
                // example "account_banned: spam: links" gives the reason "spam: links".
                var parts = raw?.Split(':', 2);
                var motivo = parts is { Length: 2 } ? parts[1].Trim() : null;
                return string.IsNullOrWhiteSpace(motivo)
                    ? "Sua conta foi banida."
                    : $"Sua conta foi banida. Motivo: {motivo}";
            }
            catch (JsonException)
            {
                return "Sua conta foi banida.";
            }
        }
        catch (HttpRequestException)
        {
            // A network failure counts as not banned, as the summary above says.
            return null;
        }
    }

    /// <summary>Envia o heartbeat ao servidor.</summary>
    private async Task HeartbeatAsync(SupabaseAuthService auth)
    {
        if (auth.AccessToken is null) return;
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/heartbeat");
        try
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
        }
        catch (HttpRequestException) { /* offline: tenta de novo na próxima volta */ }
    }

    /// <summary>
    /// Informa ao servidor a versão do app (Major.Minor.Build do assembly de entrada).
    /// Se a versão não estiver disponível, não envia nada.
    /// </summary>
    private async Task RegistrarVersaoAsync(SupabaseAuthService auth)
    {
        if (auth.AccessToken is null) return;
        var versao = Assembly.GetEntryAssembly()?.GetName().Version;
        if (versao is null) return;
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/registrar_versao")
        {
            Content = JsonContent.Create(new { version = $"{versao.Major}.{versao.Minor}.{versao.Build}" })
        };
        try
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
        }
        catch (HttpRequestException) { /* segue sem registrar a versao nesta sessão */ }
    }

    /// <summary>Pergunta ao servidor quantas contas estão ativas agora.</summary>
    private async Task RefreshOnlineCountAsync(SupabaseAuthService auth)
    {
        if (auth.AccessToken is null) return;
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_online_count");
        try
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return;

            // A null body leaves the last known count in place.
            var count = await response.Content.ReadFromJsonAsync<int?>();
            if (count is not null)
                OnlineCount = count.Value;
        }
        catch (HttpRequestException) { /* mantém o último valor conhecido */ }
    }
}
