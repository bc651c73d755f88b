using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZenneLor.Models;

namespace ZenneLor.Services;

/// Mantem a lista de tarefas em memoria e e a unica camada que conversa com o cliente
/// HTTP -- as paginas assinam OnChange e re-leem as propriedades, nunca
/// olham dentro do cache privado.
/// Tarefas passam por /rest/v1/rpc/* com o access token em Authorization.
public class TasksService
{
    public List<AvailableTask> Available { get; private set; } = new();
    public List<MyTask> Mine { get; private set; } = new();
    public int CompletedCount { get; private set; }
    public int ActiveSlotsTaken { get; private set; }
    public int ActiveSlotsTotal { get; private set; }

    // Vira true depois da primeira leitura feita por InitializeAsync.
    public bool HasLoaded { get; private set; }
    public event Action? OnChange;

    private readonly HttpClient _http;

    public TasksService(HttpClient http) => _http = http;

    /// Faz a primeira leitura quando ha sessao e avisa as paginas.
    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        // Without a user and token nothing is loaded, HasLoaded stays false and no change is
        // signalled.
        if (auth.CurrentUser is null || auth.AccessToken is null) return;
        await LoadAsync(auth);
        // HasLoaded becomes true even when LoadAsync could not read the dashboard, since that call
        // never reports failure.
        HasLoaded = true;
        OnChange?.Invoke();
    }

    /// Retorna null no sucesso; a mensagem de erro amigavel quando o banco recusa
    /// ou ainda nao tem a migration create_task. O servidor revalida os valores
    /// (create_task), a UI nao e a fronteira de confianca.
    public async Task<string?> CreateAsync(SupabaseAuthService auth, int reward, int maxSlots, int durationHours, TaskRequirement requirement)
    {
        // Checked before sending so an expired session never reaches the server as an anonymous
        // request.
        if (auth.AccessToken is null)
        {
            return "Sessão expirada. Entre de novo.";
        }
        using HttpRequestMessage request = new(HttpMethod.Post, "/rest/v1/rpc/create_task")
        {
            Content = JsonContent.Create(new { p_reward = reward, p_max_slots = maxSlots, p_duration_hours = durationHours, kind = TaskKinds.ToDbValue(requirement) })
        };
        // The bearer token is set per request because the shared HttpClient carries no user
        // credentials of its own.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        using HttpResponseMessage response = await _http.SendAsync(request);
        // A 404 here means the create_task procedure does not exist yet, so it is reported as a
        // setup problem instead of going through the error-code mapping.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return "O banco ainda não aceita tarefas novas. Rode docs/tarefas-pelo-servidor.sql no Supabase.";
        }
        if (!response.IsSuccessStatusCode)
        {
            return await ExtractErrorAsync(response, CreateErrorMessages);
        }

        // Reload after a successful create so the counts and lists include the new task before
        // pages are notified.
        await LoadAsync(auth);
        OnChange?.Invoke();
        return null;
    }

    /// Retorna null no sucesso; mensagem amigavel quando a tarefa esgota entre o load e o clique,
    /// expirou, ou a sessao caiu.
    public async Task<string?> AcceptAsync(SupabaseAuthService auth, long taskId)
    {
        if (auth.AccessToken is null)
        {
            return "Sessão expirada. Entre de novo.";
        }
        using HttpRequestMessage request = new(HttpMethod.Post, "/rest/v1/rpc/accept_task")
        {
            Content = JsonContent.Create(new { p_task_id = taskId })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        using HttpResponseMessage response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            return await ExtractErrorAsync(response, AcceptErrorMessages);
        }

        // Accepting changes slot counts and both lists on the server, so the whole dashboard is
        // fetched again instead of patching the cache.
        await LoadAsync(auth);
        OnChange?.Invoke();
        return null;
    }

    /// Reutilizada depois de cada create/accept para nao renderizar dados defasados no lado do
    /// cliente; uma resposta de erro aqui so deixa o cache antigo/vazio.
    private async Task LoadAsync(SupabaseAuthService auth)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "/rest/v1/rpc/get_tasks_dashboard");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        using HttpResponseMessage response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // Failed reads keep the previous values, so pages may show stale data but never a
            // half-updated state.
            return;
        }
        TasksDashboard? dashboard = await response.Content.ReadFromJsonAsync<TasksDashboard>();
        if (dashboard is null)
        {
            return;
        }
        // All five values are replaced together from one response, keeping counts consistent with
        // the lists.
        Available = dashboard.Available;
        Mine = dashboard.Mine;
        CompletedCount = dashboard.CompletedCount;
        ActiveSlotsTaken = dashboard.ActiveSlotsTaken;
        ActiveSlotsTotal = dashboard.ActiveSlotsTotal;
    }

    /// Le o campo `message` da resposta de erro do Supabase e mapeia, quando conhecido, para a
    /// mensagem amigavel em `messages`. Qualquer codigo nao mapeado (ou JSON invalido) cai na
    /// mensagem generica.
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage response, Dictionary<string, string> messages)
    {
        // Only JsonException is caught; a read or network failure while reading the body
        // propagates to the caller.
        try
        {
            using Stream stream = await response.Content.ReadAsStreamAsync();
            using JsonDocument document = await JsonDocument.ParseAsync(stream);
            // An error body without `message`, or with a non-string value, falls through to the
            // generic message.
            if (document.RootElement.TryGetProperty("message", out JsonElement messageElement))
            {
                string? code = messageElement.GetString();
                if (code is not null && messages.TryGetValue(code, out string? friendly))
                {
                    return friendly;
                }
            }
        }
        catch (JsonException)
        {
            // cai na mensagem generica abaixo
        }
        return "Não deu pra completar agora. Tenta de novo em instantes.";
    }

    /// <summary>
    /// Keys are the exact `message` codes the create_task procedure returns; lookup is
    /// case-sensitive, so an unlisted or differently cased code gets the generic message.
    /// </summary>
    private static readonly Dictionary<string, string> CreateErrorMessages = new()
    {
        ["invalid_reward"] = "A recompensa precisa ser entre 1 e 1000 créditos.",
        ["invalid_slots"] = "O número de vagas precisa ser entre 1 e 50.",
        ["invalid_duration"] = "A duração precisa ser entre 1 e 168 horas (7 dias).",
        ["no_linked_channel"] = "Vincule sua conta da Kick antes de criar uma tarefa.",
        ["invalid_type"] = "Tipo de tarefa inválido.",
        ["kick_indisponivel"] = "A Kick não respondeu agora. Tente de novo em instantes.",
    };

    /// <summary>
    /// Accept errors include race conditions between loading and clicking, such as task_full or
    /// creator_insufficient_balance.
    /// </summary>
    private static readonly Dictionary<string, string> AcceptErrorMessages = new()
    {
        ["task_not_found"] = "Essa tarefa não existe mais.",
        ["cannot_accept_own_task"] = "Você não pode aceitar a própria tarefa.",
        ["task_expired"] = "Essa tarefa expirou.",
        ["task_full"] = "Essa tarefa não tem mais vagas.",
        ["already_completed"] = "Você já completou essa tarefa.",
        ["creator_insufficient_balance"] = "Quem criou essa tarefa ficou sem créditos suficientes agora. Tenta outra.",
        ["nao_confirmado"] = "A Kick ainda não avisou. Siga (ou se inscreva) com a conta da Kick ligada ao ZenneLor e clique em confirmar de novo daqui a alguns segundos.",
        ["kick_nao_conectada"] = "Autorize sua conta da Kick antes de fazer tarefas.",
        ["ja_fez_neste_canal"] = "Sua conta da Kick já ganhou uma tarefa assim nesse canal.",
        ["tarefa_antiga"] = "Essa tarefa é de antes da conferência pela Kick e não pode mais ser feita.",
    };
}
