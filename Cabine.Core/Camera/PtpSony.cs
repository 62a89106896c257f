/*
 * Os códigos da extensão da Sony no PTP e a leitura dos dois objetos fixos que ela usa no modo
 * "PC Remote": o quadro do ao vivo (um cabeçalho com a posição e o tamanho do JPEG, depois a
 * imagem) e o aviso de foto pronta, que vem no ajuste "objeto na memória" da leitura de todos os
 * ajustes.
 */
using System.Buffers.Binary;

namespace Cabine.Core.Camera;

/// <summary>Códigos e leituras próprios da Sony.</summary>
public static class PtpSony
{
    // Propriedades da Sony.
    internal const ushort Velocidade = 0xD20D;
    internal const ushort TemperaturaCor = 0xD20F;
    /// <summary>Acima de 0x8000 há foto esperando para ser baixada.</summary>
    internal const ushort ObjetoNaMemoria = 0xD215;
    internal const ushort Iso = 0xD21E;

    /// <summary>
    /// O JPEG do quadro do ao vivo. O bloco começa com a posição (32 bits) e o tamanho (32 bits) da
    /// imagem; se não baterem com os dados, o JPEG é procurado dentro deles. <c>null</c> sem JPEG.
    /// </summary>
    public static byte[]? QuadroAoVivo(byte[] dados)
    {
        if (dados.Length >= 8)
        {
            long posicao = BinaryPrimitives.ReadUInt32LittleEndian(dados);
            long tamanho = BinaryPrimitives.ReadUInt32LittleEndian(dados.AsSpan(4));
            if (posicao >= 8 && tamanho > 2 && posicao + tamanho <= dados.Length
                && dados[posicao] == 0xFF && dados[posicao + 1] == 0xD8)
                return dados.AsSpan((int)posicao, (int)tamanho).ToArray();
        }
        return Ptp.AcharJpeg(dados);
    }

    /// <summary>Se a leitura de todos os ajustes (0x9209) diz que há foto pronta na câmera.</summary>
    public static bool TemFoto(byte[] dados) =>
        AjustesPtp.LerTodosSony(dados).FirstOrDefault(a => a.Codigo == ObjetoNaMemoria) is { Atual: > 0x8000 };
}
