/* Um emoji que o convidado pôs sobre a foto na tela de enfeitar: centro, largura e giro
   relativos à moldura, para caber em qualquer tamanho de folha. */
namespace Cabine.Core.Layout;

/// <summary>Emoji colado na foto, com posição e tamanho relativos à moldura (0 a 1).</summary>
public sealed class Adesivo
{
    /// <summary>O emoji (um grafema, que pode ter vários códigos).</summary>
    public string Emoji { get; set; } = "";
    /// <summary>Centro horizontal, em fração da largura da moldura.</summary>
    public double X { get; set; }
    /// <summary>Centro vertical, em fração da altura da moldura.</summary>
    public double Y { get; set; }
    /// <summary>Largura desenhada, em fração da largura da moldura.</summary>
    public double Largura { get; set; }
    /// <summary>Giro em graus, no sentido horário.</summary>
    public double Rotacao { get; set; }
}
