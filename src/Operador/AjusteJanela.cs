/*
 * Fits the operator's pop-up windows to the screen. CaberNaTela gives a window its preferred size
 * and minimum, both capped to 95% of the work area (the screen without the taskbar), so on a small
 * monitor the window opens whole instead of running off the edge. AreaUtil gives the work area of
 * the monitor that holds a window, in WPF units, once the window has a handle.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Cabine.App.Operador;

/// <summary>Tamanho das janelas avulsas do operador dentro da tela.</summary>
internal static class AjusteJanela
{
    /// <summary>
    /// O tamanho pedido, limitado a 95% da área de trabalho; o mínimo nunca passa do tamanho que
    /// coube. Chamado no construtor, antes de a janela ter monitor, usa a área da tela principal.
    /// </summary>
    public static void CaberNaTela(Window janela, double largura, double altura, double larguraMinima, double alturaMinima)
    {
        Rect area = SystemParameters.WorkArea;
        janela.Width = Math.Min(largura, area.Width * 0.95);
        janela.Height = Math.Min(altura, area.Height * 0.95);
        janela.MinWidth = Math.Min(larguraMinima, janela.Width);
        janela.MinHeight = Math.Min(alturaMinima, janela.Height);
    }

    /// <summary>
    /// A área de trabalho do monitor em que a janela está, em unidades do WPF; nula enquanto a
    /// janela não tem identificador (antes do SourceInitialized).
    /// </summary>
    public static Rect? AreaUtil(Window janela)
    {
        IntPtr identificador = new WindowInteropHelper(janela).Handle;
        if (identificador == IntPtr.Zero) return null;
        System.Drawing.Rectangle area = System.Windows.Forms.Screen.FromHandle(identificador).WorkingArea;
        // A área vem em pixels do monitor; o WPF mede em unidades de 1/96 de polegada.
        Matrix paraWpf = PresentationSource.FromVisual(janela)?.CompositionTarget?.TransformFromDevice
            ?? new Matrix(1 / VisualTreeHelper.GetDpi(janela).DpiScaleX, 0, 0, 1 / VisualTreeHelper.GetDpi(janela).DpiScaleY, 0, 0);
        return new Rect(paraWpf.Transform(new Point(area.Left, area.Top)), paraWpf.Transform(new Point(area.Right, area.Bottom)));
    }
}
