/*
 * Runs eight independent booth checks at the same time and shows each as a coloured card that
 * moves from pending to OK, attention or error, with an optional Resolver button. Montar builds
 * the layout and the eight Passo cards in a fixed order, and TestarAsync later addresses those
 * cards by index. Every check reports only through Definir, which repaints its card and recomputes
 * the summary line. Resolver actions close the window via IrPara and leave the chosen tab in
 * AbaEscolhida. EnviarAsync posts the current results and shows the returned code.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cabine.App.Camera;
using Cabine.App.Compartilhar;
using Cabine.App.Impressao;
using Cabine.App.Infra;
using Cabine.App.Licencas;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Cabine.Core.Licencas;

namespace Cabine.App.Operador;

/// <summary>
/// Diagnóstico rápido do painel: testa, de verdade e ao mesmo tempo, cada parte da cabine (câmera, impressora,
/// internet e nuvem, entrega da foto, disco, licença, relógio, tela), com limite de tempo. Não imprime sem perguntar.
/// No fim deixa enviar o resultado ao suporte, que devolve um código.
/// </summary>
internal sealed class JanelaDiagnostico : Window
{
    /// <summary>
    /// Overall budget for one run; TestarAsync passes it to a CancellationTokenSource, so every
    /// check that honours the token is cut off 70 seconds after the run starts.
    /// </summary>
    private static readonly TimeSpan LimiteTotal = TimeSpan.FromSeconds(70);

    // fundo e borda do cartão de cada situação (congelados, reutilizados)
    private static readonly SolidColorBrush FundoOk = Cor(240, 250, 244);
    private static readonly SolidColorBrush BordaOk = Cor(185, 228, 203);
    private static readonly SolidColorBrush FundoAtencao = Cor(255, 245, 234);
    private static readonly SolidColorBrush BordaAtencao = Cor(242, 201, 154);
    private static readonly SolidColorBrush FundoErro = Cor(253, 238, 236);
    private static readonly SolidColorBrush BordaErro = Cor(238, 180, 173);
    private static readonly SolidColorBrush FundoRodando = Cor(244, 245, 251);
    private static readonly SolidColorBrush BordaRodando = Cor(217, 221, 238);
    private static readonly SolidColorBrush Rodando = Cor(62, 74, 140);
    /// <summary>
    /// Shared booth services (camera, printing, cloud, licence, config) that each check reads from;
    /// the window never replaces it.
    /// </summary>
    private readonly ContextoCabine _contexto;
    private readonly MainWindow _principal;
    /// <summary>
    /// Operator panel used for its resources, its tabs (targets of the Resolver actions), its
    /// live-view flag and its test-print routine.
    /// </summary>
    private readonly JanelaOperador _painel;
    /// <summary>
    /// Filled once by Montar in display order; TestarAsync relies on index 0 being the camera, 1
    /// the printer, and so on up to 7 the screen.
    /// </summary>
    private readonly List<Passo> _passos;
    private readonly StackPanel _lista;
    private readonly TextBlock _resumo;
    private readonly TextBlock _fraseResumo;
    private readonly Button _btnEnviar;
    private readonly Button _btnTestarDeNovo;
    private readonly Button _btnSimular;
    private readonly Border _caixaCodigo;
    private readonly TextBlock _txtCodigo;
    private readonly TextBlock _txtEnvio;
    private readonly Button _btnCopiar;

    /// <summary>
    /// Token source of the current run; a new run cancels the previous one before replacing it.
    /// </summary>
    private CancellationTokenSource? _cancelar;
    /// <summary>
    /// Guards against overlapping runs: TestarAsync returns at once while it is true, and
    /// EnviarAsync reads it to decide whether to re-enable its button.
    /// </summary>
    private bool _testando;

    /// <summary>Termina quando a rodada de testes em andamento acaba (uma nova a cada "Testar de novo").</summary>
    public TaskCompletionSource Concluido { get; private set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>O bloco da lista de passos.</summary>
    public FrameworkElement ListaPassos => _lista;

    /// <summary>A aba que o botão Resolver de um passo pediu ao fechar; o MainWindow mostra.</summary>
    public TabItem? AbaEscolhida { get; private set; }

    /// <summary>
    /// Builds the window over the operator panel, whose resources it borrows. The first run starts
    /// when the window is shown; closing it cancels whatever is still running.
    /// </summary>
    public JanelaDiagnostico(ContextoCabine contexto, MainWindow principal, JanelaOperador painel)
    {
        _contexto = contexto;
        _principal = principal;
        _painel = painel;
        _passos = new List<Passo>();
        _lista = new StackPanel();
        _resumo = new TextBlock { FontSize = 22, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        _fraseResumo = new TextBlock { FontSize = 14, Foreground = AjudaPainel.Fraco, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _btnEnviar = AjudaPainel.Botao("Enviar para o suporte", principal: true, recursos: painel);
        _btnTestarDeNovo = AjudaPainel.Botao("Testar de novo");
        _btnSimular = AjudaPainel.Botao("");
        _caixaCodigo = new Border { Visibility = Visibility.Collapsed };
        _txtCodigo = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, Foreground = AjudaPainel.Indigo, VerticalAlignment = VerticalAlignment.Center };
        _txtEnvio = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        _btnCopiar = AjudaPainel.Botao("Copiar");
        var btnOQueFazer = AjudaPainel.Botao("O que fazer se…");
        var btnFechar = AjudaPainel.Botao("Fechar");
        foreach (var botao in new[] { _btnEnviar, _btnTestarDeNovo, _btnSimular, btnOQueFazer, btnFechar })
        {
            botao.Margin = new Thickness(0, 0, 10, 6);
            botao.Padding = new Thickness(16, 8, 16, 8);
        }

        Title = "Diagnóstico rápido";
        Width = 860;
        Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AjudaPainel.VestirJanela(this, painel);
        Content = Montar(btnOQueFazer, btnFechar);
        AtualizarBotaoSimular();

        _btnEnviar.Click += async (_, _) => await EnviarAsync();
        _btnTestarDeNovo.Click += async (_, _) => await TestarAsync();
        _btnSimular.Click += (_, _) => AlternarSimulacao();
        _btnCopiar.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(_txtCodigo.Text);
                _btnCopiar.Content = "Copiado";
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                _btnCopiar.Content = "Copie à mão";
            }
        };
        btnOQueFazer.Click += (_, _) => JanelaOQueFazer.Abrir(this, painel);
        btnFechar.Click += (_, _) => Close();
        Loaded += async (_, _) => await TestarAsync();
        Closed += (_, _) => _cancelar?.Cancel();
    }

    /// <summary>
    /// Builds the whole window tree and creates the step cards, so it must run only once; a second
    /// call would append eight more Passo entries and break the index-to-check mapping. Both
    /// DockPanels rely on the last child filling the leftover space: the summary sentence next to
    /// the counter, and the scrolling list between the header and the footer.
    /// </summary>
    private UIElement Montar(Button btnOQueFazer, Button btnFechar)
    {
        var topo = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        topo.Children.Add(AjudaPainel.TituloComAjuda("Diagnóstico rápido", "Diagnóstico rápido", "Testa a cabine de verdade: tira uma foto de teste, confere a impressora, a internet, a entrega, o disco, a licença, o relógio e a tela. Não imprime sem perguntar (não gasta papel). No fim, 'Enviar para o suporte' gera um código."));
        topo.Children.Add(AjudaPainel.Dica("Leva até 1 minuto. Nada aqui para o evento.", 4));

        var linha = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(_resumo, Dock.Left);
        linha.Children.Add(_resumo);
        linha.Children.Add(_fraseResumo);
        topo.Children.Add(linha);

        // Pairs each name with a 1-based number, e.g. "Câmera" gets 1 and "Tela e toque" gets 8;
        // this order must match the indexes used in TestarAsync.
        foreach (var (nome, ordem) in new[] { "Câmera", "Impressora", "Internet e nuvem", "Entrega da foto", "Espaço em disco", "Licença", "Relógio do computador", "Tela e toque" }.Select((n, i) => (n, i + 1)))
        {
            _passos.Add(CriarPasso(ordem, nome));
        }
        foreach (var passo in _passos)
        {
            _lista.Children.Add(passo.Cartao);
        }

        // Code box: the Copy button is docked right and the code text fills the rest; the box
        // stays hidden until a send starts.
        var codigo = new DockPanel();
        DockPanel.SetDock(_btnCopiar, Dock.Right);
        _btnCopiar.VerticalAlignment = VerticalAlignment.Center;
        codigo.Children.Add(_btnCopiar);
        codigo.Children.Add(_txtCodigo);
        var conteudoCodigo = new StackPanel();
        conteudoCodigo.Children.Add(_txtEnvio);
        conteudoCodigo.Children.Add(codigo);
        _caixaCodigo.Child = conteudoCodigo;
        _caixaCodigo.Background = System.Windows.Media.Brushes.White;
        _caixaCodigo.BorderBrush = AjudaPainel.TurquesaForte;
        _caixaCodigo.BorderThickness = new Thickness(2.5);
        _caixaCodigo.CornerRadius = new CornerRadius(16);
        _caixaCodigo.Padding = new Thickness(20, 14, 20, 14);
        _caixaCodigo.Margin = new Thickness(0, 6, 0, 10);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _lista };

        // Os botões: uma fileira que quebra linha quando a janela é estreita.
        var rodape = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        rodape.Children.Add(_btnEnviar);
        rodape.Children.Add(_btnTestarDeNovo);
        rodape.Children.Add(_btnSimular);
        rodape.Children.Add(btnOQueFazer);
        rodape.Children.Add(btnFechar);

        var raiz = new DockPanel { Margin = new Thickness(24, 18, 24, 18) };
        DockPanel.SetDock(topo, Dock.Top);
        raiz.Children.Add(topo);
        var pe = new StackPanel();
        pe.Children.Add(_caixaCodigo);
        pe.Children.Add(rodape);
        DockPanel.SetDock(pe, Dock.Bottom);
        raiz.Children.Add(pe);
        // Added last so the scrolling list takes all the height left between the docked header and
        // footer.
        raiz.Children.Add(scroll);
        return raiz;
    }

    /// <summary>
    /// Creates one card with a number disc, the step name, a status badge, a hidden Resolver
    /// button, a detail line and an extra area for a thumbnail or a button. The card starts as
    /// pending through Definir, which also sets the colours.
    /// </summary>
    private Passo CriarPasso(int numero, string nome)
    {
        // o selo (texto + ícone branco em um pedacinho de cor)
        var iconeSelo = new TextBlock { FontFamily = (FontFamily)_painel.FindResource("Icones"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        var txtSelo = new TextBlock { FontWeight = System.Windows.FontWeights.Bold, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center };
        var selo = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center, Child = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { iconeSelo, txtSelo } } };
        var btnResolver = AjudaPainel.Botao("Resolver", principal: true, recursos: _painel);
        btnResolver.Visibility = Visibility.Collapsed;
        btnResolver.VerticalAlignment = VerticalAlignment.Center;
        btnResolver.Margin = new Thickness(10, 0, 0, 0);
        var txtDetalhe = new TextBlock { FontSize = 15, Foreground = AjudaPainel.Indigo, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        var extra = new StackPanel { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };

        // Cada passo numerado com o selo do tracejado (AjudaPainel.NumeroPasso), como na Central de Ajuda.
        var cabecalho = new DockPanel();
        var selosPasso = AjudaPainel.NumeroPasso(numero, 34, feito: false, atual: true);
        selosPasso.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(selosPasso, Dock.Left);
        cabecalho.Children.Add(selosPasso);
        // Docking order matters: Resolver is docked right first, so it sits at the far edge, the
        // badge sits to its left, and the name fills what remains.
        DockPanel.SetDock(btnResolver, Dock.Right);
        cabecalho.Children.Add(btnResolver);
        DockPanel.SetDock(selo, Dock.Right);
        cabecalho.Children.Add(selo);
        cabecalho.Children.Add(new TextBlock { Text = nome, FontSize = 18, FontWeight = System.Windows.FontWeights.Bold, Foreground = AjudaPainel.Indigo, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        // The 46-pixel left margin is the 34-pixel number disc plus its 12-pixel right margin, so
        // the detail text lines up under the step name.
        var conteudo = new StackPanel { Margin = new Thickness(46, 0, 0, 0), Children = { txtDetalhe, extra } };
        var painel = new StackPanel();
        painel.Children.Add(cabecalho);
        painel.Children.Add(conteudo);

        var cartao = new Border { CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1.5), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8), Child = painel };
        var passo = new Passo { Numero = numero, Nome = nome, Cartao = cartao, Selo = selo, TxtSelo = txtSelo, IconeSelo = iconeSelo, TxtDetalhe = txtDetalhe, Extra = extra, BtnResolver = btnResolver };
        // The handler reads passo.AoResolver at click time rather than capturing an action, so
        // each later Definir can swap or clear what Resolver does without rewiring the event.
        btnResolver.Click += (_, _) => passo.AoResolver?.Invoke();
        Definir(passo, SituacaoDiagnostico.Pendente, "Na fila para testar…");
        return passo;
    }

    /// <summary>
    /// Single place where a step's state changes: it stores situation, text and action on the
    /// Passo, repaints badge and card, and refreshes the summary. It writes to WPF controls, so it
    /// must run on the window's thread. Checks also call it with Pendente to show progress text,
    /// which keeps the step counted as unfinished.
    /// </summary>
    private void Definir(Passo passo, SituacaoDiagnostico situacao, string detalhe, Action? resolver = null, string textoResolver = "Resolver")
    {
        passo.Situacao = situacao;
        passo.Detalhe = detalhe;
        passo.AoResolver = resolver;
        passo.TxtDetalhe.Text = detalhe;
        // Any situation other than Ok, Atencao and Erro, including Pendente, gets the running
        // badge and blue-grey card.
        var (selo, icone, cor, fundo, borda) = situacao switch
        {
            SituacaoDiagnostico.Ok => ("OK", "\uE73E", AjudaPainel.Ok, FundoOk, BordaOk),
            SituacaoDiagnostico.Atencao => ("Atenção", "\uE7BA", AjudaPainel.Atencao, FundoAtencao, BordaAtencao),
            SituacaoDiagnostico.Erro => ("Erro", "\uE711", AjudaPainel.Erro, FundoErro, BordaErro),
            _ => ("Testando…", "\uE916", Rodando, FundoRodando, BordaRodando),
        };
        passo.TxtSelo.Text = selo;
        passo.TxtSelo.Foreground = System.Windows.Media.Brushes.White;
        passo.IconeSelo.Text = icone;
        passo.IconeSelo.Foreground = System.Windows.Media.Brushes.White;
        passo.Selo.Background = cor;
        passo.Cartao.Background = fundo;
        passo.Cartao.BorderBrush = borda;
        passo.BtnResolver.Content = textoResolver;
        // The button shows only when an action was given and the step is in attention or error; an
        // Ok call that passes an action still hides it.
        passo.BtnResolver.Visibility = resolver != null && situacao is SituacaoDiagnostico.Atencao or SituacaoDiagnostico.Erro ? Visibility.Visible : Visibility.Collapsed;
        AtualizarResumo();
    }

    /// <summary>
    /// While any step is still pending, shows a running count, e.g. 3 finished out of 8 gives
    /// "Testando… 3 de 8". Once all eight have a result, it shows the PainelDono summary coloured
    /// by the worst outcome.
    /// </summary>
    private void AtualizarResumo()
    {
        var pronto = _passos.Count(p => p.Situacao != SituacaoDiagnostico.Pendente);
        if (pronto < _passos.Count)
        {
            // Enquanto testa, o resumo mostra "Testando… X de Y".
            _resumo.Text = $"Testando… {pronto} de {_passos.Count}";
            _resumo.Foreground = Rodando;
            _fraseResumo.Text = "Espere um pouco: cada passo aparece aqui quando termina.";
            return;
        }
        var itens = Itens();
        _resumo.Text = PainelDono.Resumo(itens);
        var comErro = itens.Count(i => i.Situacao == SituacaoDiagnostico.Erro);
        var comAtencao = itens.Count(i => i.Situacao == SituacaoDiagnostico.Atencao);
        // Colour priority is error, then attention, then OK, so one error outweighs any number of
        // attention steps.
        _resumo.Foreground = comErro > 0 ? AjudaPainel.Erro : comAtencao > 0 ? AjudaPainel.Atencao : AjudaPainel.Ok;
        // Builds the sentence from the counts; for example 2 errors and 1 attention gives "2 com
        // erro e 1 pedindo atenção: …", and zero of both gives the all-clear sentence.
        _fraseResumo.Text = comErro + comAtencao == 0
            ? "Tudo certo para o evento."
            : (comErro > 0 ? $"{comErro} com erro" : "") + (comErro > 0 && comAtencao > 0 ? " e " : "") + (comAtencao > 0 ? $"{comAtencao} pedindo atenção" : "") + ": toque em Resolver ou siga o texto de cada passo. Se não resolver, toque em 'Enviar para o suporte'.";
    }

    /// <summary>
    /// Snapshot of every step's name, situation and detail, used for the summary, the log line and
    /// the support report.
    /// </summary>
    private List<ItemDiagnostico> Itens() => _passos.Select(p => new ItemDiagnostico(p.Nome, p.Situacao, p.Detalhe)).ToList();
    #region "Ir" para os passos

    /// <summary>Pedido de um passo: guarda a aba escolhida e fecha a janela; o MainWindow mostra a aba.</summary>
    private void IrPara(TabItem aba)
    {
        AbaEscolhida = aba;
        Close();
    }
    #endregion

    /// <summary>
    /// Starts a run unless one is already going: it resets all cards to pending, then runs all
    /// eight checks concurrently and waits for every one. Seguro turns any thrown exception into a
    /// card result, so WhenAll completes without faulting. The finally block always re-enables the
    /// buttons, logs the per-step outcome and completes Concluido.
    /// </summary>
    public async Task TestarAsync()
    {
        if (_testando)
        {
            return;
        }
        _testando = true;
        // Concluido is replaced on every run, so a caller that wants to wait for this run must
        // read the property after TestarAsync has started it.
        Concluido = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _btnTestarDeNovo.IsEnabled = false;
        _btnEnviar.IsEnabled = false;
        _caixaCodigo.Visibility = Visibility.Collapsed;
        // Cancels the previous run's token before creating a fresh one with the 70-second limit.
        _cancelar?.Cancel();
        _cancelar = new CancellationTokenSource(LimiteTotal);
        var ct = _cancelar.Token;
        foreach (var passo in _passos)
        {
            // Clears the thumbnail or test-print button left by the previous run before the checks
            // add their own.
            passo.Extra.Children.Clear();
            passo.Extra.Visibility = Visibility.Collapsed;
            Definir(passo, SituacaoDiagnostico.Pendente, "Testando…");
        }
        Log.Info("Diagnóstico rápido: começou.");
        try
        {
            // Printer, disk, licence and screen take no token; they only read local state and
            // finish synchronously.
            await Task.WhenAll(
                Seguro(_passos[0], () => CameraAsync(_passos[0], ct)),
                Seguro(_passos[1], () => ImpressoraAsync(_passos[1])),
                Seguro(_passos[2], () => NuvemAsync(_passos[2], ct)),
                Seguro(_passos[3], () => EntregaAsync(_passos[3], ct)),
                Seguro(_passos[4], () => DiscoAsync(_passos[4])),
                Seguro(_passos[5], () => LicencaAsync(_passos[5])),
                Seguro(_passos[6], () => RelogioAsync(_passos[6], ct)),
                Seguro(_passos[7], () => TelaAsync(_passos[7])));
        }
        finally
        {
            _testando = false;
            _btnTestarDeNovo.IsEnabled = true;
            _btnEnviar.IsEnabled = true;
            AtualizarResumo();
            // Logs one line such as "1.Câmera=…; 2.Impressora=…" using the numbers and names fixed
            // by Montar.
            Log.Info($"Diagnóstico rápido: {PainelDono.Resumo(Itens())} ({string.Join("; ", _passos.Select(p => $"{p.Numero}.{p.Nome}={PainelDono.TextoSituacao(p.Situacao)}"))}).");
            Concluido.TrySetResult();
        }
    }

    /// <summary>
    /// Wraps one check so that it always ends with a non-pending result. Cancellation becomes
    /// attention with a timeout message, any other exception is logged and becomes an error, and a
    /// check that returned while still pending is marked as not responding.
    /// </summary>
    private async Task Seguro(Passo passo, Func<Task> teste)
    {
        try
        {
            await teste();
        }
        catch (OperationCanceledException)
        {
            Definir(passo, SituacaoDiagnostico.Atencao, "Este teste passou do tempo (1 minuto). Toque em 'Testar de novo'; se repetir, chame o suporte.");
        }
        catch (Exception e)
        {
            Log.Aviso($"Diagnóstico: o passo {passo.Nome} falhou.", e);
            Definir(passo, SituacaoDiagnostico.Erro, $"O teste não terminou: {e.Message}. Toque em 'Testar de novo'; se repetir, chame o suporte.");
        }
        if (passo.Situacao == SituacaoDiagnostico.Pendente)
        {
            Definir(passo, SituacaoDiagnostico.Atencao, "O teste não respondeu. Toque em 'Testar de novo'.");
        }
    }

    /// <summary>
    /// Gives an error at once if the camera is not ready. Otherwise it waits up to 8 seconds for
    /// one live-view frame, takes a test photo within 30 seconds, and grades the result. A
    /// simulated camera, a missing frame or a camera warning each lead to attention, in that order.
    /// </summary>
    private async Task CameraAsync(Passo passo, CancellationToken ct)
    {
        var camera = _contexto.Camera;
        Action resolverCamera = () => IrPara(_painel.AbaCamera);
        if (camera.Estado != EstadoCamera.Pronta)
        {
            Definir(passo, SituacaoDiagnostico.Erro, "A câmera não respondeu: confira o cabo USB e se a câmera está ligada (e com bateria)." + (string.IsNullOrWhiteSpace(camera.Aviso) ? "" : $" Aviso da câmera: {camera.Aviso}"), resolverCamera);
            return;
        }
        Definir(passo, SituacaoDiagnostico.Pendente, "Conferindo a imagem ao vivo…");
        var chegou = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var liveViewChegou = false;
        // Any frame completes the wait; TrySetResult ignores the later frames that keep arriving
        // until the handler is removed.
        void AoQuadro(byte[] _) => chegou.TrySetResult();
        camera.QuadroLiveView += AoQuadro;
        try
        {
            camera.LigarLiveView();
            // If the run is cancelled, the delay task ends cancelled and WhenAny returns it
            // without throwing, so liveViewChegou is false and the check at
            // ThrowIfCancellationRequested stops the step.
            var vencedor = await Task.WhenAny(chegou.Task, Task.Delay(TimeSpan.FromSeconds(8), ct));
            liveViewChegou = ReferenceEquals(vencedor, chegou.Task);
        }
        finally
        {
            // Unsubscribes and stops live view even when waiting fails, leaving live view on only
            // when the panel itself is showing it.
            camera.QuadroLiveView -= AoQuadro;
            // só desliga a imagem ao vivo se o painel não a estiver usando
            if (!_painel.LiveViewDoPainelLigado)
            {
                camera.DesligarLiveView();
            }
        }
        ct.ThrowIfCancellationRequested();
        Definir(passo, SituacaoDiagnostico.Pendente, "Tirando uma foto de teste…");
        byte[] foto;
        try
        {
            // The linked source adds a 30-second limit for the photo alone while still honouring
            // the whole-run token.
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(TimeSpan.FromSeconds(30));
            await Task.Delay(400, limite.Token);
            foto = await camera.TirarFotoAsync(limite.Token);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Aviso("Diagnóstico: a foto de teste falhou.", e);
            Definir(
                passo,
                SituacaoDiagnostico.Erro,
                "A câmera não tirou a foto de teste. Confira: câmera ligada, bateria carregada, foco ajustado na lente (de preferência manual, MF) e nada na frente da lente. " +
                    (e is OperationCanceledException ? "Ela demorou mais de 30 segundos." : $"Detalhe: {e.Message}"),
                resolverCamera);
            return;
        }
        // The thumbnail is shown even when the step ends in attention, so the operator can see
        // what the camera produced.
        MostrarMiniatura(passo, foto);
        var nomeCamera = camera is CameraSimulada ? "câmera de teste" : (string.IsNullOrWhiteSpace(camera.Nome) ? "câmera" : camera.Nome!);
        if (camera is CameraSimulada)
        {
            Definir(passo, SituacaoDiagnostico.Atencao, "A câmera de teste (simulada) está em uso: as fotos são de exemplo. Escolha a câmera de verdade na aba Câmera.", resolverCamera);
        }
        else if (!liveViewChegou)
        {
            Definir(passo, SituacaoDiagnostico.Atencao, $"A foto saiu ({nomeCamera}), mas a imagem ao vivo não chegou em 8 segundos. Feche outros programas da câmera (inclusive o da própria Canon) e confira o cabo USB.", resolverCamera);
        }
        else if (!string.IsNullOrWhiteSpace(camera.Aviso))
        {
            Definir(passo, SituacaoDiagnostico.Atencao, $"Funcionando ({nomeCamera}), com um aviso: {camera.Aviso}", resolverCamera);
        }
        else
        {
            // Integer division by 1024 gives whole kilobytes, e.g. a 2,621,440-byte photo shows as
            // 2560 KB.
            Definir(passo, SituacaoDiagnostico.Ok, $"Conectada ({nomeCamera}): a imagem ao vivo chega e a foto de teste saiu ({foto.Length / 1024} KB).");
        }
    }

    /// <summary>
    /// Adds a 150-pixel-high preview, rotated by the configured camera rotation, to the step's
    /// extra area. A decoding or layout failure is only logged and never changes the camera result.
    /// </summary>
    private void MostrarMiniatura(Passo passo, byte[] foto)
    {
        try
        {
            var imagem = new System.Windows.Controls.Image
            {
                Source = Decodificador.Abrir(foto, 480),
                Height = 150,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                LayoutTransform = new System.Windows.Media.RotateTransform(_contexto.Config.RotacaoCamera),
            };
            passo.Extra.Children.Clear();
            passo.Extra.Children.Add(new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = AjudaPainel.BordaSuave,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Child = imagem,
            });
            passo.Extra.Visibility = Visibility.Visible;
        }
        catch (Exception e)
        {
            Log.Aviso("Diagnóstico: não deu para mostrar a miniatura da foto de teste.", e);
        }
    }

    /// <summary>
    /// Finishes synchronously from cached state: an event that does not print is OK without looking
    /// at the printer. Otherwise it offers an optional test print, then grades in priority order:
    /// not ready is an error, jobs waiting in the Windows queue are attention, low paper is
    /// attention, and anything else is OK.
    /// </summary>
    private Task ImpressoraAsync(Passo passo)
    {
        // With no event loaded, config is null and the printer is checked as if the event prints.
        var config = _contexto.Evento?.Config;
        if (config != null && !config.UsaImpressao)
        {
            Definir(passo, SituacaoDiagnostico.Ok, config.EntregaImpressa
                ? "Este evento não imprime (o botão Imprimir e a impressão sozinha estão desligados)."
                : "Evento Só digital: a impressora não é usada.");
            return Task.CompletedTask;
        }
        var status = _contexto.Impressao.UltimoStatus;
        var restante = _principal.PapelRestante;
        var papel = _contexto.Config.Papel;
        var origem = _principal.PapelDaDnp ? "lido da DNP" : "contado pelo programa";
        Action irImpressora = () => IrPara(_painel.AbaImpressora);
        // The optional test-print button is added before grading, so it appears in the error and
        // attention cases as well as when the printer is OK.
        var botaoTeste = AjudaPainel.Botao("Imprimir uma folha de teste", false);
        botaoTeste.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        botaoTeste.Click += (_, _) => ImprimirFolhaTeste(botaoTeste);
        passo.Extra.Children.Clear();
        passo.Extra.Children.Add(botaoTeste);
        passo.Extra.Children.Add(AjudaPainel.Dica("Opcional: gasta 1 folha. Confere o corte e as cores. Pergunta antes de imprimir."));
        passo.Extra.Visibility = Visibility.Visible;
        if (!status.Ok)
        {
            Definir(passo, SituacaoDiagnostico.Erro, $"A impressora não está pronta: {status.Mensagem}. Confira se ela está ligada, com papel e fita, a tampa fechada e o cabo USB. As fotos esperam na fila e saem quando ela voltar.", irImpressora);
            return Task.CompletedTask;
        }
        if (status.TrabalhosNaFila > 0)
        {
            Definir(passo, SituacaoDiagnostico.Atencao, $"Pronta, mas há {Plural.Impressoes(status.TrabalhosNaFila)} na fila do Windows. Se não estiverem saindo, desligue e ligue a impressora. Papel: cerca de {restante} ({origem}).", irImpressora);
            return Task.CompletedTask;
        }
        // Low paper means the remaining count is at or below the configured warning level;
        // Math.Max keeps a negative count from showing below zero.
        if (restante <= papel.AvisarQuandoRestar)
        {
            Definir(passo, SituacaoDiagnostico.Atencao, $"Pronta, mas o papel está acabando: restam cerca de {Math.Max(0, restante)} ({origem}). Deixe um rolo novo perto da cabine.", irImpressora);
            return Task.CompletedTask;
        }
        Definir(passo, SituacaoDiagnostico.Ok, $"Pronta ({status.Mensagem}). Papel: cerca de {restante} impressões ({origem}). Fila do Windows vazia.");
        return Task.CompletedTask;
    }

    /// <summary>Pede confirmação e manda uma folha de teste: 1 folha, fora dos contadores do evento.</summary>
    private void ImprimirFolhaTeste(Button botao)
    {
        if (MessageBox.Show(this, "Imprimir uma folha de teste agora? Ela gasta 1 folha de papel (não conta nas impressões do evento).", "Folha de teste", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Uses the format of the event's first active artwork, or FotoTira when there is no event
        // or no active artwork. The cast to a nullable enum makes FirstOrDefault return null for
        // an empty list instead of the enum's default value.
        var formato = _contexto.Evento?.ArtesAtivas.Select(a => (FormatoArte?)a.Formato).FirstOrDefault() ?? FormatoArte.FotoTira;
        // The button is disabled only when the panel reports that the sheet was sent, so a refused
        // or failed print can be retried.
        if (_painel.ImprimirFolhaTeste(formato))
        {
            botao.IsEnabled = false;
            botao.Content = "Folha de teste enviada";
        }
    }

    /// <summary>
    /// When cloud delivery is off, the result depends only on whether the event delivers digitally.
    /// Otherwise it pings the cloud now and appends the upload queue, photos outside the queue and
    /// any active outage simulation to the message.
    /// </summary>
    private async Task NuvemAsync(Passo passo, CancellationToken ct)
    {
        var nuvem = _contexto.Nuvem;
        var config = _contexto.Evento?.Config;
        Action resolverEntrega = () => IrPara(_painel.AbaCompartilhar);
        if (!nuvem.Ativa)
        {
            // Com a nuvem desligada, só avisa quando o evento entrega a foto no celular.
            if (config?.EntregaDigital == true)
            {
                Definir(passo, SituacaoDiagnostico.Atencao, "A entrega pela nuvem está desligada: o convidado só baixa a foto pelo Wi-Fi do equipamento, sem link nem e-mail. Ligue 'Usar a entrega pela nuvem' na aba Compartilhar (e entre com a conta IxtaLia).", resolverEntrega);
            }
            else
            {
                Definir(passo, SituacaoDiagnostico.Ok, "A entrega pela nuvem está desligada e este evento não precisa dela.");
            }
            return;
        }
        var ping = await _contexto.VigiaNuvem.ConferirAgoraAsync(ct);
        var fila = $"Fila: {Plural.Fotos(nuvem.Pendentes)} e {Plural.Emails(nuvem.EmailsNaFila)} esperando para subir.";
        var paradas = JanelaOperador.FotosParadasNaNuvem(nuvem);
        if (paradas is { Length: > 0 })
        {
            fila += $" Fora da fila: {paradas}.";
        }
        var simulacao = _contexto.VigiaNuvem.SimulacaoAte is { } ate ? $" Atenção: a simulação de queda está ligada até {ate:HH:mm}." : "";
        if (!ping.Ok)
        {
            // Status 0 is treated as no connection and 401 as a rejected licence, whose Resolver
            // opens the equipment tab; any other status is shown as a number.
            var orientacao = ping.Status switch
            {
                0 => "Sem internet: a nuvem não respondeu em 8 segundos. Confira o Wi-Fi ou o cabo de rede do computador (abra um site no navegador). As fotos ficam guardadas e sobem sozinhas quando a internet voltar; até lá, a tela final mostra o Wi-Fi do equipamento.",
                401 => "A nuvem não aceitou a licença deste computador: entre de novo com a conta IxtaLia (aba Equipamento).",
                _ => $"A nuvem respondeu com erro ({ping.Status}). Tente de novo em 1 minuto; se continuar, chame o suporte.",
            };
            Definir(passo, SituacaoDiagnostico.Erro, $"{orientacao} {fila}{simulacao}", ping.Status == 401 ? () => IrPara(_painel.AbaEquipamento) : resolverEntrega);
            return;
        }
        var ms = (int)ping.Tempo.TotalMilliseconds;
        var lenta = ping.Tempo > TimeSpan.FromSeconds(2);
        var muitaFila = nuvem.Pendentes > 20;
        // A healthy ping still gives attention when it takes over 2 seconds, when more than 20
        // photos are pending, or while the outage simulation is on; e.g. 2,500 ms with 3 pending
        // is attention.
        var situacao = lenta || muitaFila || simulacao.Length > 0 ? SituacaoDiagnostico.Atencao : SituacaoDiagnostico.Ok;
        var alerta = lenta ? " A internet está lenta: as fotos podem demorar a abrir no celular. Se puder, use outra rede ou um chip 4G melhor." : "";
        alerta += muitaFila ? " Muitas fotos esperando: deixe a cabine ligada e com internet até a fila zerar." : "";
        Definir(passo, situacao, $"A nuvem respondeu em {ms} ms. {fila}{alerta}{simulacao}", situacao == SituacaoDiagnostico.Ok ? null : resolverEntrega);
    }

    /// <summary>
    /// Events without digital delivery are OK straight away. Otherwise it checks whether the local
    /// photo server answers on the loopback address, then asks Contingencia.FaltaNoPlanoB what the
    /// local fallback is missing and grades from that.
    /// </summary>
    private async Task EntregaAsync(Passo passo, CancellationToken ct)
    {
        var config = _contexto.Evento?.Config;
        Action resolver = () => IrPara(_painel.AbaCompartilhar);
        if (config != null && !config.EntregaDigital)
        {
            Definir(passo, SituacaoDiagnostico.Ok, "Evento Só impressa: sem QR code nem e-mail.");
            return;
        }
        var servidor = _contexto.ServidorFotos;
        var ips = ServidorFotos.EnderecosLocais();
        var servidorResponde = false;
        if (servidor != null && servidor.Rodando)
        {
            try
            {
                // Any HTTP response, whatever its status code, counts as the server answering,
                // because only a thrown exception sets the flag false.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                using var pedido = await http.GetAsync($"http://127.0.0.1:{servidor.Porta}/", ct);
                servidorResponde = true;
            }
            catch (Exception e) when ((e is System.Net.Http.HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                servidorResponde = false;
            }
        }
        var falta = Contingencia.FaltaNoPlanoB(_contexto.Config.WifiNome, servidor?.Rodando == true && servidorResponde, ips.Count > 0);
        var qrAviso = config?.QrLigado == false ? " O botão QR code está desligado neste evento: o convidado recebe só por e-mail." : "";
        if (falta != null)
        {
            // Gives an error only when the server is down or silent while a Wi-Fi name and local
            // addresses are present; other gaps give attention.
            var erro = servidor == null || !servidor.Rodando || !servidorResponde;
            Definir(passo, erro && !string.IsNullOrWhiteSpace(_contexto.Config.WifiNome) && ips.Count > 0 ? SituacaoDiagnostico.Erro : SituacaoDiagnostico.Atencao, falta + qrAviso, resolver);
            return;
        }
        var modo = _contexto.Nuvem.Ativa ? "Pela nuvem (link na hora) e, se a internet cair, pelo Wi-Fi do equipamento." : "Pelo Wi-Fi do equipamento (sem nuvem).";
        // Reached only when FaltaNoPlanoB returned null; the address shown uses the first local IP
        // and the server's port.
        Definir(passo, SituacaoDiagnostico.Ok, $"{modo} Wi-Fi \"{_contexto.Config.WifiNome?.Trim()}\", servidor local em http://{ips[0]}:{servidor!.Porta}.{qrAviso}");
    }

    /// <summary>
    /// Measures free space on the drive that holds the events folder; PainelDono.SituacaoDisco
    /// decides the level from the byte count.
    /// </summary>
    private Task DiscoAsync(Passo passo)
    {
        var pasta = _contexto.Repositorio.PastaRaiz;
        // Resolves the folder to a full path first so that a relative folder still yields a drive
        // root such as "C:\".
        var raiz = Path.GetPathRoot(Path.GetFullPath(pasta));
        if (string.IsNullOrEmpty(raiz))
        {
            Definir(passo, SituacaoDiagnostico.Atencao, $"Não deu para ler o disco da pasta de eventos ({pasta}).", () => IrPara(_painel.AbaEquipamento));
            return Task.CompletedTask;
        }
        var info = new DriveInfo(raiz);
        var bytes = info.AvailableFreeSpace;
        // For example 53,687,091,200 free bytes divided by 1,073,741,824 gives "50.0 GB"; TrimEnd
        // turns "C:\" into "C:" in the message.
        var gb = bytes / (1024.0 * 1024 * 1024);
        var situacao = PainelDono.SituacaoDisco(bytes);
        var linha = $"{gb:0.0} GB livres no disco {raiz.TrimEnd('\\')} (onde ficam as fotos).";
        var texto = situacao switch
        {
            SituacaoDiagnostico.Ok => linha,
            SituacaoDiagnostico.Atencao => $"{linha} Pouco espaço: copie as fotos de eventos antigos para um HD externo e exclua esses eventos (aba Eventos), ou esvazie a Lixeira.",
            _ => $"{linha} Quase sem espaço: as fotos podem parar de ser salvas. Libere espaço agora (exclua eventos antigos já copiados, esvazie a Lixeira).",
        };
        Definir(passo, situacao, texto, situacao == SituacaoDiagnostico.Ok ? null : () => IrPara(_painel.AbaEventos));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Grades the licence in order: a watermark-free licence with data is OK or near its end; when
    /// no licence is required, a stored token is attention and no token is OK; a required licence
    /// without a valid evaluation is an error.
    /// </summary>
    private Task LicencaAsync(Passo passo)
    {
        var avaliacao = _contexto.Licenca.Avaliacao;
        var exigida = ExigenciaLicenca.Exigida(_contexto.Config);
        // a licença fica na aba Equipamento
        Action resolver = () => IrPara(_painel.AbaEquipamento);
        if (avaliacao.SemMarcaDagua && avaliacao.Dados is { } dados)
        {
            var agora = DateTime.UtcNow;
            // Days left in the plan are rounded up and days of offline use are rounded down, both
            // clamped at zero. For example, 6.2 days to expiry becomes 7 and 5.9 days of offline
            // use becomes 5, and either one makes the step attention.
            var diasParaPlano = Math.Max(0, (int)Math.Ceiling((dados.Validade - agora).TotalDays));
            var diasSemInternet = Math.Max(0, (int)Math.Floor((dados.UsarAte - agora).TotalDays));
            var texto = $"{avaliacao.Mensagem} {(diasParaPlano == 1 ? "Falta" : "Faltam")} {Plural.Dias(diasParaPlano)} no plano. Funciona sem internet até {dados.UsarAte.ToLocalTime():dd/MM} ({Plural.Dias(diasSemInternet)}).";
            // avisa na semana final do plano ou perto do fim do uso sem internet
            var acabando = diasSemInternet <= 5 || diasParaPlano <= 7;
            Definir(passo, acabando ? SituacaoDiagnostico.Atencao : SituacaoDiagnostico.Ok, acabando ? $"{texto} Conecte o computador à internet para renovar sozinho, ou renove o plano." : texto, acabando ? resolver : null);
            return Task.CompletedTask;
        }
        if (!exigida && !string.IsNullOrWhiteSpace(_contexto.Config.LicencaToken))
        {
            Definir(passo, SituacaoDiagnostico.Atencao, $"{avaliacao.Mensagem} As fotos saem sem marca d'água, mas a nuvem pode recusar o envio. Entre de novo com a conta IxtaLia (aba Equipamento) com internet.", resolver);
            return Task.CompletedTask;
        }
        if (!exigida)
        {
            Definir(passo, SituacaoDiagnostico.Ok, "Licença ainda não exigida: as fotos saem sem marca d'água. " + (string.IsNullOrWhiteSpace(_contexto.Config.LicencaToken) ? "Entre com a conta IxtaLia na aba Equipamento para usar a nuvem." : avaliacao.Mensagem));
            return Task.CompletedTask;
        }
        Definir(passo, SituacaoDiagnostico.Erro, $"{avaliacao.Mensagem} Sem licença válida, as fotos saem com marca d'água. Entre com a conta IxtaLia (aba Equipamento) com internet.", resolver);
        return Task.CompletedTask;
    }

    private async Task RelogioAsync(Passo passo, CancellationToken ct)
    {
        // Falls back to a fixed default address when the configured licence server is rejected.
        var endereco = ServicoLicenca.EnderecoSeguro(_contexto.Config.ServidorLicencas, out _) ?? "https://fotos.ixtalia.com";
        DateTimeOffset? nuvem = null;
        // Started before the request so its elapsed time covers the whole round trip used in the
        // offset estimate.
        var relogio = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var pedido = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Head, endereco + "/atualizacao/versao.json");
            // A HEAD request is enough: only the response's Date header is read, and a response
            // without one leaves nuvem null.
            using var resposta = await http.SendAsync(pedido, ct);
            nuvem = resposta.Headers.Date;
        }
        catch (Exception e) when ((e is System.Net.Http.HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            nuvem = null;
        }
        // Shared Resolver action that opens the Windows date and time settings page through the
        // shell; a failure to open it is only logged.
        var abrir = new Action(() =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:dateandtime") { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Log.Aviso("Diagnóstico: não deu para abrir o ajuste de hora do Windows.", e);
            }
        });
        if (nuvem is null)
        {
            Definir(passo, SituacaoDiagnostico.Atencao, $"Sem internet para comparar com a hora da nuvem. Confira se a data e a hora do Windows estão certas: {DateTime.Now:dd/MM/yyyy HH:mm}.", abrir, "Abrir ajuste de hora");
            return;
        }
        // a hora do servidor na resposta chegou algum tempo atrás: soma metade do tempo medido para comparar "agora" com agora
        var diferenca = DateTimeOffset.UtcNow - (nuvem.Value + relogio.Elapsed / 2);
        var situacao = PainelDono.SituacaoRelogio(diferenca);
        var minutos = Math.Abs(diferenca.TotalMinutes);
        // Shows seconds under one minute, whole minutes under two hours, and hours with one
        // decimal above that; e.g. 0.4 min shows as "24 s" and 150 min as "2.5 h".
        var medido = minutos < 1 ? $"{Math.Abs(diferenca.TotalSeconds):0} s" : minutos < 120 ? $"{minutos:0} min" : $"{minutos / 60:0.#} h";
        var sentido = diferenca > TimeSpan.Zero ? "adiantado" : "atrasado";
        Definir(
            passo,
            situacao,
            situacao == SituacaoDiagnostico.Ok ? $"Relógio certo (diferença de {medido} da hora da nuvem)." : $"O relógio do computador está {medido} {sentido}. Acerte no Windows: Configurações > Hora e idioma > Data e hora > 'Sincronizar agora'. Relógio errado atrapalha a licença e as datas das fotos.",
            situacao == SituacaoDiagnostico.Ok ? null : abrir,
            "Abrir ajuste de hora");
    }

    /// <summary>
    /// Describes the guest screen that holds the main window: size, orientation after the program's
    /// rotation, and touch support. A configured monitor that is not connected comes first as
    /// attention, then the lack of a touch device.
    /// </summary>
    private Task TelaAsync(Passo passo)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(_principal).Handle;
        // Before the main window has a handle, falls back to the primary screen; with no screen at
        // all the size reads 0x0.
        var tela = handle != IntPtr.Zero ? System.Windows.Forms.Screen.FromHandle(handle) : System.Windows.Forms.Screen.PrimaryScreen;
        var largura = tela?.Bounds.Width ?? 0;
        var altura = tela?.Bounds.Height ?? 0;
        // Normalises any rotation into 0–359, e.g. -90 becomes 270 and 450 becomes 90.
        var rotacao = ((_contexto.Config.RotacaoTela % 360) + 360) % 360;
        var girada = rotacao is 90 or 270;
        // A 90 or 270 rotation swaps the meaning of the sides, so a 1920x1080 screen rotated 90
        // degrees counts as vertical.
        var vertical = girada ? largura > altura : altura > largura;
        var comToque = System.Windows.Input.Tablet.TabletDevices.Cast<System.Windows.Input.TabletDevice>().Any(d => d.Type == System.Windows.Input.TabletDeviceType.Touch);
        // True only when a monitor is configured and no connected screen has that device name,
        // compared without regard to case.
        var foraDaTv = !string.IsNullOrWhiteSpace(_contexto.Config.Monitor) && !System.Windows.Forms.Screen.AllScreens.Any(s => string.Equals(s.DeviceName, _contexto.Config.Monitor, StringComparison.OrdinalIgnoreCase));
        var texto = $"Tela do convidado: {largura}x{altura}, {(vertical ? "vertical" : "horizontal")}{(rotacao != 0 ? $" (girada {rotacao}° pelo programa)" : "")}, {(comToque ? "com toque" : "sem toque")}.";
        Action irEquipamento = () => IrPara(_painel.AbaEquipamento);
        if (foraDaTv)
        {
            Definir(passo, SituacaoDiagnostico.Atencao, $"{texto} A TV escolhida na aba Equipamento não está ligada agora: a tela do convidado foi para o monitor principal. Ligue a TV (e o cabo HDMI) e abra o painel de novo.", irEquipamento);
        }
        else if (!comToque)
        {
            Definir(passo, SituacaoDiagnostico.Atencao, $"{texto} Nenhuma tela de toque encontrada: o convidado vai precisar do mouse. Confira o cabo USB do toque da TV ou do monitor.", irEquipamento);
        }
        else
        {
            Definir(passo, SituacaoDiagnostico.Ok, texto);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the current results to support unless the account is not connected. A reply carrying a
    /// code shows that code with an optional expiry and a Copy button. Any other outcome, including
    /// an exception, shows a status-specific fallback asking for a photo of the screen.
    /// </summary>
    public async Task EnviarAsync()
    {
        _btnEnviar.IsEnabled = false;
        _caixaCodigo.Visibility = Visibility.Visible;
        _txtCodigo.Text = "";
        _btnCopiar.Visibility = Visibility.Collapsed;
        _btnCopiar.Content = "Copiar";
        _txtEnvio.Foreground = AjudaPainel.Indigo;
        _txtEnvio.Text = "Enviando para o suporte…";
        try
        {
            var config = _contexto.Config;
            if (!ClientePainelDono.Conectada(config))
            {
                MostrarSemEnvio("Este computador não está conectado a uma conta IxtaLia: entre na aba Equipamento para enviar. Por enquanto, tire uma foto desta tela e mande para o suporte.");
                return;
            }
            var evento = _contexto.Evento;
            var json = PainelDono.JsonDiagnostico(
                Cabine.App.Licencas.ServicoAtualizacao.VersaoAtual.ToString(3),
                Environment.MachineName,
                evento == null ? "" : _contexto.Nuvem.IdEventoNuvem(evento),
                evento?.Nome,
                Itens());
            var resposta = await ClientePainelDono.PostarAsync(config, "api/diagnostico", json);
            // A successful status without a readable code is handled like a failed send.
            var codigo = resposta.Ok ? PainelDono.LerCodigo(resposta.Corpo) : null;
            if (codigo != null)
            {
                _txtEnvio.Text = $"Passe este código para o suporte{(PainelDono.LerValidoAte(resposta.Corpo) is { } validade ? $" (vale até {validade:dd/MM})" : "")}:";
                _txtEnvio.Foreground = AjudaPainel.Ok;
                _txtCodigo.Text = codigo;
                _btnCopiar.Visibility = Visibility.Visible;
                Log.Info($"Diagnóstico enviado ao suporte: código {codigo}.");
                return;
            }
            var motivo = resposta.Status switch
            {
                0 => "Sem internet: tire uma foto desta tela e mande para o suporte.",
                401 => "A nuvem não aceitou a licença deste computador: entre de novo com a conta IxtaLia (aba Equipamento). Por enquanto, tire uma foto desta tela e mande para o suporte.",
                429 => "Este computador já mandou muitos diagnósticos hoje (limite de 30 por dia). Use o último código enviado ou tire uma foto desta tela e mande para o suporte.",
                _ => $"O suporte não recebeu agora (resposta {resposta.Status}). Tire uma foto desta tela e mande para o suporte.",
            };
            MostrarSemEnvio(motivo);
            Log.Aviso($"Diagnóstico: envio ao suporte não deu certo (status {resposta.Status}).");
        }
        catch (Exception e)
        {
            Log.Aviso("Diagnóstico: falha ao enviar ao suporte.", e);
            MostrarSemEnvio("Não deu para enviar: tire uma foto desta tela e mande para o suporte.");
        }
        finally
        {
            // The send button comes back only if no test run started in the meantime; a run's own
            // finally block re-enables it otherwise.
            _btnEnviar.IsEnabled = !_testando;
            // Completes on the first send whatever its outcome; later sends leave the
            // already-completed task unchanged.
            EnviadoUmaVez.TrySetResult();
        }
    }

    /// <summary>(Introdução) Encerra quando o operador mandou o diagnóstico ao suporte (OK e falha contam).</summary>
    public TaskCompletionSource EnviadoUmaVez { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Fallback display for any unsent report: the message in the attention colour, with the code
    /// cleared and Copy hidden.
    /// </summary>
    private void MostrarSemEnvio(string texto)
    {
        _txtEnvio.Text = texto;
        _txtEnvio.Foreground = AjudaPainel.Atencao;
        _txtCodigo.Text = "";
        _btnCopiar.Visibility = Visibility.Collapsed;
    }

    /// <summary>"Simular queda da internet" (<see cref="VigiaNuvem.SimularQueda"/>): por 5 minutos o programa age como se a
    /// internet tivesse caído, para testar a contingência sem desplugar o cabo de rede. Tocado de novo, para a simulação.</summary>
    private void AlternarSimulacao()
    {
        // Toggles the outage simulation. Starting it is refused with a message while cloud
        // delivery is off, because the screen already uses the local Wi-Fi path.
        var vigia = _contexto.VigiaNuvem;
        if (vigia.SimulandoQueda)
        {
            vigia.PararSimulacao();
        }
        else
        {
            if (!_contexto.Nuvem.Ativa)
            {
                MessageBox.Show(this, "A entrega pela nuvem está desligada: a tela já usa o Wi-Fi do equipamento. Ligue a nuvem (aba Compartilhar) para testar a contingência.", "Simular queda da internet", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            vigia.SimularQueda(TimeSpan.FromMinutes(5));
        }
        AtualizarBotaoSimular();
    }

    /// <summary>Texto do botão da simulação: "Simular queda da internet (5 min)" ou, ligada, "Parar a simulação (até HH:mm)".</summary>
    private void AtualizarBotaoSimular()
    {
        _btnSimular.Content = _contexto.VigiaNuvem.SimulacaoAte is { } ate
            ? $"Parar a simulação (até {ate:HH:mm})"
            : "Simular queda da internet (5 min)";
        _btnSimular.ToolTip = "Por 5 minutos o programa age como se a internet tivesse caído: faça uma foto e veja a tela de contingência. Desliga sozinho e não fica gravado.";
    }

    /// <summary>
    /// Frozen brushes cannot be changed afterwards, which lets one static instance be shared by
    /// every card and across runs.
    /// </summary>
    private static SolidColorBrush Cor(byte r, byte g, byte b)
    {
        var pincel = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        pincel.Freeze();
        return pincel;
    }

    /// <summary>
    /// Holds one card's controls together with its current situation, detail and Resolver action.
    /// Definir writes the mutable part; Itens, AtualizarResumo and the Resolver click handler read
    /// it.
    /// </summary>
    private sealed class Passo
    {
        public required int Numero { get; init; }
        public required string Nome { get; init; }
        public required Border Cartao { get; init; }
        public required Border Selo { get; init; }
        public required TextBlock TxtSelo { get; init; }
        public required TextBlock IconeSelo { get; init; }
        public required TextBlock TxtDetalhe { get; init; }
        public required StackPanel Extra { get; init; }
        public required Button BtnResolver { get; init; }
        public SituacaoDiagnostico Situacao { get; set; }
        public string Detalhe { get; set; } = "";
        public Action? AoResolver { get; set; }
    }
}
