/*
 * How the photos sit in the slots of one art: a zoom over the cover fit and a shift of the crop.
 * Saved with the art; the assembler and the live-view frame both read it.
 */
namespace Cabine.Core.Layout;

/// <summary>Ajuste das fotos nos espaços de um modelo.</summary>
public sealed class AjusteFoto
{
    /// <summary>Aproximação sobre o encaixe que cobre o espaço (1 = sem aproximar).</summary>
    public double Zoom { get; set; } = 1;
    /// <summary>Deslocamento do recorte na largura, de -1 (todo à esquerda) a 1 (todo à direita).</summary>
    public double DeslocamentoX { get; set; }
    /// <summary>Deslocamento do recorte na altura, de -1 (todo em cima) a 1 (todo embaixo).</summary>
    public double DeslocamentoY { get; set; }
}
