/*
 * Lays out the visible children in rows of up to Colunas items each. The measure pass sizes every
 * child against one column's share of the available width. The panel then reports the widest row
 * and the sum of the row heights. The arrange pass places each row at its children's desired
 * widths, centred horizontally, and shrinks the row proportionally when it is wider than the
 * panel. Both passes drop collapsed children and use the same clamped column count, so they always
 * split the items into the same rows.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cabine.App.Telas;

/// <summary>Distribui os itens em colunas de largura igual, até N colunas.
/// Com muitas etapas, a grade quebra em mais linhas em vez de encolher cada botão.</summary>
public sealed class PainelGradeCentralizada : Panel
{
    /// <summary>
    /// AffectsMeasure makes a change in the column count trigger a new measure and arrange, so the
    /// rows regroup.
    /// </summary>
    public static readonly DependencyProperty ColunasProperty = DependencyProperty.Register(
        nameof(Colunas), typeof(int), typeof(PainelGradeCentralizada),
        new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public int Colunas { get => (int)GetValue(ColunasProperty); set => SetValue(ColunasProperty, value); }

    /// <summary>
    /// Clamps the column count to between 1 and the number of visible items: Colunas 4 with 2 items
    /// gives 2, and Colunas 0 or a negative value gives 1.
    /// </summary>
    private int ColunasValidas(int itens) => Math.Max(1, Math.Min(Math.Max(1, Colunas), Math.Max(1, itens)));

    protected override Size MeasureOverride(Size availableSize)
    {
        var itens = InternalChildren.Cast<UIElement>().Where(f => f.Visibility != Visibility.Collapsed).ToList();
        if (itens.Count == 0) return new Size(0, 0);
        var colunas = ColunasValidas(itens.Count);
        // Each child is offered one column's share of the width, for example 900 / 3 = 300. When
        // the width is unbounded the children are measured with no width limit.
        var largura = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width / colunas;
        double altura = 0, larguraTotal = 0;
        for (var inicio = 0; inicio < itens.Count; inicio += colunas)
        {
            double altLinha = 0, largLinha = 0;
            for (var i = inicio; i < Math.Min(inicio + colunas, itens.Count); i++)
            {
                // Height is left unbounded, so a child's text can wrap to as many lines as it
                // needs; the row takes the height of its tallest child.
                itens[i].Measure(new Size(largura, double.PositiveInfinity));
                largLinha += itens[i].DesiredSize.Width;
                altLinha = Math.Max(altLinha, itens[i].DesiredSize.Height);
            }
            larguraTotal = Math.Max(larguraTotal, largLinha);
            altura += altLinha;
        }
        return new Size(larguraTotal, altura);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var itens = InternalChildren.Cast<UIElement>().Where(f => f.Visibility != Visibility.Collapsed).ToList();
        if (itens.Count == 0) return finalSize;
        var colunas = ColunasValidas(itens.Count);
        double y = 0;
        for (var inicio = 0; inicio < itens.Count; inicio += colunas)
        {
            var fim = Math.Min(inicio + colunas, itens.Count);
            double altLinha = 0, larguraLinha = 0;
            for (var i = inicio; i < fim; i++) { altLinha = Math.Max(altLinha, itens[i].DesiredSize.Height); larguraLinha += itens[i].DesiredSize.Width; }
            // Linha estreita: centraliza em vez de deixar tudo grudado à esquerda
            var escala = larguraLinha > finalSize.Width && finalSize.Width > 0 ? finalSize.Width / larguraLinha : 1;
            // With a 600-wide panel and a row of 200 + 200, the scale is 1 and x starts at 100.
            // With 500 + 300 = 800, the scale is 0.75, the items get 375 and 225, and x starts at
            // 0. Only widths are scaled; every item in the row gets the full row height.
            double x = Math.Max(0, (finalSize.Width - larguraLinha * escala) / 2);
            for (var i = inicio; i < fim; i++)
            {
                var larg = itens[i].DesiredSize.Width * escala;
                itens[i].Arrange(new Rect(x, y, larg, altLinha));
                x += larg;
            }
            y += altLinha;
        }
        return finalSize;
    }
}
