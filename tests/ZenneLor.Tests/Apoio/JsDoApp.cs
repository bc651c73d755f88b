using Microsoft.JSInterop;

namespace ZenneLor.Tests.Apoio;

/// <summary>
/// The host page's JS as the services see it: appStorage keeps its values in a dictionary (shared
/// between contexts that are given the same one, like the web view's storage across restarts),
/// appInfo.ua answers a desktop user agent, and every other call returns the type's default.
/// </summary>
public sealed class JsDoApp(Dictionary<string, string?>? armazem = null) : IJSRuntime
{
    public Dictionary<string, string?> Armazem { get; } = armazem ?? new();
    public List<string> Chamadas { get; } = [];

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
        InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        lock (Chamadas) Chamadas.Add(identifier);
        object? resultado = identifier switch
        {
            "appStorage.get" => Armazem.GetValueOrDefault((string)args![0]!),
            "appStorage.set" => Armazem[(string)args![0]!] = (string?)args[1],
            "appInfo.ua" => "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/605.1.15 (KHTML, like Gecko)",
            _ => null,
        };
        return ValueTask.FromResult(resultado is TValue valor ? valor : default!);
    }
}
