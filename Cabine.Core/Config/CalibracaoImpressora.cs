/*
 * Fine position and size correction of a printer, kept per printer port in the settings. The
 * offsets are in millimetres and the scale is a percentage (100 = unchanged).
 */
namespace Cabine.Core.Config;

/// <summary>Calibração de uma impressora: deslocamento em mm e escala em %.</summary>
public sealed class CalibracaoImpressora
{
    /// <summary>Deslocamento horizontal, em milímetros.</summary>
    public double DeslocamentoXmm { get; set; }
    /// <summary>Deslocamento vertical, em milímetros.</summary>
    public double DeslocamentoYmm { get; set; }
    /// <summary>Escala da impressão, em porcentagem (100 = sem mudança).</summary>
    public double Escala { get; set; } = 100;
}
