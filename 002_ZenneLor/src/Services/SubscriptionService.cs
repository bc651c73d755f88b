using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenneLor.Services;

/// <summary>
/// Pedido de Pix manual devolvido pelas RPCs de assinatura: traz a chave, o
/// nome e a cidade do recebedor, e o app monta o copia-e-cola quando o
/// servidor não manda o código pronto.
/// </summary>
public record PixOrder(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("plan_name")] string PlanName,
    [property: JsonPropertyName("price")] decimal Price,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("txid")] string Txid,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("pix_key")] string PixKey,
    [property: JsonPropertyName("pix_receiver")] string PixReceiver,
    [property: JsonPropertyName("pix_city")] string PixCity,
    [property: JsonPropertyName("pix_payload")] string? PixPayload = null)
{
    /// <summary>Claim dado; aguarda a conferência do pagamento.</summary>
    public bool Avisado => Status == "claimed";

    /// <summary>O código Pix já veio pronto do servidor.</summary>
    public bool Automatico => !string.IsNullOrEmpty(PixPayload);

    /// <summary>Quanto o cupom tirou (0 se não houver).</summary>
    public decimal Desconto => Price - Amount;
    /// <summary>
    /// Negative once the order has expired; uses UTC so the local clock zone does not matter.
    /// </summary>
    public TimeSpan Restante => ExpiresAt - DateTimeOffset.UtcNow;
}

/// <summary>
/// Assinaturas pagas por Pix manual. Aqui só se consulta, pede um pedido e
/// avisa que pagou; as RPCs rodam com o token de acesso do usuário.
/// </summary>
public class SubscriptionService
{
    /// <summary>
    /// Keys are the codes the database returns in the error "message" field; values are what the
    /// user sees.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Erros = new()
    {
        ["not_authenticated"] = "Sessão expirada. Entre de novo.",
        ["plano_invalido"] = "Esse plano não existe mais.",
        ["ja_assina"] = "Você já tem uma assinatura ativa.",
        ["sem_valor_livre"] = "Tem muito pedido em aberto agora. Tenta de novo em alguns minutos.",
        ["cupom_invalido"] = "Esse cupom não vale mais (já foi usado ou venceu).",
        ["cupom_em_uso"] = "Esse cupom já está num pedido em aberto de outro plano.",
        ["cupom_so_plano"] = "O cupom vale só pra assinar um plano.",
        ["ja_tem_passe"] = "Você já tem o Passe de Batalha Premium.",
        ["no_invite"] = "Só membros convidados podem comprar.",
    };


    private readonly HttpClient _http;

    public MySubscription? Current { get; private set; }
    public PixOrder? Order { get; private set; }

    /// <summary>Pedido que acabou de virar pago (a tela mostra a confirmação).</summary>
    public PixOrder? Pago { get; private set; }
    /// <summary>
    /// Step 2 of the flow; CreateOrderAsync opens it on a new order and FecharCheckout closes it.
    /// </summary>
    public bool CheckoutAberto { get; private set; }
    public event System.Action? OnChange;

    public SubscriptionService(HttpClient http) => _http = http;

    /// <summary>Abre o passo 2 (checkout) com o pedido atual, sem refazer nada.</summary>
    public void AbrirCheckout()
    {
        CheckoutAberto = true;
        OnChange?.Invoke();
    }

    /// <summary>
    /// Confere o status de um pedido automático. Se o pedido sumiu e foi
    /// aprovado, vira a confirmação com o plano recém-entregue.
    /// </summary>
    public async System.Threading.Tasks.Task ConferirPagamentoAsync(SupabaseAuthService auth)
    {
        // Only automatic orders are polled; a manual order only leaves the pending state after the
        // user claims it, so there is nothing to check here.
        var antes = Order;
        if (antes is null || !antes.Automatico) return;
        var (resposta, erro) = await CallAsync(auth, "get_my_order");
        // On a network or server error the current order is left as it was, so a failed poll never
        // clears the checkout.
        if (erro is not null) return;

        Order = resposta is { ValueKind: not JsonValueKind.Null }
            ? resposta.Value.Deserialize<PixOrder>() : null;

        // O pedido sumiu: pergunta se foi aprovado.
        if (Order?.Id != antes.Id)
        {
            var (status, err2) = await CallAsync(auth,
                "get_order_status", new { p_order_id = antes.Id });
            if (status is { ValueKind: JsonValueKind.String }
                && status.Value.GetString() == "approved")
            {
                // Pago keeps the old order because Order was already replaced, and the
                // confirmation screen needs the plan and amount that were paid.
                Pago = antes;
                await RefreshAsync(auth);
                return; // RefreshAsync já emite OnChange
            }
        }
        OnChange?.Invoke();
    }

    /// <summary>Fecha o checkout e confirma o que foi pago (ou só sai).</summary>
    public void FecharCheckout()
    {
        // Clearing Pago here makes the confirmation show once; a later poll cannot bring it back
        // unless another payment is approved.
        CheckoutAberto = false;
        Pago = null;
        OnChange?.Invoke();
    }

    /// <summary>Busca assinatura e pedido pendente.</summary>
    public async System.Threading.Tasks.Task InitializeAsync(SupabaseAuthService auth)
        => await RefreshAsync(auth);

    public async System.Threading.Tasks.Task RefreshAsync(SupabaseAuthService auth)
    {
        // Errors are ignored and Current keeps its last value when the call fails or returns null,
        // so a transient failure does not hide an active subscription.
        var (sub, _) = await CallAsync(auth, "get_my_subscription");
        if (sub is { ValueKind: not JsonValueKind.Null })
            Current = sub.Value.Deserialize<MySubscription>();

        var (order, _) = await CallAsync(auth, "get_my_order");
        Order = order is { ValueKind: not JsonValueKind.Null }
            ? order.Value.Deserialize<PixOrder>()
            : null;
        OnChange?.Invoke();
    }

    /// <summary>
    /// Cria o pedido. null em sucesso; senão a mensagem curta.
    /// <paramref name="cupom"/> é o ID do cupom, enviado como p_coupon_id.
    /// </summary>
    public async System.Threading.Tasks.Task<string?> CreateOrderAsync(
        SupabaseAuthService auth, string plano, long? cupom = null)
    {
        // The coupon field is only sent when there is one, so the RPC sees no p_coupon_id at all
        // instead of a null.
        object body = cupom is { } id ? new { p_plan = plano, p_coupon_id = id } : new { p_plan = plano };
        var (data, erro) = await CallAsync(auth, "create_manual_order", body);
        if (erro is not null) return erro;
        Order = data is { ValueKind: not JsonValueKind.Null }
            ? data.Value.Deserialize<PixOrder>()
            : null;
        // Pedido pendente abre o passo 2 (o QR); o passo 1 é só escolher o plano.
        CheckoutAberto = Order is not null;
        OnChange?.Invoke();
        return null;
    }

    /// <summary>"Já paguei, avisar".</summary>
    public async System.Threading.Tasks.Task<string?> ClaimAsync(SupabaseAuthService auth)
    {
        var (data, erro) = await CallAsync(auth, "claim_manual_order");
        if (erro is not null) return erro;
        Order = data is { ValueKind: not JsonValueKind.Null }
            ? data.Value.Deserialize<PixOrder>()
            : null;
        OnChange?.Invoke();
        return null;
    }

    public async System.Threading.Tasks.Task<string?> CancelAsync(SupabaseAuthService auth)
    {
        var (_, erro) = await CallAsync(auth, "cancel_manual_order");
        if (erro is not null) return erro;
        // Cleared locally only after the server accepted the cancel, so a failed cancel keeps the
        // order on screen.
        Order = null;
        OnChange?.Invoke();
        return null;
    }

    /// <summary>Código copia-e-cola do Pix (o do servidor quando veio anexado; senão monta).</summary>
    public static string BrCode(PixOrder pedido)
        => string.IsNullOrEmpty(pedido.PixPayload)
            ? PixBrCode.Montar(pedido.PixKey, pedido.Amount, pedido.PixReceiver, pedido.PixCity, pedido.Txid)
            : pedido.PixPayload;

    /// <summary>
    /// Imagem do QR (PNG data-URL), gerada na hora pelo QRCoder:
    /// nível M de correção, 8 pixels por módulo.
    /// </summary>
    public static string QrDataUrl(PixOrder pedido)
    {
        using var gerador = new QRCoder.QRCodeGenerator();
        using var qr = gerador.CreateQrCode(BrCode(pedido), QRCoder.QRCodeGenerator.ECCLevel.M);
        // 8 pixels per module: a version 10 symbol (57 modules) gives a PNG about 456 pixels wide
        // plus the quiet zone.
        var png = new QRCoder.PngByteQRCode(qr).GetGraphic(8);
        return "data:image/png;base64," + System.Convert.ToBase64String(png);
    }

    /// <summary>
    /// (JSON cru da resposta, mensagem curta se errou).
    /// </summary>
    private async System.Threading.Tasks.Task<(JsonElement? Data, string? Erro)> CallAsync(
        SupabaseAuthService auth, string function, object? body = null)
    {
        // Checked before any request so an expired session never reaches the server.
        if (auth.AccessToken is null)
            return (null, "Sessão expirada. Entre de novo.");

        using var request = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/" + function)
        {
            Content = JsonContent.Create(body ?? new { }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

        using var response = await _http.SendAsync(request);
        // A 404 on an RPC path is read as the function not existing in the database, not as a
        // missing order.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return (null, "O banco ainda não tem as assinaturas. Rode docs/assinatura-pix-manual.sql no Supabase.");

        var corpo = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            return (null, TraduzErro(corpo));
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            // Clone is needed because the element would be invalid once the document is disposed
            // at the end of this block.
            return (doc.RootElement.Clone(), null);
        }
        catch (JsonException)
        {
            return (null, "Resposta inesperada do servidor.");
        }
    }

    /// <summary>Nossa mensagem quando o corpo carrega o código do banco.</summary>
    private static string TraduzErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            // Only codes listed in Erros get a specific message; any other text, a non-JSON body
            // or a missing "message" falls back to the generic one.
            if (doc.RootElement.TryGetProperty("message", out var m)
                && m.GetString() is { } codigo
                && Erros.TryGetValue(codigo, out var msg))
                return msg;
        }
        catch (JsonException) { }
        return "Não deu pra concluir agora. Tenta de novo em instantes.";
    }
}
