/*
 * Runs the guest-facing kiosk window. The constructor wires handlers, long-press buttons and
 * several dispatcher timers. AoCarregar then either runs a self-test off-screen, or places the
 * window on the configured monitor, blocks keys and plays the opening. AjustarTamanhoTela is the
 * central layout path, reached from size changes, monitor changes and loading: it derives the
 * drawing area from rotation and orientation, then re-lays out everything that depends on it. Keys
 * pass through AoTeclar in a fixed priority order, and lost focus is reclaimed by a retrying
 * timer. Closing is refused until FecharPrograma sets _permitirFechar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cabine.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Keys compare case-insensitively, so names that differ only in letter case share one entry;
    /// the same holds for the dictionaries and set below.
    /// </summary>
    private readonly Dictionary<string, (DateTime QuandoLido, System.Windows.Media.Imaging.BitmapSource Imagem)> _imagensEvento = new(StringComparer.OrdinalIgnoreCase);
    private Cabine.Core.Eventos.PosicaoLogo _posicaoLogo = Cabine.Core.Eventos.PosicaoLogo.InferiorDireita;
    private Cabine.Core.Eventos.TamanhoLogo _tamanhoLogo = Cabine.Core.Eventos.TamanhoLogo.Medio;
    private Visibility _liveViewAntesPrevia = Visibility.Collapsed;
    private readonly System.Windows.Media.ScaleTransform _escalaContagem = new();
    private readonly System.Windows.Media.TranslateTransform _posicaoContagem = new();
    private Cabine.Core.Eventos.ConfigCadastro _cadastro = new();
    private Cabine.Core.Eventos.TextosEvento _textosCadastro = new();
    private List<Cabine.Core.Eventos.PassoCadastro> _passosCadastro = new();
    private string[] _valoresCadastro = Array.Empty<string>();
    private string _textoCadastro = "";
    private double _ladoTecla = 120;
    private double _alturaTecla = 96;
    private readonly Dictionary<string, System.Windows.Controls.Button> _teclasCadastro = new();
    private double _tamanhoEmoji = 180;
    private double _tamanhoAlca = 56;
    private readonly Dictionary<string, Queue<string>> _sacolasAnimacao = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _ultimaAnimacao = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _iniciaisComProblema = new(StringComparer.OrdinalIgnoreCase);
    private List<string> _arquivosGaleria = new();
    private readonly List<ItemGaleria> _itensGaleria = new();
    private DateTime _papelTrocadoEm = DateTime.MinValue;
    private DateTime _discoConferidoEm = DateTime.MinValue;
    /// <summary>
    /// Half of long.MinValue, so subtracting it from a positive tick count stays inside the long
    /// range and still reads as very long ago.
    /// </summary>
    private long _sessaoTerminouEm = long.MinValue / 2;
    private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> _previas = new();
    private readonly Infra.BloqueioTeclas _bloqueio = new();
    /// <summary>
    /// Used only through DetectarAsync and Indisponivel in ProcurarRostoAsync; when Indisponivel is
    /// set, the face search skips every tick.
    /// </summary>
    private readonly Infra.DetectorRostos _detectorRostos = new(true);
    /// <summary>
    /// Starting aspect ratio that AjustarTamanhoTela passes to AjustarMolduraLiveView on every
    /// resize.
    /// </summary>
    private double _proporcaoLiveView = 1.5;

    public MainWindow(ContextoCabine contexto)
    {
        _contexto = contexto;
        // Must run before any line below that touches named elements such as PainelInicio or
        // BotaoGaleria.
        InitializeComponent();
        IniciarBrilhoContorno();
        _exibidor = new Infra.ExibidorLiveView(MostrarQuadro);
        // Created here, but started only on a normal load, never in the self-test.
        _timerIndicadores = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1.0), System.Windows.Threading.DispatcherPriority.Background, (_, _) => AtualizarIndicadores(), Dispatcher);
        _timerIndicadores.Stop(); // este construtor do DispatcherTimer já o liga; quem liga é o AoCarregar
        Loaded += AoCarregar;
        SizeChanged += (_, _) => AjustarTamanhoTela();
        Closing += AoFechar;
        KeyDown += AoTeclar;
        // A tela cheia volta sozinha se outra janela (Windows, serviço de monitoramento) roubar o foco; espera
        // um pouco antes para não brigar com o próprio programa do operador, que também tira o foco.
        Deactivated += AoPerderFoco;
        // Regaining focus cancels pending recovery and resets the log flag, so the next focus loss
        // is logged once again.
        Activated += (_, _) => { _timerFoco?.Stop(); _registrouPerdaFoco = false; };
        PainelInicio.MouseLeftButtonUp += (_, _) => AoTocarInicio();
        LigarLogoInicio();
        PainelEnquadrar.MouseLeftButtonUp += (_, _) => SairEnquadramento();
        // Records the press time and marks the event handled, so the press stops at the button.
        BotaoGaleria.MouseLeftButtonDown += (_, e) => { e.Handled = true; _galeriaApertadaEm = Environment.TickCount64; };
        BotaoGaleria.MouseLeftButtonUp += (_, e) => {
            e.Handled = true;
            // Hold of at least 1500 ms counts as long: pressed at tick 10000 and released at 11600
            // gives 1600, so segurou is true; a release with no recorded press counts as short.
            bool segurou = _galeriaApertadaEm is { } t && Environment.TickCount64 - t >= 1500;
            _galeriaApertadaEm = null;
            _ = AbrirGaleriaAsync(segurou);
        };
        IniciarGaleria();
        IniciarPapel();
        IniciarSinalVida();
        // Engrenagem: toque rápido mostra a dica; segura 1,5 s e abre o operador.
        new Infra.ToqueLongo(BotaoConfiguracoes, AnelConfiguracoes, 52, 49, SegundosSegurarEngrenagem,
            () => AbrirOperador(), () => { _ = MostrarDicaEngrenagemAsync(); });
        // Desbloqueio: mesmas regras; a dica de toque rápido já fica no cadeado e no aviso acima dele.
        new Infra.ToqueLongo(BotaoDesbloquear, AnelDesbloquear, 48, 45, SegundosSegurarEngrenagem,
            Desbloquear, () => { });
        // Re-evaluates the lock state every second from construction on.
        _timerBloqueio = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1.0), System.Windows.Threading.DispatcherPriority.Background, (_, _) => AtualizarBloqueio(), Dispatcher);
        _timerBloqueio.Start();
        _timerCursor = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(4.0), System.Windows.Threading.DispatcherPriority.Background, (_, _) =>
        {
            // One-shot: the timer stops itself, so the cursor hides once per burst of movement and
            // never while the operator is open.
            _timerCursor.Stop();
            if (!_operadorAberto) Cursor = System.Windows.Input.Cursors.None;
        }, Dispatcher);
        MouseMove += (_, e) =>
        {
            var atual = e.GetPosition(this);
            // Ignores moves whose X plus Y distance is under 3 units, for example a shift of (1,1)
            // summing to 2, so jitter does not bring the cursor back.
            if (Math.Abs(atual.X - _ultimaPosicaoMouse.X) + Math.Abs(atual.Y - _ultimaPosicaoMouse.Y) < 3) return;
            _ultimaPosicaoMouse = atual;
            // Only real mouse input shows the cursor; stylus or touch moves leave it hidden.
            if (e.StylusDevice is null)
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
                _timerCursor.Stop();
                // The cursor hides faster during a session, after 2.5 s instead of 4 s.
                _timerCursor.Interval = TimeSpan.FromSeconds(_sessaoEmAndamento ? 2.5 : 4.0);
                _timerCursor.Start();
            }
        };
        LigarMouseControle();
        BtnCancelarCaptura.Click += (_, _) => CancelarSessao();
        BtnCancelarEscolha.Click += (_, _) =>
        {
            // Cancel during a session, otherwise back to the start screen, unless a preview or the
            // operator is showing.
            if (_sessaoEmAndamento) CancelarSessao();
            else if (!_previaAtiva && !_operadorAberto) MostrarInicio();
        };
        IniciarCadastro();
        // Monitor desconectado ou alterado: recalcula a tela do convidado para não ficar posicionada num monitor que não existe mais.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += AoMudarMonitores;
    }

    /// <summary>
    /// Pass-throughs to the shared context; Evento may be null, and callers below check for that.
    /// </summary>
    private Camera.ICamera Camera => _contexto.Camera;
    private Cabine.Core.Config.ConfigCabine Config => _contexto.Config;
    private Cabine.Core.Eventos.Evento Evento => _contexto.Evento;

    private void AoCarregar(object sender, RoutedEventArgs e)
    {
        var oTeste = AutoTeste;
        if (oTeste is not null)
        {
            // Teste físico: a janela fica fora da tela, sem aparecer na barra de tarefas, com o tamanho pedido.
            ShowInTaskbar = false; Left = -30000; Top = -30000;
            // Reduz se o monitor do teste físico for menor que o desenho; nunca amplia.
            var fator = 1.0;
            try
            {
                // Floors the screen at 320x240 and guards against zero sizes, so the division
                // cannot blow up.
                double telaW = Math.Max(320, SystemParameters.PrimaryScreenWidth), telaH = Math.Max(240, SystemParameters.PrimaryScreenHeight);
                // Example: a 1920x1080 screen and a 2160x3840 request give min(0.889, 0.281) ×
                // 0.98 = 0.2756, so the window is 595x1058; the factor is capped at 1.0.
                fator = Math.Min(1.0, 0.98 * Math.Min(telaW / Math.Max(1, oTeste.Largura), telaH / Math.Max(1, oTeste.Altura)));
            }
            catch (Exception erro) { Cabine.Core.Infra.Log.Aviso("Autoteste: não foi possível ler o tamanho do monitor.", erro); }
            Width = Math.Max(100, Math.Floor(oTeste.Largura * fator));
            Height = Math.Max(100, Math.Floor(oTeste.Altura * fator));
            Cabine.Core.Infra.Log.Info($"Autoteste: tamanho pedido {oTeste.Largura}x{oTeste.Altura} (proporção {(double)oTeste.Largura / Math.Max(1, oTeste.Altura):0.000}); janela {Width:0}x{Height:0}.");
            AjustarTamanhoTela();
            LigarCamera();
            AplicarEvento(null);
            MostrarSomente(PainelAbertura);
            // Returns early, so key blocking, the printer subscription and the indicator timer are
            // never set up in the self-test.
            _ = ExecutarAutoTesteAsync(oTeste);
            return;
        }
        PosicionarNoMonitor();
        // Released in AoFechar through Dispose.
        _bloqueio.Instalar();
        LigarCamera();
        // BeginInvoke moves the status handling onto the window's dispatcher thread before it
        // touches the UI.
        _contexto.Impressao.StatusMudou += status => Dispatcher.BeginInvoke(() => AoMudarStatusImpressora(status));
        _timerIndicadores.Start();
        AplicarEvento(null);
        // Not awaited; AberturaAsync catches failures of the splash itself.
        _ = AberturaAsync();
    }

    public static bool ReiniciadoAposFalha { get; set; }

    private async Task AberturaAsync()
    {
        try
        {
            TrocarMarcaIxtaLia(ImgLogoAbertura);
            MostrarSomente(PainelAbertura);
            await Task.Delay(2500);
        }
        catch (Exception ex) { Cabine.Core.Infra.Log.Aviso("Falha na abertura; seguindo.", ex); }
        // Checked after the 2.5 s delay, because a session or the operator may have opened
        // meanwhile.
        if (_sessaoEmAndamento || _operadorAberto) return; // outra partida começou durante a abertura
        MostrarInicio();
        if (AutoTeste is not null) return;
        // After a crash restart with an event loaded, the operator screen is skipped.
        if (ReiniciadoAposFalha && Evento is not null) { Cabine.Core.Infra.Log.Info("Reaberto depois de uma falha: voltando direto ao evento."); return; }
        // The first argument is true exactly when no event is loaded.
        AbrirOperador(Evento is null, true);
    }

    public void PosicionarNoMonitor()
    {
        if (AutoTeste is not null) { AjustarTamanhoTela(); return; }
        try
        {
            var monitores = System.Windows.Forms.Screen.AllScreens;
            // Matches the configured device name case-insensitively, then falls back to the
            // primary screen, then to the first one listed.
            var alvo = monitores.FirstOrDefault(t => string.Equals(t.DeviceName, Config.Monitor, StringComparison.OrdinalIgnoreCase))
                       ?? System.Windows.Forms.Screen.PrimaryScreen
                       ?? monitores[0];
            // Device pixels to WPF units: at 150% scaling a 3840x2160 monitor becomes 2560x1440;
            // before the window has a presentation source, the identity keeps the pixel values.
            var escala = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                         ?? System.Windows.Media.Matrix.Identity;
            var canto = escala.Transform(new Point(alvo.Bounds.Left, alvo.Bounds.Top));
            var lado = escala.Transform(new Point(alvo.Bounds.Width, alvo.Bounds.Height));
            // Order matters: set Normal, move and resize onto the target monitor, then maximize
            // there.
            WindowState = WindowState.Normal; // sair da tela cheia para poder mover a janela
            Left = canto.X;
            Top = canto.Y;
            Width = lado.X;
            Height = lado.Y;
            WindowState = WindowState.Maximized;
            // Topmost only while the operator is closed, so the operator's windows can come in
            // front.
            Topmost = !_operadorAberto;
            Cabine.Core.Infra.Log.Info($"Tela do convidado no monitor {alvo.DeviceName} ({alvo.Bounds.Width}x{alvo.Bounds.Height}).");
        }
        catch (Exception ex)
        {
            Cabine.Core.Infra.Log.Aviso("Falha ao posicionar a janela no monitor; usando tela cheia no monitor atual.", ex);
            WindowState = WindowState.Maximized;
        }
        // Runs even after a failure, so the layout still matches the window.
        AjustarTamanhoTela();
    }

    /// <summary>O monitor pode sumir (cabo mudou de porta, bug de driver) durante a sessão.
    /// A posição escolhida pelo operador tem que voltar a apontar para um monitor que existe, sem pedir reiniciar o programa.</summary>
    private void AoMudarMonitores(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        Cabine.Core.Infra.Log.Info("Configuração de monitores mudou; ajustando a tela.");
        PosicionarNoMonitor();
    });

    private void AjustarTamanhoTela()
    {
        // Normalizes negative or large values: -90 becomes 270 and 450 becomes 90.
        int rotacao = ((Config.RotacaoTela % 360) + 360) % 360;
        Palco.LayoutTransform = rotacao == 0 ? System.Windows.Media.Transform.Identity : new System.Windows.Media.RotateTransform(rotacao);
        var largura = Raiz.ActualWidth;
        var altura = Raiz.ActualHeight;
        // Before the first layout the sizes are 0, so only the transform is applied and sizing
        // waits for the next SizeChanged.
        if (largura < 1 || altura < 1) return;
        // A sideways rotation swaps which side is the width.
        if (rotacao is 90 or 270) (largura, altura) = (altura, largura);
        // When _previaEmPe is set and disagrees with the current shape, the sides are swapped to
        // force that orientation.
        if (_previaEmPe is bool viraTela && viraTela != altura > largura) (largura, altura) = (altura, largura);
        // Área de desenho com o lado menor FIXO em LadoMenorDesenho (nunca fração da janela, nunca ActualWidth).
        if (largura >= altura)
        {
            Tela.Height = LadoMenorDesenho;
            // Example: a 1920x1080 window gives height LadoMenorDesenho and width 16/9 of it.
            Tela.Width = LadoMenorDesenho * largura / altura;
        }
        else
        {
            Tela.Width = LadoMenorDesenho;
            Tela.Height = LadoMenorDesenho * altura / largura;
        }
        // Runs after Tela has its new size, since everything below scales from Tela.Width and
        // Tela.Height.
        AjustarTextosELogos();
        PosicionarParaEspelho();
        OrganizarTelaFinal();
        AjustarMolduraLiveView(_proporcaoLiveView);
        // Reposiciona a logo do evento no seu canto novo: a área de desenho muda conforme o tamanho da janela,
        // e com isso o fator de escala; a posição armazenada não seria mais a visual sozinha.
        PosicionarLogoEvento();
        // Rebusca o fundo que couber à nova orientação.
        AtualizarFundosDaOrientacao();
        // O cadastro é montado com proporções da tela (teclado, fotos): na troca de orientação remonta mantendo o texto digitado.
        if (PainelCadastro.Visibility == Visibility.Visible && _passosCadastro.Count > 0)
        {
            var textoAtual = _textoCadastro;
            MostrarPassoCadastro(_passoCadastro);
            // The typed text is restored only when the text field is visible in the rebuilt step.
            if (CampoCadastro.Visibility == Visibility.Visible) { _textoCadastro = textoAtual; AtualizarCampoCadastro(); }
            if (_modoEmail) AplicarModoEmail();
        }
        ReajustarArteAoVivo();
        ReorganizarEnfeites();
    }

    private void AjustarTextosELogos()
    {
        // Caps and floors keep sizes usable: at Tela.Width 1920 the opening logo is min(1100,
        // 1536) = 1100 and the legend width is 1600.
        ImgLogoAbertura.Width = Math.Min(1100, Tela.Width * 0.8);
        ImgLogoInicio.Width = Math.Min(760, Tela.Width * 0.7);
        double larguraLegenda = Math.Max(300, Tela.Width - 320);
        DicaGaleria.MaxWidth = larguraLegenda;
        DicaConfiguracoes.MaxWidth = larguraLegenda;
        TxtDicaGaleria.MaxWidth = Math.Max(200, larguraLegenda - 80);
        TxtDicaConfiguracoes.MaxWidth = Math.Max(200, larguraLegenda - 80);
        // Legend width minus 120, kept between 240 and 1300.
        TxtAvisoOperador.MaxWidth = Math.Min(1300, Math.Max(240, larguraLegenda - 76 - 44));
        TxtContadorDetalhe.MaxWidth = Math.Min(900, Math.Max(300, Tela.Width - 260));
    }

    /// <summary>Área de desenho mais alta que larga.</summary>
    private bool TelaEmPe => Tela.Height > Tela.Width;
    /// <summary>
    /// Same value as TelaEmPe, readable from other classes in the assembly.
    /// </summary>
    internal bool TelaEstaEmPe => TelaEmPe;

    private void AoFechar(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Every close is cancelled until FecharPrograma allows it.
        if (!_permitirFechar) { e.Cancel = true; return; }
        _timerIndicadores.Stop();
        PararSinalVida();
        _bloqueio.Dispose();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= AoMudarMonitores;
    }

    /// <summary>Libera o fechamento deliberado do app por código de uso interno, sem depender das teclas bloqueadas.</summary>
    public void FecharPrograma() { _permitirFechar = true; CancelarSessao(); Close(); }

    private void AoTeclar(object sender, KeyEventArgs e)
    {
        if (GaleriaAberta)
        {
            // A galeria fica na frente da tela: engrenagem/ação/OK não podem mexer na tela atrás dela.
            e.Handled = true;
            // While the gallery is open, every key is swallowed and only Escape or F9 closes it.
            if (e.Key is Key.Escape or Key.F9) FecharGaleria();
            return;
        }
        if (TeclaNoCadastro(e)) return; // cadastro manda na frente: engrenagem e tecla de ação não interferem
        // F9 opens the gallery as if held long, outside a session and while unlocked.
        if (e.Key == Key.F9 && !_sessaoEmAndamento && !Bloqueado) { e.Handled = true; _ = AbrirGaleriaAsync(true); return; }
        // Any key that reaches this point leaves the framing screen; F9 was handled above, so it
        // still opens the gallery.
        if (PainelEnquadrar.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            SairEnquadramento();
            return;
        }
        if (e.Key == Key.F11 && !_sessaoEmAndamento && !Bloqueado) { e.Handled = true; MostrarEnquadramento(); return; }
        // F12 ou Ctrl+Shift+O: desbloqueia ou abre o operador.
        bool chordEngrenagem = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (e.Key == Key.F12 || (chordEngrenagem && e.Key == Key.O))
        {
            e.Handled = true;
            if (Bloqueado) Desbloquear();
            else AbrirOperador();
            return;
        }
        if (e.Key is Key.Back or Key.Escape)
        {
            e.Handled = true;
            // Held keys do not repeat the back action.
            if (!e.IsRepeat) Voltar();
            return;
        }
        if (TeclaDeNavegacao(e)) { e.Handled = true; return; }
        if (e.Key is Key.Enter or Key.Space or Key.PageUp or Key.PageDown or Key.Left or Key.Up or Key.Right or Key.Down or Key.F5)
        {
            e.Handled = true;
            // Repetição automática da tecla (segurar) não dispara novamente.
            if (e.IsRepeat) return;
            // During a session, Enter, Space and F5 first try AtivarFoco, and the action is
            // skipped when it returns true; arrows and page keys go straight to AoTeclaAcao.
            if (e.Key is Key.Enter or Key.Space or Key.F5 && _sessaoEmAndamento && AtivarFoco()) return;
            AoTeclaAcao();
        }
    }

    private void AoPerderFoco(object? sender, EventArgs e)
    {
        if (AutoTeste is not null) return;
        // Created once, on the first loss of focus.
        _timerFoco ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1.5), System.Windows.Threading.DispatcherPriority.Background, (_, _) => TentarRecuperarFoco(), Dispatcher);
        _timerFoco.Interval = TimeSpan.FromSeconds(1.5); // cada deslocamento de foco zera a contagem de novo
        _timerFoco.Start();
    }

    private void TentarRecuperarFoco()
    {
        try
        {
            // Stops retrying once the window is active again, closing is allowed, or the window is
            // hidden.
            if (IsActive || _permitirFechar || !IsVisible) { _timerFoco?.Stop(); return; }
            // Depois da primeira tentativa, tenta de novo a cada 5 s.
            _timerFoco!.Interval = TimeSpan.FromSeconds(5);
            // While the operator or another of the app's windows is showing, nothing is taken
            // back, but the timer keeps checking every 5 s.
            if (_operadorAberto || Application.Current.Windows.OfType<Window>().Any(j => !ReferenceEquals(j, this) && j.IsVisible)) return;
            // Logs only once per loss of focus; Activated resets the flag.
            if (!_registrouPerdaFoco) { _registrouPerdaFoco = true; Cabine.Core.Infra.Log.Info("Outra janela pegou o foco; devolvendo o foco para a tela da cabine."); }
            Activate();
        }
        catch (Exception ex) { Cabine.Core.Infra.Log.Aviso("Não foi possível devolver o foco para a tela da cabine.", ex); }
    }

    /// <summary>Toque rápido na engrenagem: mostra por um instante a dica de como abrir o operador.</summary>
    private async Task MostrarDicaEngrenagemAsync()
    {
        // Cancelling the previous delay stops an older hint from hiding a newer one early.
        _dicaEngrenagem?.Cancel();
        var cancelamento = _dicaEngrenagem = new System.Threading.CancellationTokenSource();
        DicaConfiguracoes.Visibility = Visibility.Visible;
        // If cancelled, the hint stays visible and the newer call hides it.
        try { await Task.Delay(3500, cancelamento.Token); DicaConfiguracoes.Visibility = Visibility.Collapsed; }
        catch (TaskCanceledException) { /* nova dica assumiu */ }
    }

    /// <summary>Arco (setor circular) que preenche o anel da engrenagem conforme o tempo de toque passa.</summary>
    internal static System.Windows.Media.Geometry? Arco(double centro, double raio, double fracao)
    {
        // Nothing to draw at zero or below.
        if (fracao <= 0) return null; // PathGeometry vazio reclama; no início não há o que desenhar
        var ponto = new Point(centro, centro);
        if (fracao >= 0.9999) return new System.Windows.Media.EllipseGeometry(ponto, raio, raio); // anel completo; passa um pouco antes para o arco não colapsar em ponto
        // Example: fracao 0.25 gives 0°, ending at (centro + raio, centro); 0.75 gives 180°,
        // ending at (centro − raio, centro).
        double angulo = fracao * 360 - 90; // começa no topo, vira para a direita como um relógio
        var inicio = new Point(centro, centro - raio);
        var fim = new Point(centro + raio * Math.Cos(angulo * Math.PI / 180), centro + raio * Math.Sin(angulo * Math.PI / 180));
        var caminho = new System.Windows.Media.PathFigure { StartPoint = inicio, IsClosed = false };
        // The large-arc flag is set past half a turn, so 0.75 sweeps three quarters, not the short
        // quarter.
        caminho.Segments.Add(new System.Windows.Media.ArcSegment(fim, new Size(raio, raio), 0, fracao > 0.5, System.Windows.Media.SweepDirection.Clockwise, true));
        return new System.Windows.Media.PathGeometry([caminho]);
    }

    public bool EnquadrarAoVoltar { get; set; }

    public void MostrarEnquadramento()
    {
        var evento = Evento;
        // Mirroring defaults to on when no event is loaded.
        AplicarTransformacoesQuadro(evento?.Config.EspelharTela ?? true);
        GuiasEnquadrar.Children.Clear();
        ImgEnquadrar.Source = null;
        CamadaLiveView.Visibility = Visibility.Collapsed;
        TxtEnquadrar.MaxWidth = Math.Max(300, Tela.Width - 260);
        TxtEnquadrar.Text = "Fique na frente da câmera: o programa encontra o seu rosto e mostra para onde ajustar. Toque na tela ou aperte qualquer tecla para sair.";
        MostrarSomente(PainelEnquadrar);
        Camera.LigarLiveView();
        Cursor = System.Windows.Input.Cursors.Arrow;
        // Created once; a search runs every 350 ms while the framing panel is shown.
        _timerRostos ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(350), System.Windows.Threading.DispatcherPriority.Background, async (_, _) => await ProcurarRostoAsync(), Dispatcher);
        _timerRostos.Start();
        Cabine.Core.Infra.Log.Info("Tela de posicionar a câmera aberta.");
    }

    private async Task ProcurarRostoAsync()
    {
        // The timer stops itself once the framing panel is hidden.
        if (PainelEnquadrar.Visibility != Visibility.Visible) { _timerRostos?.Stop(); return; }
        var jpeg = _ultimoJpeg;
        // Skips the tick while a detection is still running, so slow detections don't pile up;
        // also skips it with no frame yet, no detector, or no guide lines.
        if (_detectando || jpeg is null || _detectorRostos.Indisponivel || _cruzH is null) return;
        _detectando = true;
        try
        {
            // Detection runs off the UI thread, and the await resumes on the dispatcher before the
            // guide is updated.
            var rostos = await Task.Run(() => _detectorRostos.DetectarAsync(jpeg));
            // Only the first face found guides the framing; null means none was found.
            AtualizarGuiaRosto(rostos.Count > 0 ? rostos[0] : (Infra.RostoEncontrado?)null);
        }
        finally { _detectando = false; }
    }
}
