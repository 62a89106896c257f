/*
 * Sets up the operator window for the active event and the shared machine settings. The
 * constructor binds panels to the shared config, fills combos, runs the setup helpers, starts a
 * one-second status timer and attaches every button handler. Per-event edits go through
 * AlterarEvento, which changes the active event's config and then rebinds the event panels. Saving
 * happens once: Voltar, camera positioning and update install set _jaSalvou so Closing skips its
 * own save. Closed stops the timer, drops the update and licence subscriptions and, if
 * _fecharPrograma was set, closes the main window too.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cabine.App.Camera;
using Cabine.App.Infra;
using Cabine.Core.Camera;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace Cabine.App.Operador;

/// <summary>Painel do operador: cadastro do evento, diagnóstico do equipamento e calibração.</summary>
public partial class JanelaOperador : Window
{
    /// <summary>
    /// Read through the context on every access, so it always reflects the config object the
    /// context currently holds rather than a copy taken at construction.
    /// </summary>
    private ConfigCabine Config => _contexto.Config;
    private List<AjusteCamera> _ajustes = [];
    private IReadOnlyList<DescricaoAjuste> _ajustesPtp = [];
    private DateTime _ultimoQuadroPainel = DateTime.MinValue;
    private (DateTime Em, string Camera, bool? Vertical) _corteTirinhaConferido = (DateTime.MinValue, null, null);

    /// <summary>
    /// Captured once when the window is created, so installing the people AI while the panel is
    /// open does not change this field.
    /// </summary>
    private readonly bool _iaPessoasNoComputador = ContextoCabine.IaPessoasInstalada;

    private readonly List<ItemArteNova> _artesNovas = [];
    /// <summary>
    /// Ticks every 350 ms once started; nothing in the constructor starts it.
    /// </summary>
    private readonly DispatcherTimer _timerPreviaTelaVerde = new() { Interval = TimeSpan.FromMilliseconds(350) };

    public JanelaOperador(ContextoCabine contexto, MainWindow principal, bool boasVindas = false)
    {
        _contexto = contexto;
        _principal = principal;
        // Must run before any named control below is used, since the XAML creates them.
        InitializeComponent();
        IniciarAjusteATela();
        // These panels bind to the machine-wide config, while the event panels are bound
        // separately in LigarPaineisDoEvento.
        PainelCamera.DataContext = Config;
        PainelCabine.DataContext = Config;
        PainelEspelho.DataContext = Config;
        PainelEntregaGeral.DataContext = Config;
        GradePapel.DataContext = Config.Papel;
        // One display name per enum value, in the order Enum.GetValues returns them.
        CmbTipoExemplo.ItemsSource = Enum.GetValues<TipoExemplo>().Select(FotosExemplo.Nome).ToList();
        CmbFiltro.ItemsSource = Enum.GetValues<FiltroFoto>().Select(FiltrosFoto.Nome).ToList();
        CmbFundoFoto.ItemsSource = NomesFundos;
        PreencherCombos();
        IniciarCadastroPainel();
        IniciarEntregaEDiagnostico();
        AtualizarEventos();
        AtualizarCalibracao();
        IniciarCombosEvento();
        TxtVersao.Text = $"Versão {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}. Dados em {_contexto.PastaDados}.";
        IniciarAbaCamera();
        IniciarAbaEspelho();
        IniciarEquipamento();
        IniciarExcluirEvento();
        IniciarDuplicarEvento();
        IniciarSenhaGaleria();

        // When at least one local address exists, the first one is shown, with the running
        // server's port or, if there is no server, Config.PortaServidor. Any AvisoPortaQr warning
        // is appended on its own line.
        var enderecosLocais = Compartilhar.ServidorFotos.EnderecosLocais();
        _temRedeLocal = enderecosLocais.Count > 0;
        TxtEnderecoLocal.Text = (enderecosLocais.Count > 0
                ? $"Endereço deste equipamento na rede: http://{enderecosLocais[0]}:{_contexto.ServidorFotos?.Porta ?? Config.PortaServidor} (o QR code usa este endereço)."
                : "Este equipamento não está em nenhuma rede agora: ligue o roteador ou o hotspot para o QR code funcionar.") +
            (AvisoPortaQr() is { } aviso ? Environment.NewLine + aviso : "");

        // Hidden when AvisoPastaEventos returns null, because the text then becomes empty and its
        // length is zero.
        TxtAvisoPastaEventos.Text = AvisoPastaEventos() ?? "";
        TxtAvisoPastaEventos.Visibility = TxtAvisoPastaEventos.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        IniciarPerfisDnp();
        // Runs on this window's dispatcher at Background priority, so AtualizarSituacao can touch
        // controls directly. The call further down fills the status at once instead of after the
        // first tick.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => AtualizarSituacao(), Dispatcher);
        _timer.Start();

        BtnVoltar.Click += (_, _) => SalvarEFechar();
        // SelectionChanged bubbles up from nested selectors such as combo boxes inside a tab.
        // Without the Source check, changing a combo would also scroll its tab into view.
        Abas.SelectionChanged += (_, e) => { if (e.Source == Abas && Abas.SelectedItem is TabItem aba) aba.BringIntoView(); };
        IniciarAbaEventos();
        IniciarLinkMarca();
        IniciarGabaritos();
        IniciarTelaVerde();
        AtualizarSituacao();
        // Aberto sem evento em uso (primeiro uso): a aba Eventos recebe o operador.
        if (boasVindas)
            TxtStatusGeral.Text = "Boas-vindas! Comece pelo evento: dê um nome, escolha as artes e toque em Criar agora.";

        BtnPastaVideos.Click += (_, _) => EscolherPastaVideos();
        BtnLimparVideos.Click += (_, _) => AlterarEvento(c => c.PastaVideosContagem = null);

        BtnPastaFotosExemplo.Click += (_, _) =>
        {
            var dialogo = new Microsoft.Win32.OpenFolderDialog { Title = "Pasta com fotos de exemplo" };
            // ShowDialog returns a nullable bool, and the folder is applied only on an explicit
            // true; cancelling leaves the event unchanged.
            if (dialogo.ShowDialog(this) == true)
                AlterarEvento(c => c.PastaFotosExemplo = dialogo.FolderName);
        };
        BtnLimparFotosExemplo.Click += (_, _) => AlterarEvento(c => c.PastaFotosExemplo = null);

        BtnImagemFundoFoto.Click += (_, _) => ImportarFundo();
        BtnFundosProntos.Click += (_, _) => EscolherFundosProntos();
        BtnCatalogoFundos.Click += (_, _) => SalvarCatalogoFundos();
        BtnGuiaAtalhos.Click += (_, _) => AbrirGuiaAtalhos();
        BtnTestarEfeitos.Click += (_, _) => TestarEfeitos();

        TxtIaAusente.Visibility = ContextoCabine.IaPessoasInstalada ? Visibility.Collapsed : Visibility.Visible;

        BtnEditarTelas.Click += (_, _) => AbrirEditorTelas();

        BtnImagemFundo.Click += (_, _) => EscolherImagemFundo();
        BtnSemFundo.Click += (_, _) => AlterarEvento(c => c.ImagemFundo = null);

        BtnSemSorria.Click += (_, _) => AlterarEvento(c => c.ImagemSorria = null);
        BtnImagemSorria.Click += (_, _) => CopiarImagemDoEvento("sorria", nome => AlterarEvento(c => c.ImagemSorria = nome));

        // Each colour button passes a getter, a setter and a fixed colour to EscolherCor; only the
        // active event's config is read or written.
        BtnCorFundo.Click += (_, _) => EscolherCor(c => c.CorFundo, (c, cor) => c.CorFundo = cor, Color.FromRgb((byte)0x1B, (byte)0x23, (byte)0x50));
        BtnCorDestaque.Click += (_, _) => EscolherCor(c => c.CorDestaque, (c, cor) => c.CorDestaque = cor, Color.FromRgb((byte)0x29, (byte)0xB2, (byte)0xA0));
        // The countdown colour getter falls back to CorDestaque when CorContagem is blank or
        // whitespace. BtnSemCorContagem sets it back to null so that fallback applies again.
        BtnCorContagem.Click += (_, _) => EscolherCor(c => string.IsNullOrWhiteSpace(c.CorContagem) ? c.CorDestaque : c.CorContagem, (c, cor) => c.CorContagem = cor, Color.FromRgb((byte)0x29, (byte)0xB2, (byte)0xA0));
        BtnSemCorContagem.Click += (_, _) => AlterarEvento(c => c.CorContagem = null);
        BtnZerarContador.Click += (_, _) => ZerarContador();

        BtnLerExposicao.Click += async (_, _) => await LerExposicaoAsync();
        BtnFotoTeste.Click += async (_, _) => await FotoTesteAsync();
        BtnTestePolaroid.Click += (_, _) => PaginaDeTeste(FormatoArte.Polaroid);
        BtnTesteTirinha.Click += (_, _) =>
        {
            // The strip test page prints first, and only then is the operator asked about the cut.
            PaginaDeTeste(FormatoArte.Tirinha);
            PerguntarCorteTirinha();
        };
        BtnDiagnostico.Click += async (_, _) =>
        {
            TxtDiagnostico.Text = "Conferindo…";
            // The printer name is read here on the UI thread, before the work moves to another
            // thread.
            var preferida = Config.Impressora;
            TxtDiagnostico.Text = await Task.Run(() =>
            {
                var resultado = "";
                // Diagnosticar runs on its own thread set to a single-threaded apartment, which
                // thread-pool threads are not. Task.Run keeps the window responsive while Join
                // waits.
                var t = new Thread(() => resultado = Cabine.App.Impressao.ServicoImpressao.Diagnosticar(preferida));
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                // After 15 seconds without an answer, the timeout text is shown instead of the
                // result.
                return t.Join(TimeSpan.FromSeconds(15)) ? resultado : "A impressora não respondeu em 15 segundos.";
            });
        };

        BtnPastaEdsdk.Click += (_, _) => EscolherPasta(p => Config.PastaEdsdk = p, PainelCamera);
        BtnPastaEventos.Click += (_, _) => EscolherPasta(p => Config.PastaEventos = p, PainelCabine);
        BtnAbrirLogs.Click += (_, _) => Sistema.AbrirPasta(Log.Pasta);

        MostrarAtualizacao();
        // The delegate is kept in a field so Closed can unsubscribe the same instance. BeginInvoke
        // moves MostrarAtualizacao onto this window's dispatcher whichever thread raises Mudou.
        _aoMudarAtualizacao = () => Dispatcher.BeginInvoke(MostrarAtualizacao);
        _contexto.Atualizacao.Mudou += _aoMudarAtualizacao;
        BtnVerificarAtualizacao.Click += async (_, _) =>
        {
            // The button stays disabled until the check finishes, so clicks cannot start
            // overlapping checks.
            BtnVerificarAtualizacao.IsEnabled = false;
            TxtAtualizacao.Text = "Verificando…";
            await _contexto.Atualizacao.VerificarAsync(true);
            BtnVerificarAtualizacao.IsEnabled = true;
            MostrarAtualizacao();
        };
        BtnInstalarAtualizacao.Click += (_, _) =>
        {
            if (MessageBox.Show(this,
                    "Instalar a versão " + _contexto.Atualizacao.VersaoNova +
                    " agora? O programa fecha e reabre sozinho em cerca de um minuto. " +
                    "Não faça isso com convidados usando a cabine.",
                    "Atualização", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // A failed save is only logged; the installation still goes ahead.
            try { SalvarTudo(); }
            catch (Exception ex) { Log.Erro("Falha ao salvar antes de instalar a atualização.", ex); }
            // On success, _fecharPrograma makes Closed shut the main window as well, and _jaSalvou
            // stops Closing from saving a second time.
            if (_contexto.Atualizacao.Instalar())
            {
                // A instalação já mandou o instalador ser executado: fecha pra ele atualizar
                // os arquivos em paz e reabre o programa sozinho.
                _fecharPrograma = true;
                _jaSalvou = true;
                Close();
            }
            else
            {
                // A instalação falhou: o evento continua aberto e o operador é avisado do motivo.
                ReligarAoEventoRelido();
                // A warning appears only when ErroInstalacao has text; otherwise the panel just
                // refreshes the update status.
                if (!string.IsNullOrWhiteSpace(_contexto.Atualizacao.ErroInstalacao))
                    MessageBox.Show(this, _contexto.Atualizacao.ErroInstalacao, "Atualização",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                MostrarAtualizacao();
            }
        };

        MostrarConta();
        _aoMudarLicenca = () => Dispatcher.BeginInvoke(MostrarConta);
        _contexto.Licenca.Mudou += _aoMudarLicenca;
        BtnEntrarConta.Click += async (_, _) => await EntrarContaAsync();
        BtnVerificarNovamente.Click += async (_, _) => await EntrarContaAsync();
        BtnAtualizarAparelhos.Click += async (_, _) => await CarregarAparelhosAsync();
        _entrarDeNovo = EntrarContaAsync;
        // The device list loads only when a licence token is saved. The task is not awaited, so
        // the constructor does not wait for it.
        if (!string.IsNullOrWhiteSpace(Config.LicencaToken))
            _ = CarregarAparelhosAsync();
        BtnSairConta.Click += async (_, _) =>
        {
            if (MessageBox.Show(this,
                    "Desconectar a conta deste computador? As próximas fotos saem com marca d'água até entrar de novo.",
                    "Conta IxtaLia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Only the message from LiberarAsync is used; it is shown in the status bar after the
            // device list is cleared.
            var (_, mensagem) = await _contexto.Licenca.LiberarAsync();
            MostrarConta();
            ListaAparelhosConta.Children.Clear();
            TxtStatusGeral.Text = mensagem;
        };

        // PasswordBox.Password is not a bindable property, so it is copied in here and synced back
        // by hand on every change.
        TxtChaveNuvem.Password = Config.ChaveNuvem ?? "";
        TxtChaveNuvem.PasswordChanged += (_, _) =>
            Config.ChaveNuvem = string.IsNullOrWhiteSpace(TxtChaveNuvem.Password) ? null : TxtChaveNuvem.Password.Trim();
        BtnTestarNuvem.Click += async (_, _) =>
        {
            // The button is disabled during the test, and the result text turns TextoOk or
            // TextoErro depending on the returned flag.
            BtnTestarNuvem.IsEnabled = false;
            TxtStatusNuvem.Text = "Testando…";
            var (ok, msg) = await _contexto.Nuvem.TestarAsync();
            TxtStatusNuvem.Text = msg;
            TxtStatusNuvem.Foreground = ok ? TextoOk : TextoErro;
            BtnTestarNuvem.IsEnabled = true;
        };
        BtnCopiarGaleria.Click += (_, _) =>
        {
            // Only text starting with "http" is copied, so status or placeholder text in the link
            // box never reaches the clipboard.
            if (!string.IsNullOrEmpty(TxtLinkGaleria.Text) && TxtLinkGaleria.Text.StartsWith("http"))
            {
                System.Windows.Clipboard.SetText(TxtLinkGaleria.Text);
                TxtStatusGeral.Text = "Link da galeria copiado. Cole no WhatsApp do cliente.";
            }
        };
        BtnAbrirGaleria.Click += (_, _) =>
        {
            if (TxtLinkGaleria.Text.StartsWith("http"))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(TxtLinkGaleria.Text) { UseShellExecute = true });
        };
        BtnPainelWebGaleria.Click += (_, _) => AbrirPainelWeb();
        BtnPainelWebConta.Click += (_, _) => AbrirPainelWeb();
        // Os três dão no mesmo lugar: a página de preços.
        BtnAssinarPlano.Click += (_, _) => AbrirPrecos();
        BtnVerPlanos.Click += (_, _) => AbrirPrecos();
        BtnRenovarAssinatura.Click += (_, _) => AbrirPrecos();
        BtnTestarGratis.Click += (_, _) => AbrirNoNavegador(_contexto.Licenca.EnderecoTesteGratis,
            "Página do teste grátis");

        // Rodapé: sair e bloquear aparecem em todas as abas, sem mudar de tela.
        BtnSairRodape.Click += (_, _) => FecharPrograma();
        BtnBloquearRodape.Click += (_, _) => BloquearCabine();
        BtnPosicionarCamera.Click += (_, _) =>
        {
            // Saves first, then tells the main window to open camera framing when it regains
            // control, and marks the save done so Closing does not repeat it.
            SalvarTudo();
            _principal.EnquadrarAoVoltar = true;
            _jaSalvou = true;
            Close();
        };
        // Shows the unlock time as 24-hour HH:mm, or nothing when LiberarEm is null.
        TxtLiberarAs.Text = Config.Bloqueio.LiberarEm?.ToString("HH:mm") ?? "";
        IniciarSegurancaSoNumeros();

        CmbImpressora.SelectionChanged += (_, _) =>
        {
            // Index 0, or no selection at -1, stores null for the printer, so only entries from
            // index 1 on are saved as names. Calibration and DNP profiles are refreshed for the
            // new choice.
            Config.Impressora = CmbImpressora.SelectedIndex <= 0 ? null : CmbImpressora.SelectedItem as string;
            AtualizarCalibracao();
            AtualizarPerfisDnp();
        };

        Closing += (_, _) =>
        {
            // Não salva duas vezes: o botão Voltar já grava e depois fecha.
            if (_jaSalvou || MainWindow.AutoTeste != null) return;
            // Errors are logged and swallowed so the window still closes.
            try { SalvarTudo(); } catch (Exception ex) { Log.Erro("Falha ao salvar ao fechar o painel.", ex); }
        };
        Closed += (_, _) =>
        {
            // Stopping the timer keeps AtualizarSituacao from running against a closed window.
            // Unsubscribing keeps the long-lived context from holding this window alive.
            _timer.Stop();
            if (_aoMudarAtualizacao != null)
                _contexto.Atualizacao.Mudou -= _aoMudarAtualizacao;
            if (_aoMudarLicenca != null)
                _contexto.Licenca.Mudou -= _aoMudarLicenca;
            // Se algum fluxo pediu para fechar o programa, fecha também a janela principal.
            if (_fecharPrograma)
                _principal.Dispatcher.BeginInvoke(_principal.FecharPrograma);
        };
    }

    /// <summary>Aplica uma alteração na configuração do evento ativo e religa os painéis.</summary>
    private void AlterarEvento(Action<ConfigEvento> alteracao)
    {
        // With no active event, the change is silently ignored and nothing is rebound.
        if (_contexto.Evento == null) return;
        // The change is applied first, so the rebinding, poses and mirror warnings that follow all
        // see the new values.
        alteracao(_contexto.Evento.Config);
        LigarPaineisDoEvento(_contexto.Evento);
        PreencherPoses();
        AtualizarAvisosEspelho();
    }

    private void LigarPaineisDoEvento(Evento? evento)
    {
        var config = evento?.Config;
        // Clearing before reassigning forces every binding to re-read the config, even when it is
        // the same object, because assigning an equal DataContext raises no change.
        PainelConfigEvento.DataContext = null;
        PainelConfigEvento.DataContext = config;
        PainelMarca.DataContext = null;
        PainelMarca.DataContext = config;
        PainelEfeitos.DataContext = null;
        PainelEfeitos.DataContext = config;
        PainelImpressaoEvento.DataContext = null;
        PainelImpressaoEvento.DataContext = config;
        BlocoDigitalEvento.DataContext = null;
        BlocoDigitalEvento.DataContext = config;
        MostrarSenhaGaleria(config);
        // With no event, the event tabs and blocks are disabled and the no-event notice on the
        // effects panel is shown.
        AbaConfigEvento.IsEnabled = evento != null;
        AbaMarca.IsEnabled = evento != null;
        PainelImpressaoEvento.IsEnabled = evento != null;
        BlocoDigitalEvento.IsEnabled = evento != null;
        BlocoIaFundo.IsEnabled = evento != null;
        BlocoFiltros.IsEnabled = evento != null;
        TxtEfeitosSemEvento.Visibility = evento == null ? Visibility.Visible : Visibility.Collapsed;
        AtualizarCadastroPainel(evento);
        MostrarTipoEntrega(evento);
        // A proposta feita para o link de marca de outro evento não vale aqui.
        if (_propostaMarca != null && _propostaMarca.Codigo != evento?.Config.LinkMarca?.Codigo)
            _propostaMarca = null;
        MostrarLinkMarca();
    }

    /// <summary>
    /// Marca o tipo de entrega do evento na aba Impressão (sem gravar) e diz o que ele deixa de fora.
    /// </summary>
    private void MostrarTipoEntrega(Evento? evento)
    {
        var tipo = evento?.Config.TipoEntrega ?? TipoEntrega.Completa;
        _preenchendoEntrega = true;
        try
        {
            RbEntregaDigital.IsChecked = evento is not null && tipo == TipoEntrega.SoDigital;
            RbEntregaAmbas.IsChecked = evento is not null && tipo == TipoEntrega.Completa;
            RbEntregaImpressa.IsChecked = evento is not null && tipo == TipoEntrega.SoImpressa;
        }
        finally { _preenchendoEntrega = false; }
        TxtTipoEntregaAviso.Text = tipo switch
        {
            TipoEntrega.SoDigital => "Só digital: sem impressora e sem aviso de papel. O convidado recebe pelo QR code e pelo e-mail.",
            TipoEntrega.SoImpressa => "Só impressa: sem QR code nem e-mail na tela final.",
            _ => "",
        };
        TxtTipoEntregaAviso.Visibility = TxtTipoEntregaAviso.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Escolhe a pasta dos vídeos de contagem do evento ativo.</summary>
    private void EscolherPastaVideos()
    {
        var dialogo = new Microsoft.Win32.OpenFolderDialog { Title = "Pasta com os vídeos de contagem" };
        // Same pattern as the sample photos folder: only a confirmed choice changes the event.
        if (dialogo.ShowDialog(this) == true)
            AlterarEvento(c => c.PastaVideosContagem = dialogo.FolderName);
    }
}
