/*
 * Lê e monta os blocos de ajustes do PTP. LerDescricao lê o DevicePropDesc do padrão (ISO 15740,
 * 5.5.3): código, tipo, se pode mudar, valor de fábrica, valor atual e a forma (faixa ou lista) dos
 * valores aceitos. LerTodosSony lê a resposta do "Get All" da Sony, que é a contagem seguida das
 * descrições no formato da Sony: um byte a mais (se o ajuste está ativo) depois do "pode mudar" e,
 * na versão 3 do protocolo, uma segunda lista de valores depois da primeira. BytesDoValor escreve
 * um valor no tamanho do seu tipo, para mandar de volta à câmera.
 */
using System.Buffers.Binary;

namespace Cabine.Core.Camera;

/// <summary>Lê as descrições de ajustes do PTP e monta os valores para escrever na câmera.</summary>
public static class AjustesPtp
{
    private const byte FormaFaixa = 1, FormaLista = 2;

    /// <summary>Faixas maiores que isto não viram lista de opções (a tela não teria como mostrar).</summary>
    private const int MaiorFaixa = 500;

    /// <summary>
    /// Lê um DevicePropDesc (a resposta do GetDevicePropDesc). <c>null</c> se os dados estiverem
    /// incompletos ou estragados.
    /// </summary>
    public static DescricaoAjuste? LerDescricao(byte[] dados)
    {
        try { return Ler(new LeitorPtp(dados), sony: false, duasListas: false); }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Lê a resposta do "Get All" da Sony (0x9209): todos os ajustes de uma vez. As câmeras que falam
    /// a versão 3 do protocolo mandam duas listas de valores em cada ajuste em lista; as mais antigas,
    /// uma. Vale a leitura que lê todos os ajustes e termina junto com os dados; se nenhuma das duas
    /// fechar assim, fica a que leu mais ajustes.
    /// </summary>
    public static IReadOnlyList<DescricaoAjuste> LerTodosSony(byte[] dados)
    {
        var (versao3, completa3) = LerTodos(dados, duasListas: true);
        if (completa3) return versao3;
        var (versao2, completa2) = LerTodos(dados, duasListas: false);
        return completa2 || versao2.Count >= versao3.Count ? versao2 : versao3;
    }

    private static (List<DescricaoAjuste> Lidos, bool Completa) LerTodos(byte[] dados, bool duasListas)
    {
        var lidos = new List<DescricaoAjuste>();
        try
        {
            var l = new LeitorPtp(dados);
            uint quantos = l.U32();
            l.U32();   // os 32 bits de cima da contagem de 64 bits
            for (uint i = 0; i < quantos; i++) lidos.Add(Ler(l, sony: true, duasListas));
            return (lidos, l.NoFim);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
        {
            return (lidos, false);
        }
    }

    private static DescricaoAjuste Ler(LeitorPtp l, bool sony, bool duasListas)
    {
        ushort codigo = l.U16();
        ushort tipo = l.U16();
        bool podeMudar = l.U8() == 1;
        // Sony: 1 = ativo; 0 = desativado e 2 = só mostra, e nos dois casos não dá para mudar.
        if (sony && l.U8() != 1) podeMudar = false;
        l.Valor(tipo);                    // valor de fábrica
        long atual = l.Valor(tipo) ?? 0;
        var opcoes = new List<long>();
        switch (l.U8())
        {
            case FormaFaixa:
                long minimo = l.Valor(tipo) ?? 0, maximo = l.Valor(tipo) ?? 0, passo = l.Valor(tipo) ?? 0;
                if (passo > 0 && maximo >= minimo && (maximo - minimo) / passo < MaiorFaixa)
                    for (long v = minimo; v <= maximo; v += passo) opcoes.Add(v);
                break;
            case FormaLista:
                opcoes.AddRange(LerLista(l, tipo));
                // A segunda lista (versão 3 da Sony) traz todos os valores do ajuste; a primeira,
                // os que dá para escolher agora, que são os que valem aqui.
                if (duasListas) LerLista(l, tipo);
                break;
        }
        return new DescricaoAjuste(codigo, tipo, podeMudar, atual, opcoes);
    }

    private static List<long> LerLista(LeitorPtp l, ushort tipo)
    {
        int quantos = l.U16();
        var valores = new List<long>(quantos);
        for (int i = 0; i < quantos; i++)
            if (l.Valor(tipo) is long v) valores.Add(v);
        return valores;
    }

    /// <summary>
    /// O valor escrito em little-endian no tamanho do tipo de dado do PTP (1, 2, 4 ou 8 bytes), como
    /// o SetDevicePropValue pede. Tipos que não são números lançam <see cref="ArgumentException"/>.
    /// </summary>
    public static byte[] BytesDoValor(long valor, ushort tipo)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, valor);
        int tamanho = LeitorPtp.Tamanho(tipo);
        if (tamanho > 8) throw new ArgumentException($"O tipo 0x{tipo:X4} não cabe num número de 64 bits.", nameof(tipo));
        return bytes[..tamanho];
    }
}
