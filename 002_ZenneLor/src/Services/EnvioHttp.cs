namespace ZenneLor.Services;

/// <summary>
/// Envio de um pedido que fica sem resposta (sem rede ou tempo esgotado) devolvendo null, para o
/// serviço mostrar a sua própria mensagem em vez de deixar a exceção chegar à tela.
/// </summary>
public static class EnvioHttp
{
    public static async Task<HttpResponseMessage?> EnviarAsync(this HttpClient http, HttpRequestMessage request)
    {
        try
        {
            return await http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
