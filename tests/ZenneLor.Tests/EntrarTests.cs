using Bunit;
using ZenneLor.Services;
using ZenneLor.Shared.Components;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// Sign-in jobs, through AuthScreen and SupabaseAuthService against the backend stand-in.
public class EntrarTests
{
    // Sign-up (invite): the form creates the account with the invite code and signs it in.
    [Fact]
    public async Task CriarConta_PeloFormulario_EntraComConvite()
    {
        using var app = new AppDeTeste();
        var tela = app.Render<AuthScreen>();
        tela.FindAll("button.auth-tab")[1].Click();
        tela.Find("input[type=email]").Input($"novo{Guid.NewGuid():N}@zennelor.test");
        tela.Find("input[type=password]").Input("senha-forte-1");
        tela.Find("input.auth-form__input:not([type=email]):not([type=password])").Input(Seed.Convite);
        await tela.Find("form").SubmitAsync();
        tela.WaitForAssertion(() => Assert.True(app.Auth.IsAuthenticated));
        await app.Auth.CheckInviteStatusAsync();
        Assert.True(app.Auth.HasRedeemedInvite);
    }
}
