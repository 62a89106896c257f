/*
 * Códigos de operação do PTP padrão (ISO 15740) que a base das câmeras pelo cabo pede a qualquer
 * marca, antes de saber qual é a extensão do fabricante.
 */
namespace Cabine.Core.Camera;

/// <summary>Operações do PTP padrão usadas pela base das câmeras pelo cabo.</summary>
public static class PtpOperacao
{
    /// <summary>Pede o DeviceInfo: fabricante, modelo, versão e o que a câmera sabe fazer.</summary>
    public const ushort GetDeviceInfo = 0x1001;
}
