using Microsoft.AspNetCore.Components;

namespace ZenneLor.Shared.Pages;

/// <summary>
/// Guia visual do app (página /como-funciona).
/// Mostra o passo a passo inicial e um resumo de cada recurso, voltado pro
/// lojista leigo entender o que cada coisa faz.
/// </summary>
/// <remarks>
/// Página só informativa, sem estado • se um dia o texto mudar, é aqui.
/// Os valores de créditos/canais aqui são fixos no HTML (não usam constante C# compartilhada).
/// </remarks>
public partial class ComoFunciona : ComponentBase
{
}
