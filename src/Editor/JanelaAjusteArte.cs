/*
 * The window where the operator frames the photos in one art's slots: how much they are zoomed in
 * over the cover fit and where the crop sits sideways and up or down (the art's AjusteFoto). The
 * preview is the whole sheet drawn by the operator window's GerarPreviaFolha, the same rendering
 * as the print, with the event's last photo in every slot (turned by the camera rotation, as the
 * session turns it) or, with no photo yet, the event's sample photos. It renders on a worker
 * thread, one at a time, shortly after the sliders stop. Only Save closes with a result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cabine.App.Operador;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.App.Editor;

/// <summary>Ajuste das fotos nos espaços de um modelo, vendo a folha com a última foto do evento.</summary>
internal sealed class JanelaAjusteArte : Window
{
    private readonly JanelaOperador _dono;
    private readonly Evento _evento;
    private readonly ArteEvento _arte;
    private readonly byte[]? _foto;
    private readonly int _rotacao;
    /// <summary>A foto já girada como a sessão gira; preparada no primeiro desenho.</summary>
    private byte[]? _fotoGirada;
    private readonly AjusteFoto _ajuste;
    private readonly Image _previa = new() { Stretch = Stretch.Uniform, Margin = new Thickness(16) };
    private readonly TextBlock _situacao = new()
    {
        Text = "Preparando a prévia…",
        Foreground = Brushes.White,
        FontSize = 16,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly DispatcherTimer _atraso;
    private bool _desenhando, _pendente, _fechada;

    public JanelaAjusteArte(JanelaOperador dono, Evento evento, ArteEvento arte, byte[]? foto, int rotacao)
    {
        _dono = dono;
        _evento = evento;
        _arte = arte;
        _foto = foto;
        _rotacao = (rotacao % 360 + 360) % 360;
        // Trabalha numa cópia: o modelo só muda se o operador salvar.
        _ajuste = new AjusteFoto { Zoom = arte.Ajuste.Zoom, DeslocamentoX = arte.Ajuste.DeslocamentoX, DeslocamentoY = arte.Ajuste.DeslocamentoY };
        AjudaPainel.VestirJanela(this, dono);
        Title = "Ajustar as fotos: " + arte.Nome;
        AjusteJanela.CaberNaTela(this, 1150, 800, 620, 440);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _atraso = new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Background, (_, _) => Desenhar(), Dispatcher);

        var (blocoZoom, zoom) = Deslizante("Aproximar", 1, 3, _ajuste.Zoom, v => _ajuste.Zoom = v, v => $"{v:0.00}×");
        var (blocoLados, lados) = Deslizante("Mover para os lados", -1, 1, _ajuste.DeslocamentoX, v => _ajuste.DeslocamentoX = v, Percentual);
        var (blocoAltura, altura) = Deslizante("Mover para cima ou para baixo", -1, 1, _ajuste.DeslocamentoY, v => _ajuste.DeslocamentoY = v, Percentual);
        var padrao = AjudaPainel.Botao("Voltar ao padrão");
        padrao.Margin = new Thickness(0, 14, 0, 0);
        padrao.HorizontalAlignment = HorizontalAlignment.Left;
        padrao.Click += (_, _) =>
        {
            zoom.Value = 1;
            lados.Value = 0;
            altura.Value = 0;
        };

        var lado = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        lado.Children.Add(AjudaPainel.TituloComAjuda("Enquadramento", "Enquadramento das fotos",
            "A foto cobre o espaço inteiro sem deformar; o que sobra fica de fora. Aproxime para cortar mais, e mova para escolher que parte aparece. O ajuste vale para todas as fotos deste modelo."));
        lado.Children.Add(AjudaPainel.Dica(_foto != null
            ? "A prévia usa a última foto do evento em todos os espaços."
            : "O evento ainda não tem fotos: a prévia usa fotos de exemplo."));
        lado.Children.Add(blocoZoom);
        lado.Children.Add(blocoLados);
        lado.Children.Add(blocoAltura);
        lado.Children.Add(AjudaPainel.Dica("A foto só anda para o lado em que ela sobra do espaço; aproximando, sobra mais.", 8));
        lado.Children.Add(padrao);

        var salvar = AjudaPainel.Botao("Salvar ajuste", true, this);
        salvar.IsDefault = true;
        salvar.Padding = new Thickness(18, 8, 18, 8);
        salvar.Click += (_, _) =>
        {
            Resultado = new AjusteFoto { Zoom = _ajuste.Zoom, DeslocamentoX = _ajuste.DeslocamentoX, DeslocamentoY = _ajuste.DeslocamentoY };
            DialogResult = true;
        };
        var cancelar = AjudaPainel.Botao("Cancelar");
        cancelar.IsCancel = true;
        cancelar.Padding = new Thickness(18, 8, 18, 8);
        cancelar.Margin = new Thickness(0, 0, 10, 0);
        var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        botoes.Children.Add(cancelar);
        botoes.Children.Add(salvar);

        var painel = new DockPanel { Width = 320, Margin = new Thickness(0, 0, 16, 0) };
        DockPanel.SetDock(botoes, Dock.Bottom);
        painel.Children.Add(botoes);
        painel.Children.Add(new ScrollViewer { Content = AjudaPainel.Bloco(lado), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var palco = new Grid();
        palco.Children.Add(_situacao);
        palco.Children.Add(_previa);
        var centro = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(27, 35, 80)),
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(16, 0, 16, 0),
            Child = palco,
        };

        var grade = new DockPanel { Margin = new Thickness(0, 16, 0, 16) };
        DockPanel.SetDock(painel, Dock.Right);
        grade.Children.Add(painel);
        grade.Children.Add(centro);
        Content = grade;

        Loaded += (_, _) => Desenhar();
        Closed += (_, _) =>
        {
            _fechada = true;
            _atraso.Stop();
        };
    }

    /// <summary>O ajuste escolhido; vale quando a janela fecha com ShowDialog verdadeiro.</summary>
    public AjusteFoto Resultado { get; private set; } = new();

    private static string Percentual(double v) => $"{Math.Round(v * 100):0}%";

    /// <summary>
    /// Deslizante com o nome em cima e o valor ao lado; cada mudança vai para o ajuste e agenda a
    /// prévia. Devolve o bloco para pôr no painel e o deslizante dentro dele.
    /// </summary>
    private (StackPanel Bloco, Slider Barra) Deslizante(string titulo, double minimo, double maximo, double valor, Action<double> definir, Func<double, string> formatar)
    {
        var numero = new TextBlock { Text = formatar(valor), FontWeight = FontWeights.Bold, Foreground = AjudaPainel.TurquesaForte };
        var topo = new DockPanel { Margin = new Thickness(0, 12, 0, 2) };
        DockPanel.SetDock(numero, Dock.Right);
        topo.Children.Add(numero);
        topo.Children.Add(new TextBlock { Text = titulo, FontWeight = FontWeights.SemiBold, Foreground = AjudaPainel.Indigo, TextWrapping = TextWrapping.Wrap });
        var barra = new Slider
        {
            Minimum = minimo,
            Maximum = maximo,
            Value = Math.Clamp(valor, minimo, maximo),
            SmallChange = 0.01,
            LargeChange = 0.1,
            IsMoveToPointEnabled = true,
        };
        barra.ValueChanged += (_, a) =>
        {
            double novo = Math.Round(a.NewValue, 2);
            definir(novo);
            numero.Text = formatar(novo);
            _atraso.Stop();
            _atraso.Start();
        };
        var bloco = new StackPanel();
        bloco.Children.Add(topo);
        bloco.Children.Add(barra);
        return (bloco, barra);
    }

    /// <summary>Desenha a folha com o ajuste de agora; um pedido durante o desenho roda depois dele.</summary>
    private async void Desenhar()
    {
        _atraso.Stop();
        if (_fechada) return;
        if (_desenhando)
        {
            _pendente = true;
            return;
        }
        _desenhando = true;
        _pendente = false;
        var ajuste = new AjusteFoto { Zoom = _ajuste.Zoom, DeslocamentoX = _ajuste.DeslocamentoX, DeslocamentoY = _ajuste.DeslocamentoY };
        BitmapSource? folha = null;
        try
        {
            folha = await Task.Run(() =>
            {
                _fotoGirada ??= Girada();
                return _dono.GerarPreviaFolha(_evento, _arte, _fotoGirada, ajuste);
            });
        }
        catch (Exception ex)
        {
            Log.Aviso("Ajuste das fotos: a prévia não pôde ser desenhada.", ex);
        }
        finally
        {
            _desenhando = false;
        }
        if (_fechada) return;
        if (folha != null)
        {
            _previa.Source = folha;
            _situacao.Visibility = Visibility.Collapsed;
        }
        else if (_previa.Source == null)
        {
            _situacao.Text = "Não foi possível mostrar a prévia deste modelo.";
        }
        if (_pendente) Desenhar();
    }

    /// <summary>A última foto girada como a câmera está montada; sem giro (ou sem foto), a própria.</summary>
    private byte[]? Girada()
    {
        if (_foto == null || _rotacao == 0) return _foto;
        using var girada = Imagens.AbrirFoto(_foto, 2400, _rotacao);
        return girada.ParaJpeg(92, 300);
    }
}
