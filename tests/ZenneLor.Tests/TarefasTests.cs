/*
 * Tests the task feature from both sides: one test drives the /tarefas page in two rendered member
 * sessions, and the other two call TasksService directly to check the Portuguese message it
 * returns for each server refusal. CreateAsync and AcceptAsync return null on success and a
 * message otherwise. The acceptance test depends on call order: the creator links the main Twitch
 * account before creating, the member links the support account before accepting, and the repeat
 * check relies on the accept before it having succeeded.
 */
using System.Net;
using Bunit;
using ZenneLor.Models;
using ZenneLor.Services;
using ZenneLor.Tests.Apoio;

namespace ZenneLor.Tests;

// Follow tasks: the /tarefas page (B/Shared/Pages/Tarefas.cs) and TasksService against the backend stand-in.
public class TarefasTests
{
    // Job: /tarefas: a member publishes a task; another member completes it with the support account.
    [Fact]
    public async Task Tarefas_CriarEOutraContaAceitar()
    {
        using var criador = await NoShell.NovoMembroAsync();
        var minhas = Rota.Abrir(criador, "/tarefas");
        minhas.WaitForElement(".tasks-stats", NoShell.Espera);
        minhas.Find("button.tasks-create-toggle").Click();
        await minhas.WaitForElement("form.tasks-create-form", NoShell.Espera).SubmitAsync();
        // Seeing the new row read 0/4 in the credits table confirms the task is stored before the
        // second member opens the page.
        minhas.WaitForAssertion(() => Assert.Contains("0/4", minhas.Find(".credits-table tbody").TextContent), NoShell.Espera);
        var canal = "@" + criador.Servico<ITwitchConta>().Login;

        using var membro = await NoShell.NovoMembroAsync();
        var tarefas = Rota.Abrir(membro, "/tarefas");
        // The card is looked up again on every call because re-renders replace elements, and it is
        // matched by the creator's channel so that other tasks are ignored; Single throws until
        // the card is present.
        AngleSharp.Dom.IElement Cartao() => tarefas.FindAll(".task-card").Single(c => c.TextContent.Contains(canal));
        // Accepting takes two clicks, the link and then the confirm button. Each click retries
        // inside WaitForAssertion until its element exists.
        tarefas.WaitForAssertion(() => Cartao().QuerySelector("a.task-card__accept")!.Click(), NoShell.Espera);
        tarefas.WaitForAssertion(() => Cartao().QuerySelector("button.task-card__accept")!.Click(), NoShell.Espera);

        // The card leaving the page shows the task was completed.
        tarefas.WaitForAssertion(() => Assert.DoesNotContain(canal, tarefas.Find(".tasks-page").TextContent), NoShell.Espera);
        Assert.Equal(1, membro.Servico<TasksService>().CompletedCount);
        var pontos = membro.Servico<PointsService>();
        // The balance is refreshed on the renderer's dispatcher before Points is read.
        await tarefas.InvokeAsync(() => pontos.AtualizarAgoraAsync(membro.Auth));
        Assert.Equal(480 + 40, pontos.Points);
    }

    // TasksService: create validation codes -> messages; 404 (function not installed) -> setup message.
    [Fact]
    public async Task CriarTarefa_CodigosDoServidorE404()
    {
        using var app = new AppDeTeste();
        await app.NovaContaAsync();
        var tarefas = app.Servico<TasksService>();
        var seguir = TaskRequirement.Follow;

        // The values 1001, 0 and 169 each sit one step outside the limits named in their messages.
        Assert.Equal("A recompensa precisa ser entre 1 e 1000 créditos.", await tarefas.CreateAsync(app.Auth, 1001, 4, 24, seguir));
        Assert.Equal("O número de vagas precisa ser entre 1 e 50.", await tarefas.CreateAsync(app.Auth, 40, 0, 24, seguir));
        Assert.Equal("A duração precisa ser entre 1 e 168 horas (7 dias).", await tarefas.CreateAsync(app.Auth, 40, 4, 169, seguir));
        // These values are valid, so the request fails only because no main Twitch account is
        // linked.
        Assert.Equal("Conecte a sua conta principal da Twitch antes de criar uma tarefa.", await tarefas.CreateAsync(app.Auth, 40, 4, 24, seguir));

        // This client answers every request with a 404 carrying code PGRST202.
        var semFuncao = new TasksService(Rota.Cliente(new RespostaFixa(_ => (HttpStatusCode.NotFound, """{"code":"PGRST202"}"""))));
        Assert.Equal("O banco ainda não aceita tarefas novas. Rode docs/tarefas-pelo-servidor.sql no Supabase.",
            await semFuncao.CreateAsync(app.Auth, 40, 4, 24, seguir));
        // Only creation reads 404 as "not installed"; accepting gives the generic text.
        Assert.Equal("Não deu pra completar agora. Tenta de novo em instantes.", await semFuncao.AcceptAsync(app.Auth, 1));
    }

    // TasksService: accept codes -> messages (own task, no support account, done already, gone).
    [Fact]
    public async Task AceitarTarefa_CodigosDoServidorViramMensagens()
    {
        using var criador = new AppDeTeste();
        await criador.NovaContaAsync();
        // Linking a main Twitch account with a random 8-character code lets the next create
        // succeed.
        await NoShell.RpcAsync(criador, "twitch_oauth_exchange", new { code = Guid.NewGuid().ToString("N")[..8] });
        var minhas = criador.Servico<TasksService>();
        Assert.Null(await minhas.CreateAsync(criador.Auth, 10, 5, 1, TaskRequirement.Follow));
        var id = minhas.Mine.Single().Id;
        Assert.Equal("Você não pode aceitar a própria tarefa.", await minhas.AcceptAsync(criador.Auth, id));

        using var membro = new AppDeTeste();
        await membro.NovaContaAsync();
        var tarefas = membro.Servico<TasksService>();
        Assert.Equal("Conecte (ou reconecte) a sua conta de apoio em Minha conta antes de fazer tarefas.", await tarefas.AcceptAsync(membro.Auth, id));
        await NoShell.RpcAsync(membro, "twitch_apoio_exchange", new { code = Guid.NewGuid().ToString("N")[..8] });
        Assert.Null(await tarefas.AcceptAsync(membro.Auth, id));
        Assert.Equal("Você já completou essa tarefa.", await tarefas.AcceptAsync(membro.Auth, id));
        // long.MaxValue is used as an id that no task has.
        Assert.Equal("Essa tarefa não existe mais.", await tarefas.AcceptAsync(membro.Auth, long.MaxValue));
    }
}
