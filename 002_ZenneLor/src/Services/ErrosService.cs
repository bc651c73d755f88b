using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace ZenneLor.Services;

/// Leva pro Supabase os erros que acontecem no aparelho.
///
/// Existe pra coisa quebrada não passar despercebida.
///
/// O que conta e o que não conta:
///   - pedido cancelado ou que não conseguiu conectar é queda de internet,
///     não bug do app. Isso fica de fora (SeForDefeito), senão a tabela vira lixo.
///   - erro do JavaScript também vem pra cá, com o texto do
///     erro e o rastro completo.
///
/// Toda gravação roda solta e engole o próprio erro: registrar erro nunca
/// pode virar um erro por cima do erro.
public sealed class ErrosService
{
    // Limite por sessão pra um defeito que se repete dentro de um laço não
    // encher a tabela. 20 é bastante pra contar a história de uma falha.
    private const int MaximoPorSessao = 20;

    private readonly HttpClient _http;
    private readonly string _origem;
    private readonly string _versao;

    public static ErrosService? Atual { get; private set; }

    /// Devolve o token de acesso atual, quando houver.
    public Func<string?>? Token { get; set; }

    private readonly HashSet<string> _enviados = new();

    /// <summary>
    /// Each new instance replaces Atual, so the static entry points always report through the last
    /// one built.
    /// </summary>
    public ErrosService(HttpClient http, string origem, string versao)
    {
        _http = http;
        _origem = origem;
        _versao = versao;
        Atual = this;
    }

    /// <summary>
    /// Fire-and-forget: the task is discarded, and EnviarAsync catches its own failures so nothing
    /// goes unobserved.
    /// </summary>
    public void Registrar(string onde, Exception erro)
        => _ = EnviarAsync(onde, Resumo(erro), erro.ToString());

    public void Registrar(string onde, string mensagem, string? detalhe = null)
        => _ = EnviarAsync(onde, mensagem, detalhe);

    /// Registra só o que é defeito: queda de rede e cancelamento ficam de fora.
    public static void SeForDefeito(string onde, Exception erro)
    {
        // Network drops and cancellations are dropped here only; direct Registrar calls still send
        // them.
        if (erro is HttpRequestException or TaskCanceledException or OperationCanceledException) return;
        Atual?.Registrar(onde, erro);
    }

    /// Manda o erro pro Supabase esperando o envio: usado em caminhos
    /// onde logo depois o processo termina, e aí não dá pra mandar
    /// "em background". Espera com limite de tempo pra não segurar o
    /// aparelho pendurado se a rede tiver caído.
    public void RegistrarAntesDeFechar(string onde, object erro)
    {
        string mensagem, detalhe;
        if (erro is Exception ex)
        {
            mensagem = Resumo(ex);
            detalhe = ex.ToString();
        }
        else
        {
            mensagem = erro.ToString() ?? "?";
            detalhe = null;
        }
        // Wait gives up after 3 seconds without cancelling the send; if the cap or a duplicate
        // skips it, it returns at once.
        try { EnviarAsync(onde, mensagem, detalhe).Wait(TimeSpan.FromSeconds(3)); }
        catch { }
    }

    /// Task.Run solta e afins chegam embrulhados em AggregateException, e
    /// Message dela fica genérico demais ("One or more errors occurred.").
    /// Desembrulha pra o resumo mostrar o erro de verdade.
    private static string Resumo(Exception erro)
    {
        // Only a single inner exception is unwrapped; with several, the aggregate's own message is
        // kept.
        var inner = erro is AggregateException agg && agg.InnerExceptions is { Count: 1 }
            ? agg.InnerException!
            : erro;
        return $"{inner.GetType().Name}: {inner.Message}";
    }

    /// Porta de entrada dos erros do JavaScript. Nome de método separado de
    /// propósito, pra não ficar ambíguo com as sobrecargas de Registrar.
    [Microsoft.JSInterop.JSInvokable]
    public static void ErroDoJs(string onde, string mensagem, string? detalhe)
    {
        Atual?.Registrar("js · " + onde, mensagem, detalhe);
    }

    private async Task EnviarAsync(string onde, string mensagem, string? detalhe)
    {
        // Duplicates are keyed on place plus summary, so the same error from the same place is
        // sent once per session. The count check comes first, so after 20 distinct entries
        // everything is skipped.
        lock (_enviados)
        {
            if (_enviados.Count >= MaximoPorSessao) return;
            // The key is stored before sending, so a failed send is never retried.
            if (!_enviados.Add(onde + "|" + mensagem)) return;
        }

        try
        {
            var body = new
            {
                p_origem = _origem,
                p_versao = _versao,
                p_onde = Cortar(onde, 120),
                p_mensagem = Cortar(mensagem, 500),
                p_detalhe = detalhe is null ? null : Cortar(detalhe, 4000),
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/registrar_erro");
            req.Content = JsonContent.Create(body);

            // Sem token o envio vai anônimo; com token a tabela sabe quem foi.
            var token = Token?.Invoke();
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // ConfigureAwait(false) keeps the continuation off the caller's context, which
            // RegistrarAntesDeFechar blocks on with Wait.
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        }
        catch
        {
            // Nunca propaga: erro ao registrar erro não pode quebrar nada.
        }
    }

    /// <summary>
    /// Cuts by UTF-16 length; 500 keeps the first 500 chars.
    /// </summary>
    private static string Cortar(string texto, int maximo)
        => texto.Length <= maximo ? texto : texto[..maximo];
}

/// Pega o que chega em ILogger com nível de erro ou acima e leva pra
/// ErrosService. Assim a tabela não fica limitada àquilo que a gente
/// registra na mão em catch: também inclui o que estoura sem nenhum
/// dos nossos catch por perto.
public sealed class ErrosLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoria) => new Registro(categoria);

    public void Dispose() { }

    private sealed class Registro : ILogger
    {
        private readonly string _categoria;

        public Registro(string categoria) => _categoria = categoria;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Warnings and below are ignored; only Error and Critical reach the service.
        /// </summary>
        public bool IsEnabled(LogLevel nivel) => nivel >= LogLevel.Error;

        public void Log<TState>(LogLevel nivel, EventId id, TState state, Exception? erro, Func<TState, Exception?, string> formatar)
        {
            if (!IsEnabled(nivel)) return;
            var servico = ErrosService.Atual;
            if (servico is null) return;

            // "Cassino.Componentes.Cassino" → "Cassino": só o último
            // pedaço da categoria, não todo o nome de namespace.
            var onde = _categoria[(_categoria.LastIndexOf('.') + 1)..];

            if (erro is not null) servico.Registrar(onde, erro);
            else servico.Registrar(onde, formatar(state, null));
        }
    }
}
