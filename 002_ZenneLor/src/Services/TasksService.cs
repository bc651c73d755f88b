/*
 * Keeps the signed-in user's task dashboard in memory and changes it only through server calls.
 * InitializeAsync, CreateAsync and AcceptAsync each send a bearer-authenticated POST. On success,
 * they call LoadAsync, which replaces every public property from get_tasks_dashboard, and then
 * raise OnChange so listeners re-render. Failures never throw to callers: CreateAsync and
 * AcceptAsync return user-facing text, or null on success, which ExtractErrorAsync looks up by
 * server error code.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ZenneLor.Models;

namespace ZenneLor.Services;

// Tarefas: criar, listar e aceitar. O banco é a fonte da verdade, então aceitar sempre
// consulta get_tasks_dashboard de novo em vez de "empurrar" otimisticamente na lista.
public class TasksService
{
    /// <summary>
    /// Only LoadAsync sets these, replacing them as a whole. They hold the last successful
    /// dashboard, and are empty or zero before the first one.
    /// </summary>
    public List<AvailableTask> Available { get; private set; } = [];
    public List<MyTask> Mine { get; private set; } = [];
    public int CompletedCount { get; private set; }
    public int ActiveSlotsTaken { get; private set; }
    public int ActiveSlotsTotal { get; private set; }
    public bool HasLoaded { get; private set; }

    /// <summary>
    /// Raised after each reload attempt in the three public methods, even when that reload kept the
    /// old data.
    /// </summary>
    public event Action? OnChange;

    private readonly HttpClient _http;

    public TasksService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// With no user or no token, this returns without loading or raising OnChange. Otherwise
    /// HasLoaded becomes true once LoadAsync returns, whether or not it got data.
    /// </summary>
    public async Task InitializeAsync(SupabaseAuthService auth)
    {
        if (auth.CurrentUser is null || auth.AccessToken is null)
        {
            return;
        }

        await LoadAsync(auth);
        HasLoaded = true;
        OnChange?.Invoke();
    }

    // Devolve a mensagem de erro para mostrar na tela, ou null quando deu certo.
    public async Task<string?> CreateAsync(SupabaseAuthService auth, int reward, int maxSlots,
        int durationHours, TaskRequirement requirement)
    {
        if (auth.AccessToken is null)
        {
            return "Sessão expirada. Entre de novo.";
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/create_task");
        request.Headers.Authorization = new("Bearer", auth.AccessToken);
        request.Content = JsonContent.Create(
            new { p_reward = reward, p_max_slots = maxSlots, p_duration_hours = durationHours, p_task_type = TaskKinds.ToDbValue(requirement) });

        using var response = await _http.EnviarAsync(request);
        if (response is null) return "Não deu pra completar agora. Tenta de novo em instantes.";
        // Only creation maps 404 to a setup message. This check must come before the success
        // check, or the 404 would go to ExtractErrorAsync.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return "O banco ainda não aceita tarefas novas. Rode docs/tarefas-pelo-servidor.sql no Supabase.";
        }

        if (!response.IsSuccessStatusCode)
        {
            return await ExtractErrorAsync(response, CreateErrorMessages);
        }

        // Success is returned after the reload even if that reload failed, so the lists can lag
        // the server until the next load.
        await LoadAsync(auth);
        OnChange?.Invoke();
        return null;
    }

    // Devolve a mensagem de erro para mostrar na tela, ou null quando deu certo.
    public async Task<string?> AcceptAsync(SupabaseAuthService auth, long taskId)
    {
        if (auth.AccessToken is null)
        {
            return "Sessão expirada. Entre de novo.";
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/accept_task");
        request.Headers.Authorization = new("Bearer", auth.AccessToken);
        request.Content = JsonContent.Create(new { p_task_id = taskId });

        // Here a 404 gets no special case and goes through ExtractErrorAsync like any other
        // failure.
        using var response = await _http.EnviarAsync(request);
        if (response is null) return "Não deu pra completar agora. Tenta de novo em instantes.";
        if (!response.IsSuccessStatusCode)
        {
            return await ExtractErrorAsync(response, AcceptErrorMessages);
        }

        await LoadAsync(auth);
        OnChange?.Invoke();
        return null;
    }

    /// <summary>
    /// Sends no body. A non-success status or a null JSON value makes it return quietly, leaving
    /// every property as it was.
    /// </summary>
    private async Task LoadAsync(SupabaseAuthService auth)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_tasks_dashboard");
        request.Headers.Authorization = new("Bearer", auth.AccessToken);

        using var response = await _http.EnviarAsync(request);
        if (response is null) return;
        if (!response.IsSuccessStatusCode)
        {
            return;
        }

        var dashboard = await response.Content.ReadFromJsonAsync<TasksDashboard>();
        if (dashboard is null)
        {
            return;
        }

        // The lists are swapped by reference, not merged, so a list a component captured earlier
        // keeps the old contents.
        Available = dashboard.Available;
        Mine = dashboard.Mine;
        CompletedCount = dashboard.CompletedCount;
        ActiveSlotsTaken = dashboard.ActiveSlotsTaken;
        ActiveSlotsTotal = dashboard.ActiveSlotsTotal;
    }

    /// <summary>
    /// Reads only a top-level "message" string and returns its mapped text. An unknown code, or a
    /// body that is not JSON (an empty one, for example), gives the generic text. For example,
    /// {"message":"task_full"} with AcceptErrorMessages gives the no-slots text, while
    /// "invalid_reward" falls through there, because each call passes only its own table.
    /// </summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage response,
        Dictionary<string, string> messages)
    {
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);

            if (document.RootElement.TryGetProperty("message", out var messageElement)
                && messageElement.GetString() is { } message
                && messages.TryGetValue(message, out var text))
            {
                return text;
            }
        }
        catch (JsonException)
        {
            // Resposta sem corpo JSON: cai na mensagem genérica.
        }

        return "Não deu pra completar agora. Tenta de novo em instantes.";
    }

    /// <summary>
    /// Keys must match the server's codes exactly, because the default comparer is case-sensitive.
    /// The ranges in these texts are not checked here before sending.
    /// </summary>
    private static readonly Dictionary<string, string> CreateErrorMessages = new()
    {
        ["invalid_reward"] = "A recompensa precisa ser entre 1 e 1000 créditos.",
        ["invalid_slots"] = "O número de vagas precisa ser entre 1 e 50.",
        ["invalid_duration"] = "A duração precisa ser entre 1 e 168 horas (7 dias).",
        ["no_linked_channel"] = "Conecte a sua conta principal da Twitch antes de criar uma tarefa.",
        ["invalid_type"] = "Tipo de tarefa inválido.",
    };

    /// <summary>
    /// These codes mix English and Portuguese and must stay spelled exactly as the server sends
    /// them.
    /// </summary>
    private static readonly Dictionary<string, string> AcceptErrorMessages = new()
    {
        ["task_not_found"] = "Essa tarefa não existe mais.",
        ["cannot_accept_own_task"] = "Você não pode aceitar a própria tarefa.",
        ["task_expired"] = "Essa tarefa expirou.",
        ["task_full"] = "Essa tarefa não tem mais vagas.",
        ["already_completed"] = "Você já completou essa tarefa.",
        ["creator_insufficient_balance"] = "Quem criou essa tarefa ficou sem créditos suficientes agora. Tenta outra.",
        ["nao_confirmado"] = "A Twitch não mostra a sua conta de apoio seguindo esse canal. Siga com a conta de apoio (logada na Twitch do navegador) e clique em confirmar de novo.",
        ["ja_seguia"] = "A sua conta de apoio já seguia esse canal antes da tarefa. A tarefa é pra seguidor novo.",
        ["apoio_not_connected"] = "Conecte (ou reconecte) a sua conta de apoio em Minha conta antes de fazer tarefas.",
        ["apoio_sem_permissao_seguir"] = "A sua conta de apoio precisa de uma permissão nova. Reconecte em Minha conta, no botão \"Trocar conta de apoio\".",
        ["ja_fez_neste_canal"] = "A sua conta de apoio já ganhou uma tarefa nesse canal.",
        ["tarefa_antiga"] = "Essa tarefa é da época da Kick e não pode mais ser feita.",
        ["no_invite"] = "A sua conta ainda não tem convite.",
    };
}
