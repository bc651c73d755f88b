// Part of the stand-in for the Supabase backend: start-up and routes. Listens on 127.0.0.1 at the
// port given as the first argument (default 54321); state lives in memory, seeded from seed.json.
using System.Text.Json;
using StubSupabase;

var porta = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 54321;
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{porta}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
Estado.Carregar(Path.Combine(AppContext.BaseDirectory, "seed.json"));
Estado.Endereco = $"http://127.0.0.1:{porta}";

// Reads the JSON body (an empty body means no arguments) and runs the handler under the state lock.
static async Task<IResult> ComCorpo(HttpRequest r, Func<JsonElement, IResult> f)
{
    var texto = await new StreamReader(r.Body).ReadToEndAsync();
    JsonElement corpo;
    try { corpo = JsonDocument.Parse(string.IsNullOrWhiteSpace(texto) ? "{}" : texto).RootElement.Clone(); }
    catch (JsonException) { return Resposta.Json(new { code = "PGRST102", message = "Empty or invalid json" }, 400); }
    lock (Estado.Trava) return f(corpo);
}

app.MapPost("/auth/v1/signup", (HttpRequest r) => ComCorpo(r, c => Auth.Cadastrar(c, r)));
app.MapPost("/auth/v1/token", (HttpRequest r) => ComCorpo(r, c => Auth.Token(c, r)));
app.MapGet("/auth/v1/user", (HttpRequest r) => { lock (Estado.Trava) return Auth.Usuario(r); });
app.MapPost("/auth/v1/recover", (HttpRequest r) => ComCorpo(r, c => Auth.Recuperar(c, r)));
app.MapPost("/auth/v1/logout", (HttpRequest r) => { lock (Estado.Trava) return Auth.Sair(r); });
app.MapGet("/auth/v1/authorize", (HttpRequest r) => { lock (Estado.Trava) return Auth.Autorizar(r); });
app.MapPost("/functions/v1/{nome}", (string nome, HttpRequest r) => ComCorpo(r, c => Auth.EntrarExterno(nome, c, r)));
app.MapGet("/rest/v1/{tabela}", (string tabela, HttpRequest r) => { lock (Estado.Trava) return Tabelas.Ler(tabela, r); });
app.MapGet("/avatar/{login}", () => Results.Content(
    "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\"><rect width=\"64\" height=\"64\" fill=\"#9aa0a6\"/></svg>", "image/svg+xml"));
app.MapPost("/rest/v1/rpc/{nome}", (string nome, HttpRequest r) => ComCorpo(r, c => Rpcs.Chamar(nome, c, r)));

Console.WriteLine($"Stand-in do Supabase em http://127.0.0.1:{porta}");
app.Run();
