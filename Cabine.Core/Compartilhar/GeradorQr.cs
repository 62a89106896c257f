/*
 * Makes the QR code images the booth shows on screen: the session link, the gallery link, the
 * Wi-Fi login. The text goes into a QR with medium error correction and comes out as a PNG in black
 * on white, with the standard quiet zone around it.
 */
using QRCoder;

namespace Cabine.Core.Compartilhar;

/// <summary>Gera a imagem PNG de um QR code.</summary>
public static class GeradorQr
{
    /// <summary>O QR code do texto como PNG, com cada quadradinho de <paramref name="pixelsPorModulo"/> pixels.</summary>
    public static byte[] Png(string texto, int pixelsPorModulo = 10)
    {
        using var gerador = new QRCodeGenerator();
        using QRCodeData dados = gerador.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(dados).GetGraphic(pixelsPorModulo);
    }
}
