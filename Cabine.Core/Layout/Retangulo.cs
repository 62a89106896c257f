/*
 * A rectangle in whole pixels: a photo hole in an art, a slot on the print sheet.
 */
namespace Cabine.Core.Layout;

/// <summary>Retângulo em pixels (canto de cima à esquerda, largura e altura).</summary>
public readonly record struct Retangulo(int X, int Y, int Largura, int Altura);
