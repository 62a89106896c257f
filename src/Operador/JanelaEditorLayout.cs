/*
 * Builds the layout editor window entirely in code: a top bar with the model name and action
 * buttons, an optional guide for imported client artwork, an add panel on the left, the preview
 * stage in the center and a properties panel on the right. The stage stacks a rendered preview
 * image under a transparent canvas that receives the mouse, and a 60 ms background-priority timer
 * drives preview refreshes. Window size chooses between a wide three-column arrangement and a
 * stacked narrow one, and the grid is rebuilt only when that mode flips. Closing asks before
 * discarding unsaved changes, and the Closed handler stops the timer and releases the open artwork
 * bitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cabine.App.Editor;
using Cabine.Core.Eventos;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.App.Operador;

/// <summary>Editor do layout das fotos, como um site: elementos pré-prontos para arrastar,
/// clicar e editar, com o mesmo desenho do painel e uma prévia que atualiza na hora.</summary>
public sealed partial class JanelaEditorLayout : Window
{
    /// <summary>
    /// Static, so this list and the next are shared by every editor window opened in the process
    /// rather than rebuilt per window.
    /// </summary>
    static List<string>? _fontesSistema;
    static List<(LetraIncluida, string)>? _letrasIncluidas;

    readonly RepositorioEventos _repositorio;
    readonly Evento _evento;
    readonly ArteEvento? _arte;
    readonly string _pastaRecursos;
    /// <summary>Exemplo dos QR deste modelo usado na prévia; sem um, gera-se um de exemplo.</summary>
    readonly ConteudoQr _exemploQr;
    readonly bool _entregaNuvem;
    /// <summary>
    /// Snapshots of the whole project for the undo and redo buttons (Ctrl+Z and Ctrl+Y), kept as
    /// two separate lists.
    /// </summary>
    readonly List<ProjetoLayout> _desfazer = new();
    readonly List<ProjetoLayout> _refazer = new();
    /// <summary>
    /// Its ticks call AtualizarPrevia at background priority, so preview renders queue behind input
    /// and layout work; the Closed handler stops it so no tick reaches a closed window.
    /// </summary>
    readonly DispatcherTimer _atraso;
    ProjetoLayout _projeto = null!;
    ElementoLayout? _selecionado;
    int _versao;
    /// <summary>
    /// _fechada becomes true only in the Closed handler and is never reset.
    /// </summary>
    bool _previaRodando, _previaPendente, _fechada;
    /// <summary>Se o projeto diverge do que está salvo — ao fechar, pergunta antes de sair.</summary>
    bool _alterado;
    ProjetoLayout? _pendente;
    int _marcaPasso;

    int _setaPasso = -1;
    ElementoLayout? _setaElemento;
    long _setaHora;
    Acao _acao;
    int _canto;
    Point _inicio;
    Rect _original;
    readonly StackPanel _listaCamadas = new();
    readonly TextBlock _tituloFundo = Titulo("Fundo");
    bool _registrouArraste;
    List<ElementoLayout>? _candidatosToque;
    bool _tocouNoSelecionado;
    ElementoLayout? _escolhidoPorCiclo;
    readonly bool _importado;
    (string, SKBitmap)? _arteAberta;
    /// <summary>
    /// Starts collapsed, so it takes no space until something makes it visible.
    /// </summary>
    readonly TextBlock _avisoQrGeral = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 13,
        Foreground = Laranja,
        Margin = new Thickness(2, -2, 0, 8),
        Visibility = Visibility.Collapsed
    };
    Action? _atualizarAvisosQr;
    readonly Action<byte[], FormatoArte, string>? _imprimirTeste;

    readonly TextBox _nome = new()
    {
        Width = 240,
        MinWidth = 160,
        FontSize = 17,
        Margin = new Thickness(0, 4, 6, 4)
    };
    readonly Button _btnDesfazer = new() { Content = "↶ Desfazer", ToolTip = "Ctrl+Z" };
    readonly Button _btnRefazer = new() { Content = "↷ Refazer", ToolTip = "Ctrl+Y" };
    readonly TextBlock _formato = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = Fraco,
        Margin = new Thickness(6, 4, 16, 4)
    };
    /// <summary>
    /// Drawn under the canvas and not hit-testable, so clicks over the preview reach the canvas;
    /// Fill makes it cover the whole stage.
    /// </summary>
    readonly Image _previa = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
    /// <summary>
    /// The transparent brush matters: without a background the empty parts of the canvas would not
    /// receive mouse hits. Focusable lets it take keyboard focus, and ClipToBounds hides anything
    /// dragged past the stage edge.
    /// </summary>
    readonly Canvas _camada = new()
    {
        Background = Brushes.Transparent,
        ClipToBounds = true,
        Focusable = true
    };
    readonly Grid _palco = new();
    /// <summary>
    /// Uniform stretch scales the stage to fit the center area while keeping the strip's
    /// proportions.
    /// </summary>
    readonly Viewbox _moldura = new() { Stretch = Stretch.Uniform, Margin = new Thickness(24) };
    readonly StackPanel _propriedades = new();
    /// <summary>
    /// Assigned only when the layout is imported; otherwise it stays null, and AplicarModo checks
    /// for null before placing it.
    /// </summary>
    Border _guia = null!;
    readonly ComboBox _modelos = new() { Margin = new Thickness(0, 4, 0, 4) };
    string? _paletaAberta;
    /// <summary>
    /// Keys compare ignoring case, so keys that differ only in letter case share one entry.
    /// </summary>
    readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> _miniaturas
        = new(StringComparer.OrdinalIgnoreCase);
    readonly Grid _grade = new();
    readonly Grid _barraTopo = new() { Margin = new Thickness(16, 12, 16, 4) };
    readonly WrapPanel _topoEsquerda = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    readonly WrapPanel _topoBotoes = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12, 0, 0, 0) };
    readonly ScrollViewer _painelEsquerdo;
    readonly ScrollViewer _painelDireito;
    readonly Border _centro;
    /// <summary>Guardados como <c>bool?</c> para não refazer o layout quando o estado se repete.</summary>
    bool? _modoEstreito;
    bool? _botoesEmBaixo;
    double _escalaPrevia;
    readonly Dictionary<string, Action<double>> _medidas = new();
    ElementoLayout? _painelDe;
    List<OpcaoFonte>? _opcoesFonte;

    public JanelaEditorLayout(Window painel, RepositorioEventos repositorio, Evento evento, ArteEvento? arte,
        ProjetoLayout projeto, string nome, ConteudoQr? exemploQr = null, bool entregaNuvem = true,
        bool importado = false, Action<byte[], FormatoArte, string>? imprimirTeste = null)
    {
        _importado = importado;
        _imprimirTeste = imprimirTeste;
        _repositorio = repositorio;
        _evento = evento;
        _arte = arte;
        _projeto = projeto;
        _pastaRecursos = repositorio.PastaRecursosLayout(evento);
        // When the caller passes no QR example, a sample is generated from the layout resource
        // folder so the preview always has one to draw.
        _exemploQr = exemploQr ?? ConteudoQr.DeExemplo(null, _pastaRecursos);
        _entregaNuvem = entregaNuvem;
        // Created before anything can read or write layout resources there; an existing folder is
        // left as it is.
        Directory.CreateDirectory(_pastaRecursos);
        _nome.Text = nome;
        // Merged before MontarTopo runs, so lookups such as the BotaoPrincipal style can find the
        // panel's resources.
        Resources.MergedDictionaries.Add(painel.Resources);
        Title = arte == null ? "Criar layout" : "Editar layout: " + arte.Nome;
        Width = 1500;
        Height = 920;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowState = WindowState.Maximized;
        Background = new SolidColorBrush(Color.FromRgb(244, 245, 251));
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 15;
        _atraso = new DispatcherTimer(TimeSpan.FromMilliseconds(60), DispatcherPriority.Background,
            (_, _) => AtualizarPrevia(), Dispatcher);

        // Order matters here: every panel must exist before AplicarModo places them in rows and
        // columns, and the guide is built only for imported artwork.
        _grade.Background = Background;
        MontarTopo();
        _grade.Children.Add(_barraTopo);
        if (_importado)
        {
            _guia = MontarGuia();
            _grade.Children.Add(_guia);
        }

        _painelEsquerdo = new ScrollViewer
        {
            Content = MontarAdicionar(),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(16, 8, 12, 16)
        };
        _grade.Children.Add(_painelEsquerdo);

        _palco.Children.Add(_previa);
        _palco.Children.Add(_camada);
        _moldura.Child = _palco;
        _centro = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(27, 35, 80)),
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(0, 8, 0, 16),
            Child = _moldura
        };
        _grade.Children.Add(_centro);

        _painelDireito = new ScrollViewer
        {
            Content = _propriedades,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(16, 8, 16, 16)
        };
        _grade.Children.Add(_painelDireito);

        Content = _grade;
        // Starts in wide mode; Adaptar switches to narrow on the first SizeChanged if the window
        // calls for it.
        AplicarModo(false);

        _camada.MouseLeftButtonDown += AoApertar;
        _camada.MouseMove += AoMover;
        _camada.MouseLeftButtonUp += AoSoltar;
        // Capture loss bubbles up from child elements, so only loss on the canvas itself ends the
        // current drag.
        _camada.LostMouseCapture += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, _camada)) Encerrar(false);
        };
        // Switching to another window also ends any drag, so an operation is never left half done.
        Deactivated += (_, _) => Encerrar(false);
        // The overlay is redrawn at every size change, but a new render is scheduled only when the
        // current preview is too small for the displayed size.
        _moldura.SizeChanged += (_, _) =>
        {
            DesenharCamada(null);
            if (PreviaPequenaDemais()) Agendar();
        };
        DpiChanged += (_, _) => Agendar();
        SizeChanged += (_, _) => Adaptar();
        // The window opens maximized, so Width and Height act as the restore size; they are capped
        // to 95% of the work area so restoring never exceeds the screen. On a 1366×728 area,
        // 1500×920 becomes about 1297.7×691.6. Any failure while reading the area keeps the
        // original size.
        SourceInitialized += (_, _) =>
        {
            try
            {
                if (WindowState == WindowState.Maximized && AjusteJanela.AreaUtil(this) is Rect area)
                {
                    Width = Math.Min(Width, area.Width * 0.95);
                    Height = Math.Min(Height, area.Height * 0.95);
                }
            }
            catch { }
        };
        PreviewKeyDown += AoTeclar;
        // Asks only when the window is not closing after a successful save (DialogResult true) and
        // the project has changes; any answer other than Yes keeps the window open.
        Closing += (_, e) =>
        {
            if (DialogResult != true && _alterado
                && MessageBox.Show(this, "Sair sem salvar as mudanças do layout?", "Editor de layout",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
        // Applies the project to the editor before the window shows; the first preview render
        // waits for Loaded, when sizes are known.
        AplicarProjeto();
        Loaded += (_, _) => AtualizarPrevia();
        Closed += (_, _) =>
        {
            _fechada = true;
            _atraso.Stop();
            _arteAberta?.Item2.Dispose();
            _arteAberta = null;
        };
    }

    /// <summary>
    /// Results for the caller to read after the window closes; the private setters mean only this
    /// class sets them.
    /// </summary>
    public ArteEvento? Resultado { get; private set; }
    public bool SalvoComoNovo { get; private set; }
    public List<string> Mensagens { get; } = new();

    void MontarTopo()
    {
        // Column 0 stretches for the title and name, column 1 fits the buttons; the second row
        // stays empty until Adaptar moves the buttons down on narrow windows.
        _barraTopo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _barraTopo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _barraTopo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _barraTopo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _topoEsquerda.Children.Add(new TextBlock
        {
            Text = "Editor de layout",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = Indigo,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 24, 4)
        });
        _topoEsquerda.Children.Add(new TextBlock
        {
            Text = "Nome do modelo",
            FontWeight = FontWeights.SemiBold,
            Foreground = Fraco,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 10, 4)
        });
        _topoEsquerda.Children.Add(_nome);
        _barraTopo.Children.Add(_topoEsquerda);

        _btnDesfazer.Click += (_, _) => Desfazer();
        _btnRefazer.Click += (_, _) => Refazer();
        _topoBotoes.Children.Add(_btnDesfazer);
        _topoBotoes.Children.Add(_btnRefazer);

        // IsCancel makes Esc press this button.
        var cancelar = new Button { Content = "Cancelar", IsCancel = true };
        _topoBotoes.Children.Add(cancelar);

        // Saving as new is offered only when an existing artwork is being edited; a new layout has
        // only the plain save.
        if (_arte != null)
        {
            var comoNovo = new Button
            {
                Content = "Salvar como novo",
                ToolTip = "Cria outro modelo e deixa este como estava"
            };
            comoNovo.Click += (_, _) => Salvar(true);
            _topoBotoes.Children.Add(comoNovo);
        }

        // The test print button appears only when the caller supplied a print callback, and it
        // awaits the print so the handler receives the button it came from.
        if (_imprimirTeste != null)
        {
            var teste = new Button
            {
                Content = "🖨  Imprimir teste",
                ToolTip = "Imprime a arte como está agora, com fotos de exemplo nos espaços"
            };
            teste.Click += async (_, _) => await ImprimirTesteAsync(teste);
            _topoBotoes.Children.Add(teste);
        }

        var salvar = new Button
        {
            Content = "Salvar modelo",
            ToolTip = "Ctrl+S",
            Style = FindResourceSeguro("BotaoPrincipal") as Style,
            Margin = new Thickness(0, 4, 0, 4)
        };
        salvar.Click += (_, _) => Salvar(false);
        _topoBotoes.Children.Add(salvar);

        Grid.SetColumn(_topoBotoes, 1);
        _barraTopo.Children.Add(_topoBotoes);
    }

    /// <summary>
    /// TryFindResource returns null instead of throwing when the key is missing, so the following
    /// `as Style` leaves the button with its default style.
    /// </summary>
    object? FindResourceSeguro(string chave) => TryFindResource(chave);

    void Adaptar()
    {
        double largura = ActualWidth, altura = ActualHeight;
        // Skips calls that come before the window has a real size.
        if (largura < 1 || altura < 1) return;

        // Narrow means a portrait window or one under 900 wide; the grid is rebuilt only when this
        // differs from the stored mode.
        bool estreito = altura > largura || largura < 900;
        if (_modoEstreito != estreito) AplicarModo(estreito);

        // Column widths are tuned only in wide mode, which has three columns. For example, 1200
        // wide gives 230/270, 1920 gives 250/330 and 2560 gives 280/380.
        if (!estreito && _grade.ColumnDefinitions.Count == 3)
        {
            var (esquerda, direita) = largura < 1300 ? (230.0, 270.0)
                : largura >= 2400 ? (280.0, 380.0)
                : (250.0, 330.0);
            _painelEsquerdo.Padding = largura < 1300
                ? new Thickness(12, 8, 8, 16)
                : new Thickness(16, 8, 12, 16);
            // Widths are reassigned only when they differ by more than half a unit, which avoids a
            // relayout when nothing changed.
            if (Math.Abs(_grade.ColumnDefinitions[0].Width.Value - esquerda) > 0.5)
                _grade.ColumnDefinitions[0].Width = new GridLength(esquerda);
            if (Math.Abs(_grade.ColumnDefinitions[2].Width.Value - direita) > 0.5)
                _grade.ColumnDefinitions[2].Width = new GridLength(direita);
        }

        // Depends only on width: a portrait window 900 or wider becomes narrow but keeps its
        // buttons on the right. Below 900 the buttons move to row 1 and span both columns.
        bool emBaixo = largura < 900;
        if (_botoesEmBaixo != emBaixo)
        {
            _botoesEmBaixo = emBaixo;
            Grid.SetRow(_topoBotoes, emBaixo ? 1 : 0);
            Grid.SetColumn(_topoBotoes, emBaixo ? 0 : 1);
            Grid.SetColumnSpan(_topoBotoes, emBaixo ? 2 : 1);
            _topoBotoes.Margin = emBaixo ? new Thickness(0, 4, 0, 0) : new Thickness(12, 0, 0, 0);
        }
    }

    void AplicarModo(bool estreito)
    {
        _modoEstreito = estreito;
        // Clearing and re-adding the definitions means each child's row and column must be set
        // again below.
        _grade.RowDefinitions.Clear();
        _grade.ColumnDefinitions.Clear();
        if (estreito)
        {
            // Narrow order: top bar, guide, preview (at least 200 tall), then both panels side by
            // side in the last row, with the properties side 1.35 times wider than the add side.
            _grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 200 });
            _grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.75, GridUnitType.Star), MinHeight = 200 });
            _grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
            Posicionar(_barraTopo, 0, 0, 2);
            if (_guia != null) Posicionar(_guia, 1, 0, 2);
            Posicionar(_centro, 2, 0, 2);
            Posicionar(_painelEsquerdo, 3, 0, 1);
            Posicionar(_painelDireito, 3, 1, 1);
            _centro.Margin = new Thickness(12, 4, 12, 4);
            _moldura.Margin = new Thickness(12);
            return;
        }

        // Wide mode puts everything below the guide row into three columns; when there is no
        // guide, the Auto row 1 holds nothing and takes no height.
        _grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        _grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        Posicionar(_barraTopo, 0, 0, 3);
        if (_guia != null) Posicionar(_guia, 1, 0, 3);
        Posicionar(_painelEsquerdo, 2, 0, 1);
        Posicionar(_centro, 2, 1, 1);
        Posicionar(_painelDireito, 2, 2, 1);
        _centro.Margin = new Thickness(0, 8, 0, 16);
        _moldura.Margin = new Thickness(24);
    }

    Border MontarGuia()
    {
        var titulo = new TextBlock
        {
            Text = "Arte do cliente importada. Marque onde entram as fotos:",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Indigo,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        var textoBotao = new TextBlock
        {
            Text = "Ocultar vídeo",
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(59, 63, 184))
        };
        // A Border styled as a pill stands in for a button, so clicking is handled on mouse-up.
        var botao = new Border
        {
            Child = textoBotao,
            Cursor = Cursors.Hand,
            Padding = new Thickness(12, 5, 12, 6),
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(12, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(238, 240, 251)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(201, 205, 243)),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        var cabecalho = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(botao, Dock.Right);
        cabecalho.Children.Add(botao);
        cabecalho.Children.Add(titulo);

        // The demo video starts visible; each click flips its visibility and swaps the label to
        // match.
        var video = new DemoArteCliente { Margin = new Thickness(0, 12, 0, 0) };
        botao.MouseLeftButtonUp += (_, _) =>
        {
            bool mostrar = video.Visibility != Visibility.Visible;
            video.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
            textoBotao.Text = mostrar ? "Ocultar vídeo" : "Mostrar vídeo";
        };

        var pilha = new StackPanel();
        pilha.Children.Add(cabecalho);
        pilha.Children.Add(video);
        return new Border
        {
            Child = pilha,
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(16, 4, 16, 8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(227, 231, 241)),
            BorderThickness = new Thickness(1)
        };
    }
}
