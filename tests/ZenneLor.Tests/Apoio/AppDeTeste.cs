using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZenneLor.Services;

namespace ZenneLor.Tests.Apoio;

/// <summary>
/// A bunit context with the program's own service registrations (Program.RegistrarServicos),
/// talking to the backend stand-in, with the host page's JS emulated by JsDoApp.
/// </summary>
public class AppDeTeste : BunitContext
{
    public JsDoApp Js { get; }

    public AppDeTeste(Dictionary<string, string?>? armazem = null)
    {
        _ = Backend.Url;
        Js = new JsDoApp(armazem);
        Program.RegistrarServicos(Services);
        Services.AddSingleton<IJSRuntime>(Js);
    }

    public SupabaseAuthService Auth => Services.GetRequiredService<SupabaseAuthService>();
    public T Servico<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Signs up a new account with the seeded invite code and signs it in, as the sign-up form does.
    /// </summary>
    public async Task<string> NovaContaAsync(string? indicadoPor = null)
    {
        var email = $"membro{Guid.NewGuid():N}@zennelor.test";
        var erro = await Auth.SignUpAsync(email, "senha-forte-1", Seed.Convite, indicadoPor);
        Assert.Null(erro);
        Assert.True(Auth.IsAuthenticated);
        return email;
    }
}

/// <summary>Values in stubs/Supabase/seed.json that the tests name.</summary>
public static class Seed
{
    public const string Convite = "BEMVINDO";
}
