/*
 * Sizes the layout editor shows in centimetres (sheet pixels are 300 dpi), and the check that the
 * drawn preview still has enough pixels for the size the stage takes on screen now.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cabine.Core.Layout;

namespace Cabine.App.Operador;

public sealed partial class JanelaEditorLayout
{
    /// <summary>Pixels da folha (300 dpi) em centímetros, com uma casa: 600 px dão "5,1".</summary>
    private static string CmDe(double px) =>
        (px / 300 * 2.54).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>Medida do papel do formato, largura × altura: a tirinha dá "5,1 × 15,2 cm".</summary>
    private static string PapelCm(FormatoArte formato)
    {
        var (largura, altura) = new ProjetoLayout { Formato = formato }.Tamanho;
        return $"{CmDe(largura)} × {CmDe(altura)} cm";
    }

    /// <summary>
    /// Se a prévia desenhada tem menos pixels do que o palco ocupa agora na tela (a janela cresceu
    /// ou o DPI mudou); sem prévia ainda, também pede uma.
    /// </summary>
    private bool PreviaPequenaDemais()
    {
        if (_previa.Source is not BitmapSource previa) return true;
        var (largura, _) = _projeto.Tamanho;
        double pixelsNaTela = largura * EscalaTela * VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Uma folga de 10% evita refazer a prévia por diferenças de arredondamento.
        return previa.PixelWidth < pixelsNaTela * 0.9;
    }
}
