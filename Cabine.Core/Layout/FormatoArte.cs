/*
 * The paper formats a print sheet can take. Every sheet goes to the printer as a 10x15 page at
 * 300 dpi; the strip is 5x15 and goes twice on the page, which the printer's 2-inch cut splits.
 */
namespace Cabine.Core.Layout;

/// <summary>Formato do papel de um modelo de arte.</summary>
public enum FormatoArte
{
    /// <summary>Foto 10x15 deitada (1800 × 1200 px).</summary>
    FotoTira,
    /// <summary>Polaroid: 10x15 em pé (1200 × 1800 px).</summary>
    Polaroid,
    /// <summary>Tirinha 5x15 (600 × 1800 px), impressa duas vezes na folha 10x15 e cortada no meio.</summary>
    Tirinha,
}
