/*
 * Leitura dos dados que as câmeras mandam pelo PTP: números little-endian, textos PTP (um byte com
 * a quantidade de caracteres UTF-16, contando o zero final), listas com a quantidade em 32 bits e
 * valores conforme o tipo de dado do padrão. AcharJpeg tira o JPEG de dentro de um bloco que traz
 * cabeçalho ou sobras antes e depois da imagem.
 */
using System.Buffers.Binary;
using System.Text;

namespace Cabine.Core.Camera;

/// <summary>Leitura dos blocos de dados do PTP.</summary>
public static class Ptp
{
    /// <summary>O número de 16 bits (little-endian) na posição dada.</summary>
    public static ushort U16(byte[] dados, int posicao) =>
        BinaryPrimitives.ReadUInt16LittleEndian(dados.AsSpan(posicao, 2));

    /// <summary>
    /// O JPEG que está dentro dos dados, a partir de <paramref name="inicio"/>: do primeiro início
    /// de imagem (FF D8 FF) até o último fim de imagem (FF D9), ou até o fim dos dados se não houver
    /// fim de imagem. <c>null</c> quando não há JPEG.
    /// </summary>
    public static byte[]? AcharJpeg(byte[] dados, int inicio = 0)
    {
        if (inicio < 0 || inicio >= dados.Length) return null;
        int comeco = dados.AsSpan(inicio).IndexOf([(byte)0xFF, (byte)0xD8, (byte)0xFF]);
        if (comeco < 0) return null;
        comeco += inicio;
        int fim = dados.AsSpan(comeco + 2).LastIndexOf([(byte)0xFF, (byte)0xD9]);
        int tamanho = fim < 0 ? dados.Length - comeco : fim + 2 + 2;
        return dados.AsSpan(comeco, tamanho).ToArray();
    }
}

/// <summary>
/// Lê um bloco PTP do começo ao fim. Passar do fim lança <see cref="InvalidDataException"/>.
/// </summary>
internal sealed class LeitorPtp(byte[] dados)
{
    // Tipos de dado do PTP (ISO 15740, tabela 3). Os de 0x4001 a 0x400A são listas desses mesmos
    // tipos; 0xFFFF é texto.
    internal const ushort Int8 = 0x0001, Uint8 = 0x0002, Int16 = 0x0003, Uint16 = 0x0004,
        Int32 = 0x0005, Uint32 = 0x0006, Int64 = 0x0007, Uint64 = 0x0008, Int128 = 0x0009, Uint128 = 0x000A,
        Texto = 0xFFFF;

    private int _posicao;

    /// <summary>Se o bloco já foi lido até o fim.</summary>
    public bool NoFim => _posicao >= dados.Length;

    private ReadOnlySpan<byte> Tomar(int quantos)
    {
        if (quantos < 0 || _posicao + quantos > dados.Length)
            throw new InvalidDataException($"Os dados da câmera acabaram antes da hora (posição {_posicao}, pedidos {quantos} bytes).");
        var pedaco = dados.AsSpan(_posicao, quantos);
        _posicao += quantos;
        return pedaco;
    }

    public byte U8() => Tomar(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Tomar(2));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Tomar(4));

    /// <summary>Um texto PTP: a quantidade de caracteres (com o zero final) num byte, e o UTF-16.</summary>
    public string LerTexto()
    {
        int caracteres = U8();
        if (caracteres == 0) return "";
        return Encoding.Unicode.GetString(Tomar(caracteres * 2)).TrimEnd('\0');
    }

    /// <summary>Uma lista de números de 16 bits, com a quantidade em 32 bits na frente.</summary>
    public HashSet<ushort> ListaU16()
    {
        uint quantos = U32();
        var lista = new HashSet<ushort>();
        for (uint i = 0; i < quantos; i++) lista.Add(U16());
        return lista;
    }

    /// <summary>
    /// Um valor do tipo dado. Os números de até 64 bits voltam como <c>long</c> (com sinal quando o
    /// tipo tem sinal); 128 bits, listas e textos são pulados e voltam <c>null</c>.
    /// </summary>
    public long? Valor(ushort tipo)
    {
        switch (tipo)
        {
            case Int8: return (sbyte)U8();
            case Uint8: return U8();
            case Int16: return (short)U16();
            case Uint16: return U16();
            case Int32: return (int)U32();
            case Uint32: return U32();
            case Int64:
            case Uint64: return BinaryPrimitives.ReadInt64LittleEndian(Tomar(8));
            case Int128:
            case Uint128: Tomar(16); return null;
            case Texto: LerTexto(); return null;
        }
        if (tipo is > 0x4000 and <= 0x400A)
        {
            long bytes = U32() * (long)Tamanho((ushort)(tipo & 0xFF));
            Tomar((int)Math.Min(bytes, int.MaxValue));
            return null;
        }
        throw new InvalidDataException($"Tipo de dado PTP desconhecido: 0x{tipo:X4}.");
    }

    /// <summary>Quantos bytes ocupa um número do tipo dado.</summary>
    internal static int Tamanho(ushort tipo) => tipo switch
    {
        Int8 or Uint8 => 1,
        Int16 or Uint16 => 2,
        Int32 or Uint32 => 4,
        Int64 or Uint64 => 8,
        Int128 or Uint128 => 16,
        _ => throw new ArgumentException($"O tipo 0x{tipo:X4} não é um número.", nameof(tipo))
    };
}
