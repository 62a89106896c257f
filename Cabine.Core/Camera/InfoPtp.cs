/*
 * Lê o DeviceInfo que a câmera manda em resposta ao GetDeviceInfo (ISO 15740, 5.5.1): a extensão
 * do fabricante, as operações e propriedades que ela conhece e os textos de fabricante, modelo e
 * versão. As marcas decidem por aqui se a câmera aceita o controle pelo cabo.
 */
namespace Cabine.Core.Camera;

/// <summary>O que a câmera conta de si no DeviceInfo.</summary>
public sealed class InfoPtp
{
    /// <summary>O código da extensão do fabricante (por exemplo, 0x0A Nikon, 0x11 Sony).</summary>
    public uint Extensao { get; private init; }

    /// <summary>As operações que a câmera sabe fazer.</summary>
    public HashSet<ushort> Comandos { get; private init; } = [];

    /// <summary>As propriedades (ajustes) que a câmera tem.</summary>
    public HashSet<ushort> Propriedades { get; private init; } = [];

    public string Fabricante { get; private init; } = "";
    public string Modelo { get; private init; } = "";
    public string Versao { get; private init; } = "";

    /// <summary>
    /// Lê o bloco do DeviceInfo. Dados que acabam antes da hora lançam
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    public static InfoPtp Ler(byte[] dados)
    {
        var l = new LeitorPtp(dados);
        l.U16();                 // versão do padrão
        uint extensao = l.U32();
        l.U16();                 // versão da extensão
        l.LerTexto();            // descrição da extensão
        l.U16();                 // modo de funcionamento
        var comandos = l.ListaU16();
        l.ListaU16();            // eventos
        var propriedades = l.ListaU16();
        l.ListaU16();            // formatos de captura
        l.ListaU16();            // formatos de imagem
        string fabricante = l.LerTexto();
        string modelo = l.LerTexto();
        string versao = l.LerTexto();
        return new InfoPtp
        {
            Extensao = extensao,
            Comandos = comandos,
            Propriedades = propriedades,
            Fabricante = fabricante,
            Modelo = modelo,
            Versao = versao,
        };
    }
}
