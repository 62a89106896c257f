/*
 * Os números do PTP padrão (ISO 15740) que as câmeras de cada marca usam: operações, respostas,
 * eventos, formatos de objeto e códigos de propriedade. Os códigos próprios de cada fabricante
 * ficam em PtpSony e PtpNikon.
 */
namespace Cabine.Core.Camera;

/// <summary>Códigos do PTP padrão: operações, respostas, eventos, formatos e propriedades.</summary>
public static class PtpProtocolo
{
    // Operações.
    public const ushort GetObjectInfo = 0x1008;
    public const ushort GetObject = 0x1009;
    public const ushort GetDevicePropDesc = 0x1014;
    public const ushort SetDevicePropValue = 0x1016;

    // Respostas.
    internal const ushort RespostaOk = 0x2001;
    /// <summary>A câmera está ocupada: o mesmo pedido pode dar certo daqui a pouco.</summary>
    public const ushort DeviceBusy = 0x2019;

    // Eventos.
    internal const ushort ObjectAdded = 0x4002;

    // Formatos de objeto.
    /// <summary>Formato EXIF/JPEG, o campo ObjectFormat do ObjectInfo.</summary>
    public const ushort FormatoJpeg = 0x3801;

    // Propriedades.
    internal const ushort CompressionSetting = 0x5004;
    internal const ushort WhiteBalance = 0x5005;
    internal const ushort FNumber = 0x5007;
    internal const ushort ExposureTime = 0x500D;
    internal const ushort ExposureProgramMode = 0x500E;
    internal const ushort ExposureIndex = 0x500F;
    internal const ushort ExposureBiasCompensation = 0x5010;
}
