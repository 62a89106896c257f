/*
 * Os códigos da extensão da Nikon no PTP e a leitura da fila de eventos que o CheckEvent (0x90C7)
 * devolve: a quantidade (16 bits) e, para cada evento, o código (16 bits) e um parâmetro (32 bits).
 */
namespace Cabine.Core.Camera;

/// <summary>Códigos e leituras próprios da Nikon.</summary>
public static class PtpNikon
{
    // Propriedades da Nikon.
    internal const ushort TemperaturaCor = 0xD01E;
    internal const ushort Velocidade = 0xD100;

    /// <summary>Evento da Nikon: foto nova na memória da câmera (e não no cartão).</summary>
    private const ushort ObjetoNovoNaMemoria = 0xC101;
    /// <summary>O objeto da foto que está na memória da câmera.</summary>
    private const uint ObjetoDaMemoria = 0xFFFF0001;

    /// <summary>
    /// Os objetos novos que a fila de eventos avisa, na ordem em que chegaram. A foto na memória
    /// sem objeto no aviso vira o objeto fixo da memória. Dados que acabam antes da hora dão os
    /// objetos lidos até ali.
    /// </summary>
    public static List<uint> ObjetosNovos(byte[] dados)
    {
        var objetos = new List<uint>();
        try
        {
            var l = new LeitorPtp(dados);
            int quantos = l.U16();
            for (int i = 0; i < quantos; i++)
            {
                ushort evento = l.U16();
                uint parametro = l.U32();
                if (evento == PtpProtocolo.ObjectAdded) objetos.Add(parametro);
                else if (evento == ObjetoNovoNaMemoria) objetos.Add(parametro != 0 ? parametro : ObjetoDaMemoria);
            }
        }
        catch (InvalidDataException) { }
        return objetos;
    }
}
