/*
 * The short animated guide shown above the layout editor when a client's artwork was imported: a
 * small drawing of an art with a transparent cut-out and a photo slot that appears, is dragged into
 * the cut-out and snaps to it, beside the four steps written out, the current one highlighted. It
 * loops every few seconds while visible; hiding it or closing the editor stops its timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Cabine.App.Editor;

/// <summary>Demonstração de como marcar as fotos numa arte do cliente importada.</summary>
internal sealed class DemoArteCliente : Border
{
    private static readonly Brush Turquesa = Congelado(Color.FromRgb(0x29, 0xB2, 0xA0));
    private static readonly Brush Fraco = Congelado(Color.FromRgb(0x55, 0x5C, 0x74));

    private static readonly string[] Passos =
    [
        "Toque em \"Espaço de foto\", na coluna da esquerda.",
        "Arraste o espaço para dentro do recorte transparente da arte.",
        "Toque em \"Ajustar ao recorte\": o espaço encaixa sozinho.",
        "Faça o mesmo em cada recorte e toque em \"Salvar modelo\".",
    ];

    /// <summary>O recorte da arte desenhada, no quadro da demonstração.</summary>
    private static readonly Rect Recorte = new(96, 24, 92, 68);

    private readonly Rectangle _espaco = new()
    {
        Stroke = Turquesa,
        StrokeThickness = 2.5,
        StrokeDashArray = [3, 2],
        RadiusX = 3,
        RadiusY = 3,
        // Valores de partida das animações (a animação não parte de um valor indefinido).
        Width = 60,
        Height = 44,
    };
    private readonly List<TextBlock> _textos = new();
    private readonly DispatcherTimer _relogio;
    private int _passo = -1;

    public DemoArteCliente()
    {
        var quadro = new Canvas { Width = 210, Height = 132, ClipToBounds = true };
        // O que aparece pelo recorte: o lugar da foto.
        quadro.Children.Add(new Rectangle { Width = 210, Height = 132, Fill = Congelado(Color.FromRgb(0xE9, 0xEC, 0xF4)) });
        // A arte do cliente: a folha inteira com o recorte vazado.
        var arte = new Path
        {
            Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(6, 6, 198, 120), 10, 10),
                new RectangleGeometry(Recorte, 6, 6)),
            Fill = new LinearGradientBrush(Color.FromRgb(0xF3, 0xB3, 0xBC), Color.FromRgb(0xB7, 0x6E, 0x79), 35),
        };
        quadro.Children.Add(arte);
        quadro.Children.Add(new TextBlock
        {
            Text = "Ana & Pedro",
            FontStyle = FontStyles.Italic,
            FontSize = 12,
            Foreground = Brushes.White,
            Margin = new Thickness(18, 98, 0, 0),
        });
        Canvas.SetLeft(_espaco, 14);
        Canvas.SetTop(_espaco, 20);
        quadro.Children.Add(_espaco);

        var lista = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
        for (int i = 0; i < Passos.Length; i++)
        {
            var texto = new TextBlock
            {
                Text = $"{i + 1}. {Passos[i]}",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                Margin = new Thickness(0, 2, 0, 2),
            };
            _textos.Add(texto);
            lista.Children.Add(texto);
        }

        var grade = new Grid();
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grade.Children.Add(new Border
        {
            Child = quadro,
            CornerRadius = new CornerRadius(10),
            Background = Congelado(Color.FromRgb(0x1B, 0x23, 0x50)),
            Padding = new Thickness(8),
        });
        Grid.SetColumn(lista, 1);
        grade.Children.Add(lista);
        Child = grade;

        _relogio = new DispatcherTimer(TimeSpan.FromSeconds(1.8), DispatcherPriority.Background, (_, _) => Avancar(), Dispatcher);
        // Só anima enquanto aparece na tela.
        IsVisibleChanged += (_, _) => Ligar();
        Loaded += (_, _) => Ligar();
        Unloaded += (_, _) => _relogio.Stop();
    }

    private void Ligar()
    {
        if (IsVisible && IsLoaded)
        {
            if (!_relogio.IsEnabled) Avancar();
            _relogio.Start();
        }
        else
        {
            _relogio.Stop();
        }
    }

    /// <summary>Vai para o próximo passo: o espaço aparece, entra no recorte, encaixa e fica pronto.</summary>
    private void Avancar()
    {
        _passo = (_passo + 1) % Passos.Length;
        for (int i = 0; i < _textos.Count; i++)
        {
            bool atual = i == _passo;
            _textos[i].FontWeight = atual ? FontWeights.Bold : FontWeights.Normal;
            _textos[i].Foreground = atual ? Turquesa : Fraco;
        }
        switch (_passo)
        {
            case 0:
                // Um espaço novo, fora do lugar.
                Mover(new Rect(14, 20, 60, 44), 0);
                _espaco.Fill = null;
                _espaco.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5)));
                break;
            case 1:
                // Arrastado para perto do recorte, ainda torto no tamanho.
                Mover(new Rect(Recorte.X + 8, Recorte.Y + 6, 60, 44), 0.8);
                break;
            case 2:
                Mover(Recorte, 0.4);
                break;
            default:
                _espaco.Fill = Congelado(Color.FromArgb(0x55, 0x29, 0xB2, 0xA0));
                break;
        }
    }

    private void Mover(Rect destino, double segundos)
    {
        var duracao = TimeSpan.FromSeconds(segundos);
        IEasingFunction suave = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
        _espaco.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(destino.X, duracao) { EasingFunction = suave });
        _espaco.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(destino.Y, duracao) { EasingFunction = suave });
        _espaco.BeginAnimation(WidthProperty, new DoubleAnimation(destino.Width, duracao) { EasingFunction = suave });
        _espaco.BeginAnimation(HeightProperty, new DoubleAnimation(destino.Height, duracao) { EasingFunction = suave });
    }

    private static Brush Congelado(Color cor)
    {
        var pincel = new SolidColorBrush(cor);
        pincel.Freeze();
        return pincel;
    }
}
