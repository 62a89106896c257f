/*
 * Face position and size as fractions of the picture, with the centre derived from them; X 0.2
 * with Largura 0.4 gives CentroX 0.4.
 */
namespace Cabine.App.Infra;

/// <summary>
/// Um rosto achado na imagem, em proporção: X, Y e o tamanho vão de 0 a 1.
/// </summary>
internal readonly record struct RostoEncontrado(double X, double Y, double Largura, double Altura)
{
    /// <summary>O centro do rosto.</summary>
    public double CentroX => X + Largura / 2;
    public double CentroY => Y + Altura / 2;
}
