using System.Globalization;
using System.Text;

namespace ZenneLor.Services;

/// Gera o "copia e cola" do Pix (padrão do Banco Central, o mesmo payload em qualquer app).
public static class PixBrCode
{
    /// <summary>
    /// Each field is ID + two-digit length + value, e.g. ("58","BR") gives "5802BR"; a value over
    /// 99 chars would break the two-digit length.
    /// </summary>
    private static string Campo(string id, string valor) =>
        $"{id}{valor.Length:00}{valor}";

    // Pix EMV: o nome e a cidade do recebedor só aceitam maiúsculo, sem acento
    // e sem caractere especial — senão o app do banco rejeita o código.
    private static string Limpar(string texto, int maximo)
    {
        // FormD splits accented letters into base letter plus combining mark, so "São" becomes
        // "SAO" once marks are dropped.
        var normalizado = texto.Normalize(NormalizationForm.FormD);
        var limpo = new StringBuilder();
        foreach (var c in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark &&
                c is >= ' ' and < (char)127)
            {
                limpo.Append(c);
            }
        }

        var resultado = limpo.ToString().Trim().ToUpperInvariant();
        // Truncation happens after trimming and uppercasing, so the limit counts the cleaned
        // characters.
        return resultado.Length <= maximo ? resultado : resultado[..maximo];
    }

    private static string Crc16(string texto)
    {
        // CRC-16/CCITT-FALSE: initial 0xFFFF, polynomial 0x1021, no final XOR, printed as four
        // uppercase hex digits.
        ushort crc = 0xFFFF;
        foreach (var b in Encoding.ASCII.GetBytes(texto))
        {
            crc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++)
            {
                crc = (crc & 0x8000) != 0
                    ? (ushort)((crc << 1) ^ 0x1021)
                    : (ushort)(crc << 1);
            }
        }

        return crc.ToString("X4");
    }

    public static string Montar(string chave, decimal valor, string recebedor, string cidade, string txid)
    {
        var nome = Limpar(recebedor, 25);
        var cidadeLimpa = Limpar(cidade, 15);
        var txidLimpo = Limpar(txid, 25);
        // Invariant culture forces a dot decimal separator, e.g. 12.5m gives "12.50" even under
        // pt-BR.
        var valorStr = valor.ToString("0.00", CultureInfo.InvariantCulture);

        var contaPix = Campo("00", "br.gov.bcb.pix") + Campo("01", chave);

        var payload =
            Campo("00", "01") +
            Campo("01", "12") +
            Campo("26", contaPix) +
            Campo("52", "0000") +
            Campo("53", "986") +
            Campo("54", valorStr) +
            Campo("58", "BR") +
            Campo("59", nome) +
            Campo("60", cidadeLimpa) +
            Campo("62", Campo("05", txidLimpo)) +
            "6304";

        return payload + Crc16(payload);
    }
}
