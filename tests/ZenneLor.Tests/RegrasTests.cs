using ZenneLor.Services;

namespace ZenneLor.Tests;

// Rules the jobs rest on that need no backend.
public class RegrasTests
{
    // /loja (PIX checkout): the copy-and-paste code, with the receiver cleaned and the CRC-16 at the end.
    [Fact]
    public void PixBrCode_MontaPayloadComNomeLimpoECrc()
    {
        var codigo = PixBrCode.Montar("chave@exemplo.com", 29.90m, "José da Conceição Ltda", "São Paulo", "ped-42");

        Assert.Equal("00020101021226390014br.gov.bcb.pix0117chave@exemplo.com520400005303986540529.90"
            + "5802BR5922JOSE DA CONCEICAO LTDA6009SAO PAULO62100506PED-426304B53E", codigo);
    }

    [Fact]
    public void SupabaseConfig_RecusaProducaoMesmoComBarraNoFim()
    {
        Assert.Throws<InvalidOperationException>(() =>
            SupabaseConfig.UsarProjetoDeTeste(SupabaseConfig.UrlProducao + "/", "chave"));
    }
}
