/*
 * Builds the operator window's whole visual tree in code. InitializeComponent creates each control
 * with small factory helpers, attaches it to its parent through Por, and stores it in an internal
 * field so the rest of the partial class can reach it. A DockPanel root holds a footer bar docked
 * at the bottom and a TabControl that fills the remaining space. Each tab's content is a scrolling
 * vertical stack made by NovaAba. The using aliases make names such as Button, Image and ComboBox
 * resolve to the WPF types rather than the Windows Forms ones. InitializeComponent must run before
 * any field is read, and it finishes by setting the window's Content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using RadioButton = System.Windows.Controls.RadioButton;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;

namespace Cabine.App.Operador;

public partial class JanelaOperador : Window
{
    /// <summary>
    /// Every control field here is assigned only in InitializeComponent and is null until it runs.
    /// The footer fields come first, followed by each tab's fields in on-screen order.
    /// </summary>
    internal Button BtnSairRodape;
    internal Button BtnBloquearRodape;
    /// <summary>
    /// This is the Content of BtnBloquearRodape, kept as a field so the button's label can be
    /// changed without replacing its content.
    /// </summary>
    internal TextBlock TxtBloquearRodape;
    internal Button BtnVoltar;
    internal TextBlock TxtStatusGeral;
    internal TabControl Abas;
    internal TabItem AbaEventos;
    internal Border CartaoEventoAtivo;
    internal Button BtnAbrirPastaEvento;
    internal Ellipse BolaEventoAtivo;
    internal TextBlock IconeEventoAtivo;
    internal TextBlock TxtEventoAtivo;
    internal TextBlock TxtEventoAtivoDetalhe;
    internal WrapPanel EscolhaEquipamentoAtivo;
    /// <summary>
    /// The three equipment options share the group EquipamentoAtivo, so checking one unchecks the
    /// other two.
    /// </summary>
    internal RadioButton RbAtivoCabine;
    internal RadioButton RbAtivoTotem;
    internal RadioButton RbAtivoEspelho;
    internal Button BtnMostrarNovoEvento;
    internal ListBox ListaEventos;
    internal Button BtnAtivarEvento;
    internal Button BtnDuplicarEvento;
    internal Button BtnExcluirEvento;
    /// <summary>
    /// Starts collapsed, and nothing in InitializeComponent makes it visible.
    /// </summary>
    internal StackPanel PainelNovoEvento;
    internal TextBox TxtNomeNovoEvento;
    internal ComboBox CmbCopiarDe;
    internal RadioButton RbNovoCabine;
    internal RadioButton RbNovoTotem;
    internal RadioButton RbNovoEspelho;
    internal Button BtnEscolherArtesNovo;
    internal Button BtnLimparArtesNovo;
    internal Button BtnGabaritosPdfNovo;
    internal Button BtnGabaritosZipNovo;
    /// <summary>
    /// Shows each chosen file's name and analysis; ListaArtes renders each item with the preview,
    /// the switch and the row of buttons from ModeloArte.
    /// </summary>
    internal ItemsControl ListaArtesNovas;
    internal CheckBox ChkMontarNoEditor;
    internal ComboBox CmbTemposNovo;
    internal TextBlock TxtAvisoTemposNovo;
    internal RadioButton RbNovoEntregaDigital;
    internal RadioButton RbNovoEntregaAmbas;
    internal RadioButton RbNovoEntregaImpressa;
    internal Border PassoImpressaoNovo;
    internal ComboBox CmbImpressaoNovo;
    internal TextBlock TxtImpressoraNovo;
    internal Border PassoEntregaNovo;
    internal TextBlock TxtTituloEntregaNovo;
    internal CheckBox ChkQrNovo;
    internal CheckBox ChkGaleriaNovo;
    internal TextBlock TxtDicaGaleriaNovo;
    internal Button BtnCriarEvento;
    internal Button BtnFecharNovoEvento;
    internal TextBlock TxtMensagensEvento;
    internal Button BtnDiagnosticoEventos;
    internal StackPanel ListaConferencia;
    internal ItemsControl ListaArtes;
    internal Button BtnAdicionarArte;
    internal Button BtnCriarLayout;
    internal Button BtnGabaritosPdf;
    internal Button BtnGabaritosZip;
    internal TabItem AbaConfigEvento;
    internal StackPanel PainelConfigEvento;
    internal WrapPanel PainelPoses;
    internal Button BtnLimparVideos;
    internal Button BtnPastaVideos;
    internal ComboBox CmbTipoExemplo;
    internal Button BtnLimparFotosExemplo;
    internal Button BtnPastaFotosExemplo;
    internal StackPanel PainelAnimacoesEvento;
    internal TextBlock TxtAnimacoesEvento;
    internal ItemsControl ListaAnimacoesEvento;
    internal TextBox TxtTermoEvento;
    internal StackPanel PainelCadastroEvento;
    internal CheckBox ChkCadastroLigado;
    internal ComboBox CmbMomentoCadastro;
    internal StackPanel ListaPerguntasCadastro;
    internal Button BtnAdicionarPergunta;
    internal TextBox TxtOrganizadorCadastro;
    internal TextBlock TxtExemploAceite;
    internal TextBox TxtAvisoCadastroEvento;
    internal TextBlock TxtTotalCadastros;
    internal Button BtnAbrirCadastros;
    internal Button BtnCopiarCadastros;
    internal Button BtnApagarCadastros;
    internal TabItem AbaMarca;
    internal StackPanel PainelMarca;
    internal TextBlock TxtLinkMarcaSituacao;
    internal TextBox TxtLinkMarca;
    internal Button BtnVerLinkMarca;
    internal Button BtnCriarLinkMarca;
    internal Button BtnCopiarLinkMarca;
    internal Button BtnWhatsLinkMarca;
    internal Button BtnAbrirLinkMarca;
    internal Button BtnConferirLinkMarca;
    internal Button BtnApagarLinkMarca;
    internal TextBlock TxtLinkMarcaDica;
    internal Button BtnEditarTelas;
    internal Button BtnSemSorria;
    internal Button BtnImagemSorria;
    internal Button BtnSemFundo;
    internal Button BtnImagemFundo;
    internal Button BtnCorFundo;
    internal Button BtnCorDestaque;
    internal Button BtnSemCorContagem;
    internal Button BtnCorContagem;
    internal ItemsControl ListaTextos;
    internal TabItem AbaEfeitos;
    internal StackPanel PainelEfeitos;
    internal TextBlock TxtEfeitosSemEvento;
    internal StackPanel BlocoIaFundo;
    internal TextBlock TxtIaAusente;
    internal ComboBox CmbFundoFoto;
    internal StackPanel BlocoImagemFundoFoto;
    internal TextBlock TxtFundosEvento;
    internal WrapPanel ListaFundosEvento;
    internal Button BtnFundosProntos;
    internal Button BtnImagemFundoFoto;
    internal Button BtnCatalogoFundos;
    internal StackPanel BlocoTelaVerde;
    internal TextBlock TxtTelaVerdeSemImagem;
    internal ComboBox CmbCorTelaVerde;
    internal Border AmostraCorTelaVerde;
    /// <summary>
    /// Both this slider and SldSuavidadeTelaVerde range from 0 to 100, with no step or tick
    /// settings.
    /// </summary>
    internal Slider SldSensibilidadeTelaVerde;
    internal Slider SldSuavidadeTelaVerde;
    internal CheckBox ChkReflexoTelaVerde;
    internal CheckBox ChkTelaVerdeComIa;
    internal TextBlock TxtTelaVerdeAntes;
    internal Image ImgTelaVerdeAntes;
    internal TextBlock TxtTelaVerdeDepois;
    internal Image ImgTelaVerdeDepois;
    internal TextBlock TxtStatusTelaVerde;
    internal Button BtnFotoTesteTelaVerde;
    internal StackPanel BlocoFiltros;
    internal ComboBox CmbFiltro;
    internal Button BtnTestarEfeitos;
    internal TabItem AbaImpressao;
    internal StackPanel PainelImpressaoEvento;
    internal RadioButton RbEntregaDigital;
    internal RadioButton RbEntregaAmbas;
    internal RadioButton RbEntregaImpressa;
    internal TextBlock TxtTipoEntregaAviso;
    internal StackPanel BlocoImpressaoEvento;
    internal TextBlock TxtContadores;
    internal Button BtnZerarContador;
    internal TabItem AbaCompartilhar;
    internal StackPanel BlocoDigitalEvento;
    internal TextBox TxtSenhaGaleria;
    internal TextBlock TxtAvisoSenhaGaleria;
    internal Button BtnCopiarGaleria;
    internal Button BtnAbrirGaleria;
    /// <summary>
    /// Set read-only, so the operator can select and copy the link but not edit it.
    /// </summary>
    internal TextBox TxtLinkGaleria;
    internal Button BtnPainelWebGaleria;
    internal TextBlock TxtFilaEmails;
    internal StackPanel PainelEntregaGeral;
    internal PasswordBox TxtChaveNuvem;
    internal Button BtnTestarNuvem;
    internal TextBlock TxtStatusNuvem;
    internal TextBlock TxtEnderecoLocal;
    internal Button BtnSimularQueda;
    internal Button BtnPararSimulacao;
    internal TextBlock TxtSimulacao;
    internal TabItem AbaCamera;
    internal StackPanel PainelCamera;
    internal ItemsControl ListaAssistente;
    internal Grid GradeCamera;
    /// <summary>
    /// The settings column is fixed at 320 pixels beside a star-sized column holding the live
    /// image. It is kept as a field so its width can be read or changed.
    /// </summary>
    internal ColumnDefinition ColunaAjustes;
    internal TextBlock TxtSemImagem;
    internal Image ImgAoVivo;
    internal Button BtnFotoTeste;
    internal Button BtnPosicionarCamera;
    internal Image ImgFotoTeste;
    internal StackPanel PainelAjustesFoto;
    internal TextBlock TxtModoCamera;
    /// <summary>
    /// Two columns, the name and its combo box; the rows are added per setting.
    /// </summary>
    internal Grid GradeAjustes;
    internal Button BtnRecarregarAjustes;
    internal ComboBox CmbTipoCamera;
    internal TextBlock TxtDicaPtp;
    internal StackPanel PainelWebcam;
    internal ComboBox CmbWebcam;
    internal TextBlock TxtDicaWebcam;
    internal ComboBox CmbResolucaoWebcam;
    internal ComboBox CmbFrequenciaWebcam;
    internal StackPanel PainelCanon;
    internal Button BtnPastaEdsdk;
    internal TextBlock TxtEdsdk;
    internal ComboBox CmbRotacaoCamera;
    internal StackPanel PainelCanonDisparo;
    internal CheckBox ChkAjusteFlash;
    internal Button BtnLerExposicao;
    internal TextBlock TxtExposicao;
    internal ComboBox CmbIsoLiveView;
    internal ComboBox CmbTvLiveView;
    internal TabItem AbaImpressora;
    internal TextBlock TxtStatusImpressora;
    internal TextBlock TxtModeloImpressora;
    internal TextBlock TxtDicaImpressora;
    internal ComboBox CmbImpressora;
    internal Button BtnPerfilTirinha;
    internal TextBlock TxtPerfilTirinha;
    internal Button BtnPerfilPadrao;
    internal TextBlock TxtPerfilPadrao;
    internal Button BtnLimparPerfis;
    internal TextBlock TxtPapel;
    internal Grid GradePapel;
    internal Button BtnPapelTrocado;
    internal Button BtnLerDnp;
    internal Grid GradeCalibracao;
    internal Button BtnTestePolaroid;
    internal Button BtnTesteTirinha;
    internal Button BtnDiagnostico;
    internal TextBlock TxtDiagnostico;
    internal TabItem AbaEspelho;
    internal StackPanel PainelEspelho;
    /// <summary>
    /// Holds a fixed warning text inside a light-yellow border.
    /// </summary>
    internal Border AvisoEspelhoDeitado;
    internal TextBlock TxtBibliotecaAnimacoes;
    internal Button BtnImportarAnimacoesZip;
    internal Button BtnImportarAnimacoesPasta;
    internal Button BtnAbrirPastaAnimacoes;
    internal TextBlock TxtDicaPastaAnimacoes;
    internal Grid GradeEtapasExterna;
    /// <summary>
    /// Nested inside GradeEtapasExterna. Its four auto-height rows are added one at a time by
    /// LinhaDaGrade.
    /// </summary>
    internal Grid GradeEtapas;
    internal ComboBox CmbAnimInicial;
    internal Button BtnVerInicial;
    internal Button BtnEscolherInicial;
    internal TextBlock TxtAnimAntes;
    internal Button BtnVerAntes;
    internal CheckBox ChkAnimDepois;
    internal Button BtnVerDepois;
    internal ComboBox CmbAnimProcessando;
    internal Button BtnVerProcessando;
    internal Button BtnEscolherProcessando;
    internal ComboBox CmbAnimFim;
    internal Button BtnVerFim;
    internal Button BtnEscolherFim;
    internal StackPanel PreviaEtapas;
    internal TextBlock TxtPreviaAnimacao;
    internal MediaElement PreviaAnimacao;
    internal TextBlock TxtNomePrevia;
    internal Button BtnEncaixarAnimacoes;
    internal TabItem AbaEquipamento;
    /// <summary>
    /// The panel of the Equipamento tab.
    /// </summary>
    internal StackPanel PainelCabine;
    internal TextBlock TxtSituacaoLicenca;
    internal WrapPanel BlocoTesteGratis;
    internal TextBlock TxtTesteGratis;
    internal Button BtnAssinarPlano;
    internal StackPanel BlocoEntrarConta;
    internal TextBox TxtEmailConta;
    internal PasswordBox TxtSenhaConta;
    internal Button BtnEntrarConta;
    internal StackPanel BlocoLimiteComputadores;
    internal StackPanel ListaAparelhosLimite;
    internal Button BtnVerificarNovamente;
    internal Button BtnTestarGratis;
    internal Button BtnVerPlanos;
    internal StackPanel BlocoContaConectada;
    internal TextBlock TxtContaConectada;
    internal Button BtnSairConta;
    internal Button BtnRenovarAssinatura;
    internal StackPanel ListaAparelhosConta;
    internal Button BtnAtualizarAparelhos;
    internal Button BtnPainelWebConta;
    internal Button BtnDiagnosticoEquipamento;
    internal Button BtnOQueFazerEquipamento;
    internal ComboBox CmbMonitor;
    internal ComboBox CmbRotacaoTela;
    internal Button BtnGuiaAtalhos;
    internal TextBox TxtSenhaBloqueio;
    internal TextBox TxtLiberarAs;
    /// <summary>
    /// The PIN entry shares one horizontal row with BtnMostrarPin and TxtPinVisivel.
    /// </summary>
    internal PasswordBox TxtPin;
    internal Button BtnMostrarPin;
    internal TextBlock TxtPinVisivel;
    internal TextBlock TxtSemPin;
    internal CheckBox ChkIniciarWindows;
    internal Button BtnPastaEventos;
    internal TextBlock TxtAvisoPastaEventos;
    internal Button BtnAbrirLogs;
    internal TextBlock TxtAtualizacao;
    internal Button BtnVerificarAtualizacao;
    internal Button BtnInstalarAtualizacao;
    internal TextBlock TxtVersao;

    /// <summary>
    /// Order matters in several places. The footer is added to the DockPanel before Abas, so Abas,
    /// as the last child, fills the remaining space. Abas must exist before the first NovaAba call,
    /// because that call adds tabs to it. Within each panel, the order of Por calls is the
    /// on-screen order. Three animation check boxes are kept only as locals and share the
    /// AoMudarAnimacoesAtivas click handler, so that handler can tell them apart only by sender.
    /// </summary>
    public void InitializeComponent()
    {
        // As cores e os estilos que o painel procura pelo nome (FindResource); as janelas que ele
        // abre juntam estes recursos aos delas.
        Resources["Indigo"] = AjudaPainel.Indigo;
        Resources["Turquesa"] = AjudaPainel.Turquesa;
        Resources["TurquesaMedia"] = AjudaPainel.Turquesa;
        Resources["TurquesaForte"] = AjudaPainel.TurquesaForte;
        Resources["TextoFraco"] = AjudaPainel.Fraco;
        Resources["Borda"] = AjudaPainel.Borda;
        Resources["BordaSuave"] = AjudaPainel.BordaSuave;
        Resources["Icones"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        Resources["Rotulo"] = Estilo(typeof(TextBlock), (TextBlock.FontWeightProperty, FontWeights.SemiBold),
            (TextBlock.ForegroundProperty, AjudaPainel.Indigo), (FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center),
            (FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0)));
        Resources["DicaFuncao"] = Estilo(typeof(TextBlock), (TextBlock.FontSizeProperty, 13d),
            (TextBlock.ForegroundProperty, AjudaPainel.Fraco), (TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        Resources["BotaoPerigo"] = Estilo(typeof(Button), (Control.BackgroundProperty, AjudaPainel.Erro),
            (Control.ForegroundProperty, Brushes.White), (Control.PaddingProperty, new Thickness(12, 4, 12, 4)));
        Resources["BotaoPrincipal"] = Estilo(typeof(Button), (Control.BackgroundProperty, AjudaPainel.TurquesaForte),
            (Control.ForegroundProperty, Brushes.White), (Control.FontWeightProperty, FontWeights.Bold), (Control.PaddingProperty, new Thickness(12, 4, 12, 4)));

        var raiz = new DockPanel();

        var rodape = new WrapPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(rodape);
        BtnSairRodape = Por(rodape, Botao("Sair"));
        TxtBloquearRodape = Texto("Bloquear");
        BtnBloquearRodape = Por(rodape, Botao(TxtBloquearRodape));
        BtnVoltar = Por(rodape, Botao("Voltar"));
        TxtStatusGeral = Por(rodape, Texto());

        Abas = new TabControl();
        raiz.Children.Add(Abas);

        // Eventos
        var eventos = NovaAba("Eventos", out AbaEventos);
        var cartao = Pilha();
        CartaoEventoAtivo = Por(eventos, new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Child = cartao });
        BtnAbrirPastaEvento = Por(cartao, Botao("Abrir pasta do evento"));
        var linhaAtivo = Por(cartao, Horizontal());
        BolaEventoAtivo = Por(linhaAtivo, new Ellipse { Width = 12, Height = 12, Fill = Brushes.Gray, Margin = new Thickness(4) });
        IconeEventoAtivo = Por(linhaAtivo, Texto());
        IconeEventoAtivo.SetResourceReference(TextBlock.FontFamilyProperty, "Icones");
        TxtEventoAtivo = Por(linhaAtivo, Texto());
        TxtEventoAtivo.FontWeight = FontWeights.Bold;
        TxtEventoAtivoDetalhe = Por(cartao, Texto());
        EscolhaEquipamentoAtivo = Por(cartao, new WrapPanel());
        RbAtivoCabine = Por(EscolhaEquipamentoAtivo, Opcao("Cabine", "EquipamentoAtivo"));
        RbAtivoTotem = Por(EscolhaEquipamentoAtivo, Opcao("Totem", "EquipamentoAtivo"));
        RbAtivoEspelho = Por(EscolhaEquipamentoAtivo, Opcao("Espelho", "EquipamentoAtivo"));
        BtnMostrarNovoEvento = Por(eventos, Botao("Novo evento"));
        ListaEventos = Por(eventos, new ListBox { Height = 180, Margin = new Thickness(4), ItemTemplate = ModeloTextos("Nome", "Detalhe", "Selo") });
        var acoesEvento = Por(eventos, new WrapPanel());
        BtnAtivarEvento = Por(acoesEvento, Botao("Ativar"));
        BtnDuplicarEvento = Por(acoesEvento, Botao("Duplicar"));
        BtnExcluirEvento = Por(acoesEvento, Botao("Excluir"));

        PainelNovoEvento = Por(eventos, Pilha());
        PainelNovoEvento.Visibility = Visibility.Collapsed;
        Por(PainelNovoEvento, Texto("Nome do evento"));
        TxtNomeNovoEvento = Por(PainelNovoEvento, Campo());
        Por(PainelNovoEvento, Texto("Copiar configurações de"));
        CmbCopiarDe = Por(PainelNovoEvento, Lista());
        var tipoNovo = Por(PainelNovoEvento, new WrapPanel());
        RbNovoCabine = Por(tipoNovo, Opcao("Cabine", "TipoNovo"));
        RbNovoTotem = Por(tipoNovo, Opcao("Totem", "TipoNovo"));
        RbNovoEspelho = Por(tipoNovo, Opcao("Espelho", "TipoNovo"));
        var artesNovo = Por(PainelNovoEvento, new WrapPanel());
        BtnEscolherArtesNovo = Por(artesNovo, Botao("Escolher artes"));
        BtnLimparArtesNovo = Por(artesNovo, Botao("Limpar artes"));
        BtnGabaritosPdfNovo = Por(artesNovo, Botao("Gabaritos em PDF"));
        BtnGabaritosZipNovo = Por(artesNovo, Botao("Gabaritos em ZIP"));
        ListaArtesNovas = Por(PainelNovoEvento, new ItemsControl { Margin = new Thickness(4), ItemTemplate = ModeloTextos("Nome", "Situacao") });
        ChkMontarNoEditor = Por(PainelNovoEvento, Marcar("Montar no editor"));
        CmbTemposNovo = Por(PainelNovoEvento, Lista());
        TxtAvisoTemposNovo = Por(PainelNovoEvento, Texto("No espelho com animações, a foto sai no fim do vídeo de cada contagem."));
        var entregaNovo = Por(PainelNovoEvento, new WrapPanel());
        RbNovoEntregaDigital = Por(entregaNovo, Opcao("Digital", "EntregaNovo"));
        RbNovoEntregaAmbas = Por(entregaNovo, Opcao("Digital e impressa", "EntregaNovo"));
        RbNovoEntregaImpressa = Por(entregaNovo, Opcao("Impressa", "EntregaNovo"));
        var passoImpressao = Pilha();
        PassoImpressaoNovo = Por(PainelNovoEvento, new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(6), Margin = new Thickness(4), Child = passoImpressao });
        CmbImpressaoNovo = Por(passoImpressao, Lista());
        TxtImpressoraNovo = Por(passoImpressao, Texto());
        var passoEntrega = Pilha();
        PassoEntregaNovo = Por(PainelNovoEvento, new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(6), Margin = new Thickness(4), Child = passoEntrega });
        TxtTituloEntregaNovo = Por(passoEntrega, Texto("Entrega no celular"));
        ChkQrNovo = Por(passoEntrega, Marcar("QR code"));
        ChkGaleriaNovo = Por(passoEntrega, Marcar("Galeria"));
        TxtDicaGaleriaNovo = Por(passoEntrega, Texto());
        var fimNovo = Por(PainelNovoEvento, new WrapPanel());
        BtnCriarEvento = Por(fimNovo, Botao("Criar agora"));
        BtnFecharNovoEvento = Por(fimNovo, Botao("Fechar"));

        TxtMensagensEvento = Por(eventos, Texto());
        BtnDiagnosticoEventos = Por(eventos, Botao("Diagnóstico"));
        ListaConferencia = Por(eventos, Pilha());
        ListaArtes = Por(eventos, new ItemsControl { Margin = new Thickness(4), ItemTemplate = ModeloArte() });
        var acoesArtes = Por(eventos, new WrapPanel());
        BtnAdicionarArte = Por(acoesArtes, Botao("Adicionar arte"));
        BtnCriarLayout = Por(acoesArtes, Botao("Criar layout"));
        BtnGabaritosPdf = Por(acoesArtes, Botao("Gabaritos em PDF"));
        BtnGabaritosZip = Por(acoesArtes, Botao("Gabaritos em ZIP"));

        // Configurar evento
        PainelConfigEvento = NovaAba("Configurar evento", out AbaConfigEvento);
        PainelPoses = Por(PainelConfigEvento, new WrapPanel());
        var videos = Por(PainelConfigEvento, new WrapPanel());
        BtnLimparVideos = Por(videos, Botao("Limpar vídeos"));
        BtnPastaVideos = Por(videos, Botao("Pasta de vídeos"));
        CmbTipoExemplo = Por(PainelConfigEvento, Lista());
        var exemplos = Por(PainelConfigEvento, new WrapPanel());
        BtnLimparFotosExemplo = Por(exemplos, Botao("Limpar fotos de exemplo"));
        BtnPastaFotosExemplo = Por(exemplos, Botao("Pasta de fotos de exemplo"));
        var chkAnimacoesEvento = Por(PainelConfigEvento, Ligado(Marcar("Animações neste evento"), ToggleButton.IsCheckedProperty, "AnimacoesNoEspelho"));
        chkAnimacoesEvento.Click += AoMudarAnimacoesAtivas;
        PainelAnimacoesEvento = Por(PainelConfigEvento, Pilha());
        TxtAnimacoesEvento = Por(PainelAnimacoesEvento, Texto());
        ListaAnimacoesEvento = Por(PainelAnimacoesEvento, new ItemsControl { ItemTemplate = ModeloMarcar("Nome", "Ligada") });
        Por(PainelConfigEvento, Texto("Termo do evento"));
        Por(PainelConfigEvento, Ligado(Marcar("Pedir o aceite do termo antes das fotos"), ToggleButton.IsCheckedProperty, "PedirTermoImagem"));
        TxtTermoEvento = Por(PainelConfigEvento, CampoLongo());
        TxtTermoEvento.IsReadOnly = true;
        PainelCadastroEvento = Por(PainelConfigEvento, Pilha());
        ChkCadastroLigado = Por(PainelCadastroEvento, Ligado(Marcar("Cadastro ligado"), ToggleButton.IsCheckedProperty, "Cadastro.Ligado"));
        CmbMomentoCadastro = Por(PainelCadastroEvento, Lista());
        ListaPerguntasCadastro = Por(PainelCadastroEvento, Pilha());
        BtnAdicionarPergunta = Por(PainelCadastroEvento, Botao("Adicionar pergunta"));
        Por(PainelCadastroEvento, Texto("Organizador"));
        TxtOrganizadorCadastro = Por(PainelCadastroEvento, Ligado(Campo(), TextBox.TextProperty, "Cadastro.Organizador"));
        TxtExemploAceite = Por(PainelCadastroEvento, Texto());
        TxtAvisoCadastroEvento = Por(PainelCadastroEvento, Ligado(CampoLongo(), TextBox.TextProperty, "Cadastro.Aviso"));
        TxtTotalCadastros = Por(PainelCadastroEvento, Texto());
        var acoesCadastro = Por(PainelCadastroEvento, new WrapPanel());
        BtnAbrirCadastros = Por(acoesCadastro, Botao("Abrir cadastros"));
        BtnCopiarCadastros = Por(acoesCadastro, Botao("Copiar cadastros"));
        BtnApagarCadastros = Por(acoesCadastro, Botao("Apagar cadastros"));

        // Marca
        PainelMarca = NovaAba("Marca", out AbaMarca);
        TxtLinkMarcaSituacao = Por(PainelMarca, Texto());
        TxtLinkMarca = Por(PainelMarca, Campo());
        var acoesLink = Por(PainelMarca, new WrapPanel());
        BtnVerLinkMarca = Por(acoesLink, Botao("Ver"));
        BtnCriarLinkMarca = Por(acoesLink, Botao("Criar"));
        BtnCopiarLinkMarca = Por(acoesLink, Botao("Copiar"));
        BtnWhatsLinkMarca = Por(acoesLink, Botao("WhatsApp"));
        BtnAbrirLinkMarca = Por(acoesLink, Botao("Abrir"));
        BtnConferirLinkMarca = Por(acoesLink, Botao("Conferir"));
        BtnApagarLinkMarca = Por(acoesLink, Botao("Apagar"));
        TxtLinkMarcaDica = Por(PainelMarca, Texto());
        var telas = Por(PainelMarca, new WrapPanel());
        BtnEditarTelas = Por(telas, Botao("Editar telas"));
        BtnSemSorria = Por(telas, Botao("Sem imagem de sorria"));
        BtnImagemSorria = Por(telas, Botao("Imagem de sorria"));
        BtnSemFundo = Por(telas, Botao("Sem fundo"));
        BtnImagemFundo = Por(telas, Botao("Imagem de fundo"));
        BtnCorFundo = Por(telas, Botao("Cor de fundo"));
        BtnCorDestaque = Por(telas, Botao("Cor de destaque"));
        BtnSemCorContagem = Por(telas, Botao("Sem cor na contagem"));
        BtnCorContagem = Por(telas, Botao("Cor da contagem"));
        ListaTextos = Por(PainelMarca, new ItemsControl { Margin = new Thickness(4), ItemTemplate = ModeloTextoEditavel() });

        // Efeitos
        PainelEfeitos = NovaAba("Efeitos", out AbaEfeitos);
        TxtEfeitosSemEvento = Por(PainelEfeitos, Texto());
        BlocoIaFundo = Por(PainelEfeitos, Pilha());
        TxtIaAusente = Por(BlocoIaFundo, Texto());
        CmbFundoFoto = Por(BlocoIaFundo, Lista());
        BlocoImagemFundoFoto = Por(BlocoIaFundo, Pilha());
        TxtFundosEvento = Por(BlocoImagemFundoFoto, Texto());
        ListaFundosEvento = Por(BlocoImagemFundoFoto, new WrapPanel());
        var acoesFundo = Por(BlocoImagemFundoFoto, new WrapPanel());
        BtnFundosProntos = Por(acoesFundo, Botao("Fundos prontos"));
        BtnImagemFundoFoto = Por(acoesFundo, Botao("Escolher imagem"));
        BtnCatalogoFundos = Por(acoesFundo, Botao("Catálogo de fundos"));
        BlocoTelaVerde = Por(PainelEfeitos, Pilha());
        TxtTelaVerdeSemImagem = Por(BlocoTelaVerde, Texto());
        var corTelaVerde = Por(BlocoTelaVerde, Horizontal());
        CmbCorTelaVerde = Por(corTelaVerde, Lista());
        AmostraCorTelaVerde = Por(corTelaVerde, new Border { Width = 24, Height = 24, Margin = new Thickness(4), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) });
        Por(BlocoTelaVerde, Texto("Sensibilidade"));
        SldSensibilidadeTelaVerde = Por(BlocoTelaVerde, new Slider { Minimum = 0, Maximum = 100, Margin = new Thickness(4) });
        Por(BlocoTelaVerde, Texto("Suavidade"));
        SldSuavidadeTelaVerde = Por(BlocoTelaVerde, new Slider { Minimum = 0, Maximum = 100, Margin = new Thickness(4) });
        ChkReflexoTelaVerde = Por(BlocoTelaVerde, Marcar("Reduzir reflexo"));
        ChkTelaVerdeComIa = Por(BlocoTelaVerde, Marcar("Usar IA junto"));
        var amostras = Por(BlocoTelaVerde, Horizontal());
        var antes = Por(amostras, Pilha());
        TxtTelaVerdeAntes = Por(antes, Texto("Antes"));
        ImgTelaVerdeAntes = Por(antes, new Image { Width = 240, Height = 160, Stretch = Stretch.Uniform });
        var depois = Por(amostras, Pilha());
        TxtTelaVerdeDepois = Por(depois, Texto("Depois"));
        ImgTelaVerdeDepois = Por(depois, new Image { Width = 240, Height = 160, Stretch = Stretch.Uniform });
        TxtStatusTelaVerde = Por(BlocoTelaVerde, Texto());
        BtnFotoTesteTelaVerde = Por(BlocoTelaVerde, Botao("Foto de teste"));
        BlocoFiltros = Por(PainelEfeitos, Pilha());
        CmbFiltro = Por(BlocoFiltros, Lista());
        BtnTestarEfeitos = Por(BlocoFiltros, Botao("Testar efeitos"));

        // Impressão
        PainelImpressaoEvento = NovaAba("Impressão", out AbaImpressao);
        var entrega = Por(PainelImpressaoEvento, new WrapPanel());
        RbEntregaDigital = Por(entrega, Opcao("Digital", "Entrega"));
        RbEntregaAmbas = Por(entrega, Opcao("Digital e impressa", "Entrega"));
        RbEntregaImpressa = Por(entrega, Opcao("Impressa", "Entrega"));
        TxtTipoEntregaAviso = Por(PainelImpressaoEvento, Texto());
        BlocoImpressaoEvento = Por(PainelImpressaoEvento, Pilha());
        TxtContadores = Por(BlocoImpressaoEvento, Texto());
        BtnZerarContador = Por(BlocoImpressaoEvento, Botao("Zerar contador"));

        // Compartilhar
        var compartilhar = NovaAba("Compartilhar", out AbaCompartilhar);
        BlocoDigitalEvento = Por(compartilhar, Pilha());
        Por(BlocoDigitalEvento, Texto("Senha da galeria"));
        TxtSenhaGaleria = Por(BlocoDigitalEvento, Campo());
        TxtAvisoSenhaGaleria = Por(BlocoDigitalEvento, Texto());
        var acoesGaleria = Por(BlocoDigitalEvento, new WrapPanel());
        BtnCopiarGaleria = Por(acoesGaleria, Botao("Copiar link"));
        BtnAbrirGaleria = Por(acoesGaleria, Botao("Abrir galeria"));
        TxtLinkGaleria = Por(BlocoDigitalEvento, Campo());
        TxtLinkGaleria.IsReadOnly = true;
        BtnPainelWebGaleria = Por(BlocoDigitalEvento, Botao("Painel web"));
        TxtFilaEmails = Por(BlocoDigitalEvento, Texto());
        PainelEntregaGeral = Por(compartilhar, Pilha());
        Por(PainelEntregaGeral, Ligado(Marcar("Usar a entrega pela nuvem"), ToggleButton.IsCheckedProperty, "QrPeloSite"));
        Por(PainelEntregaGeral, Texto("Chave da nuvem"));
        TxtChaveNuvem = Por(PainelEntregaGeral, Senha());
        BtnTestarNuvem = Por(PainelEntregaGeral, Botao("Testar nuvem"));
        TxtStatusNuvem = Por(PainelEntregaGeral, Texto());
        TxtEnderecoLocal = Por(PainelEntregaGeral, Texto());
        Por(PainelEntregaGeral, Texto("Nome do Wi-Fi do equipamento"));
        Por(PainelEntregaGeral, Ligado(Campo(), TextBox.TextProperty, "WifiNome"));
        Por(PainelEntregaGeral, Texto("Senha do Wi-Fi"));
        Por(PainelEntregaGeral, Ligado(Campo(), TextBox.TextProperty, "WifiSenha"));
        var simulacao = Por(PainelEntregaGeral, new WrapPanel());
        BtnSimularQueda = Por(simulacao, Botao("Simular queda"));
        BtnPararSimulacao = Por(simulacao, Botao("Parar simulação"));
        TxtSimulacao = Por(PainelEntregaGeral, Texto());

        // Câmera
        PainelCamera = NovaAba("Câmera", out AbaCamera);
        ListaAssistente = Por(PainelCamera, new ItemsControl { Margin = new Thickness(4), ItemTemplate = ModeloTextos("Titulo", "Detalhe") });
        GradeCamera = Por(PainelCamera, new Grid());
        GradeCamera.ColumnDefinitions.Add(new ColumnDefinition());
        // A segunda linha recebe os ajustes da foto quando a janela aperta (AjustarGradeCamera).
        GradeCamera.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        GradeCamera.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ColunaAjustes = new ColumnDefinition { Width = new GridLength(320) };
        GradeCamera.ColumnDefinitions.Add(ColunaAjustes);
        var colunaImagem = Por(GradeCamera, Pilha());
        TxtSemImagem = Por(colunaImagem, Texto("Sem imagem da câmera"));
        ImgAoVivo = Por(colunaImagem, new Image { Height = 360, Stretch = Stretch.Uniform });
        var acoesCamera = Por(colunaImagem, new WrapPanel());
        BtnFotoTeste = Por(acoesCamera, Botao("Foto de teste"));
        BtnPosicionarCamera = Por(acoesCamera, Botao("Posicionar câmera"));
        ImgFotoTeste = Por(colunaImagem, new Image { Height = 240, Stretch = Stretch.Uniform });
        PainelAjustesFoto = Por(GradeCamera, Pilha());
        Grid.SetColumn(PainelAjustesFoto, 1);
        TxtModoCamera = Por(PainelAjustesFoto, Texto());
        GradeAjustes = Por(PainelAjustesFoto, new Grid());
        GradeAjustes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        GradeAjustes.ColumnDefinitions.Add(new ColumnDefinition());
        BtnRecarregarAjustes = Por(PainelAjustesFoto, Botao("Recarregar ajustes"));
        Por(PainelAjustesFoto, Texto("Tipo de câmera"));
        CmbTipoCamera = Por(PainelAjustesFoto, Lista());
        TxtDicaPtp = Por(PainelAjustesFoto, Texto());
        PainelWebcam = Por(PainelAjustesFoto, Pilha());
        CmbWebcam = Por(PainelWebcam, Lista());
        TxtDicaWebcam = Por(PainelWebcam, Texto());
        Por(PainelWebcam, Texto("Resolução"));
        CmbResolucaoWebcam = Por(PainelWebcam, Lista());
        Por(PainelWebcam, Texto("Frequência"));
        CmbFrequenciaWebcam = Por(PainelWebcam, Lista());
        PainelCanon = Por(PainelAjustesFoto, Pilha());
        BtnPastaEdsdk = Por(PainelCanon, Botao("Pasta do EDSDK"));
        TxtEdsdk = Por(PainelCanon, Texto());
        Por(PainelCanon, Texto("Rotação"));
        CmbRotacaoCamera = Por(PainelCanon, Lista());
        PainelCanonDisparo = Por(PainelCanon, Pilha());
        ChkAjusteFlash = Por(PainelCanonDisparo, Ligado(Marcar("Ajuste para flash"), ToggleButton.IsCheckedProperty, "AjusteLiveViewFlash"));
        BtnLerExposicao = Por(PainelCanonDisparo, Botao("Ler exposição"));
        TxtExposicao = Por(PainelCanonDisparo, Texto());
        Por(PainelCanonDisparo, Texto("ISO no live view"));
        CmbIsoLiveView = Por(PainelCanonDisparo, Lista());
        Por(PainelCanonDisparo, Texto("Velocidade no live view"));
        CmbTvLiveView = Por(PainelCanonDisparo, Lista());

        // Impressora
        var impressora = NovaAba("Impressora", out AbaImpressora);
        TxtStatusImpressora = Por(impressora, Texto());
        TxtModeloImpressora = Por(impressora, Texto());
        TxtDicaImpressora = Por(impressora, Texto());
        CmbImpressora = Por(impressora, Lista());
        var perfis = Por(impressora, new WrapPanel());
        BtnPerfilTirinha = Por(perfis, Botao("Perfil da tirinha"));
        TxtPerfilTirinha = Por(perfis, Texto());
        BtnPerfilPadrao = Por(perfis, Botao("Perfil padrão"));
        TxtPerfilPadrao = Por(perfis, Texto());
        BtnLimparPerfis = Por(perfis, Botao("Limpar perfis"));
        TxtPapel = Por(impressora, Texto());
        GradePapel = Por(impressora, new Grid());
        var camposPapel = Por(GradePapel, new WrapPanel());
        Por(camposPapel, Texto("Folhas no rolo"));
        Por(camposPapel, Ligado(Campo(), TextBox.TextProperty, "Capacidade"));
        Por(camposPapel, Texto("Avisar quando restarem"));
        Por(camposPapel, Ligado(Campo(), TextBox.TextProperty, "AvisarQuandoRestar"));
        var papel = Por(impressora, new WrapPanel());
        BtnPapelTrocado = Por(papel, Botao("Papel trocado"));
        BtnLerDnp = Por(papel, Botao("Ler DNP"));
        GradeCalibracao = Por(impressora, new Grid());
        var camposCalibracao = Por(GradeCalibracao, new WrapPanel());
        Por(camposCalibracao, Texto("Deslocar (mm) para a direita"));
        Por(camposCalibracao, Ligado(Campo(), TextBox.TextProperty, "DeslocamentoXmm", UpdateSourceTrigger.LostFocus));
        Por(camposCalibracao, Texto("para baixo"));
        Por(camposCalibracao, Ligado(Campo(), TextBox.TextProperty, "DeslocamentoYmm", UpdateSourceTrigger.LostFocus));
        Por(camposCalibracao, Texto("Escala (%)"));
        Por(camposCalibracao, Ligado(Campo(), TextBox.TextProperty, "Escala", UpdateSourceTrigger.LostFocus));
        var testes = Por(impressora, new WrapPanel());
        BtnTestePolaroid = Por(testes, Botao("Teste polaroid"));
        BtnTesteTirinha = Por(testes, Botao("Teste tirinha"));
        BtnDiagnostico = Por(testes, Botao("Diagnóstico"));
        TxtDiagnostico = Por(impressora, Texto());

        // Espelho
        PainelEspelho = NovaAba("Espelho", out AbaEspelho);
        var chkAnimacoesTela = Por(PainelEspelho, Ligado(Marcar("Animações na tela"), ToggleButton.IsCheckedProperty, "Animacoes.Ativas"));
        chkAnimacoesTela.Click += AoMudarAnimacoesAtivas;
        var chkAnimacoesSegundaTela = Por(PainelEspelho, Ligado(Marcar("Animações na segunda tela"), ToggleButton.IsCheckedProperty, "Animacoes.EmTodosEquipamentos"));
        chkAnimacoesSegundaTela.Click += AoMudarAnimacoesAtivas;
        AvisoEspelhoDeitado = Por(PainelEspelho, new Border { Background = Brushes.LightYellow, Padding = new Thickness(6), Margin = new Thickness(4), Child = Texto("A tela está deitada: confira a rotação do espelho.") });
        TxtBibliotecaAnimacoes = Por(PainelEspelho, Texto());
        var biblioteca = Por(PainelEspelho, new WrapPanel());
        BtnImportarAnimacoesZip = Por(biblioteca, Botao("Importar ZIP"));
        BtnImportarAnimacoesPasta = Por(biblioteca, Botao("Importar pasta"));
        BtnAbrirPastaAnimacoes = Por(biblioteca, Botao("Abrir pasta"));
        TxtDicaPastaAnimacoes = Por(PainelEspelho, Texto());
        GradeEtapasExterna = Por(PainelEspelho, new Grid());
        GradeEtapas = Por(GradeEtapasExterna, new Grid());
        var etapaInicial = LinhaDaGrade(GradeEtapas);
        CmbAnimInicial = Por(etapaInicial, Lista());
        BtnVerInicial = Por(etapaInicial, Botao("Ver"));
        BtnEscolherInicial = Por(etapaInicial, Botao("Escolher"));
        var etapaAntesDepois = LinhaDaGrade(GradeEtapas);
        TxtAnimAntes = Por(etapaAntesDepois, Texto());
        BtnVerAntes = Por(etapaAntesDepois, Botao("Ver"));
        ChkAnimDepois = Por(etapaAntesDepois, Marcar("Depois da foto"));
        BtnVerDepois = Por(etapaAntesDepois, Botao("Ver"));
        var etapaProcessando = LinhaDaGrade(GradeEtapas);
        CmbAnimProcessando = Por(etapaProcessando, Lista());
        BtnVerProcessando = Por(etapaProcessando, Botao("Ver"));
        BtnEscolherProcessando = Por(etapaProcessando, Botao("Escolher"));
        var etapaFim = LinhaDaGrade(GradeEtapas);
        CmbAnimFim = Por(etapaFim, Lista());
        BtnVerFim = Por(etapaFim, Botao("Ver"));
        BtnEscolherFim = Por(etapaFim, Botao("Escolher"));
        PreviaEtapas = Por(PainelEspelho, Pilha());
        TxtPreviaAnimacao = Por(PreviaEtapas, Texto());
        PreviaAnimacao = Por(PreviaEtapas, new MediaElement { Height = 200, Stretch = Stretch.Uniform, LoadedBehavior = MediaState.Manual });
        TxtNomePrevia = Por(PreviaEtapas, Texto());
        BtnEncaixarAnimacoes = Por(PainelEspelho, Botao("Encaixar animações"));

        // Equipamento
        PainelCabine = NovaAba("Equipamento", out AbaEquipamento);
        TxtSituacaoLicenca = Por(PainelCabine, Texto());
        BlocoTesteGratis = Por(PainelCabine, new WrapPanel());
        TxtTesteGratis = Por(BlocoTesteGratis, Texto());
        BtnAssinarPlano = Por(BlocoTesteGratis, Botao("Assinar plano"));
        BlocoEntrarConta = Por(PainelCabine, Pilha());
        Por(BlocoEntrarConta, Texto("E-mail"));
        TxtEmailConta = Por(BlocoEntrarConta, Campo());
        Por(BlocoEntrarConta, Texto("Senha"));
        TxtSenhaConta = Por(BlocoEntrarConta, Senha());
        BtnEntrarConta = Por(BlocoEntrarConta, Botao("Entrar"));
        BlocoLimiteComputadores = Por(PainelCabine, Pilha());
        BlocoLimiteComputadores.Visibility = Visibility.Collapsed;
        ListaAparelhosLimite = Por(BlocoLimiteComputadores, Pilha());
        var acoesLimite = Por(BlocoLimiteComputadores, new WrapPanel());
        BtnVerificarNovamente = Por(acoesLimite, Botao("Verificar novamente"));
        BtnTestarGratis = Por(acoesLimite, Botao("Testar grátis"));
        BtnVerPlanos = Por(acoesLimite, Botao("Ver planos"));
        BlocoContaConectada = Por(PainelCabine, Pilha());
        TxtContaConectada = Por(BlocoContaConectada, Texto());
        var acoesConta = Por(BlocoContaConectada, new WrapPanel());
        BtnSairConta = Por(acoesConta, Botao("Sair da conta"));
        BtnRenovarAssinatura = Por(acoesConta, Botao("Renovar assinatura"));
        ListaAparelhosConta = Por(BlocoContaConectada, Pilha());
        var acoesAparelhos = Por(BlocoContaConectada, new WrapPanel());
        BtnAtualizarAparelhos = Por(acoesAparelhos, Botao("Atualizar aparelhos"));
        BtnPainelWebConta = Por(acoesAparelhos, Botao("Painel web"));
        var ajuda = Por(PainelCabine, new WrapPanel());
        BtnDiagnosticoEquipamento = Por(ajuda, Botao("Diagnóstico"));
        BtnOQueFazerEquipamento = Por(ajuda, Botao("O que fazer?"));
        Por(PainelCabine, Texto("Monitor"));
        CmbMonitor = Por(PainelCabine, Lista());
        Por(PainelCabine, Texto("Rotação da tela"));
        CmbRotacaoTela = Por(PainelCabine, Lista());
        BtnGuiaAtalhos = Por(PainelCabine, Botao("Guia de atalhos"));
        Por(PainelCabine, Texto("Senha de bloqueio"));
        TxtSenhaBloqueio = Por(PainelCabine, Ligado(Campo(), TextBox.TextProperty, "Bloqueio.Senha"));
        Por(PainelCabine, Texto("Liberar às"));
        TxtLiberarAs = Por(PainelCabine, Campo());
        Por(PainelCabine, Texto("PIN"));
        var pin = Por(PainelCabine, Horizontal());
        TxtPin = Por(pin, Senha());
        BtnMostrarPin = Por(pin, Botao("Mostrar"));
        TxtPinVisivel = Por(pin, Texto());
        TxtSemPin = Por(PainelCabine, Texto());
        ChkIniciarWindows = Por(PainelCabine, Ligado(Marcar("Iniciar com o Windows"), ToggleButton.IsCheckedProperty, "IniciarComWindows"));
        BtnPastaEventos = Por(PainelCabine, Botao("Pasta de eventos"));
        TxtAvisoPastaEventos = Por(PainelCabine, Texto());
        BtnAbrirLogs = Por(PainelCabine, Botao("Abrir logs"));
        TxtAtualizacao = Por(PainelCabine, Texto());
        var atualizacao = Por(PainelCabine, new WrapPanel());
        BtnVerificarAtualizacao = Por(atualizacao, Botao("Verificar atualização"));
        BtnInstalarAtualizacao = Por(atualizacao, Botao("Instalar atualização"));
        TxtVersao = Por(PainelCabine, Texto());

        Content = raiz;
    }

    /// <summary>
    /// Creates a tab titled titulo whose content is a ScrollViewer, with an automatic vertical
    /// scroll bar, around a new stack panel. It returns that stack for the caller to fill and hands
    /// the TabItem back through aba.
    /// </summary>
    private StackPanel NovaAba(string titulo, out TabItem aba)
    {
        var painel = Pilha();
        aba = new TabItem { Header = titulo, Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = painel } };
        // The tab is appended last, so its index equals the number of earlier calls: Eventos is
        // index 0 and Equipamento is index 9.
        Abas.Items.Add(aba);
        return painel;
    }

    /// <summary>
    /// Builds the item template for ListaArtes, which turns each item into a horizontal row: the
    /// sheet preview, the switch that shows the art to the guest, its format and four buttons.
    /// Templated buttons carry the item in their Tag, so a handler can find the clicked art through
    /// its sender. The method is an instance method because the handlers it wires are instance
    /// methods of the window.
    /// </summary>
    private DataTemplate ModeloArte()
    {
        var linha = new FrameworkElementFactory(typeof(StackPanel));
        linha.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var previa = new FrameworkElementFactory(typeof(Image));
        previa.SetBinding(Image.SourceProperty, new Binding("Previa"));
        previa.SetValue(FrameworkElement.HeightProperty, 90d);
        previa.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
        linha.AppendChild(previa);
        var textos = ModeloTextos("Nome", "Formato").VisualTree;
        var ativa = new FrameworkElementFactory(typeof(CheckBox));
        ativa.SetValue(ContentControl.ContentProperty, "Aparece para o convidado");
        ativa.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Ativa"));
        textos.AppendChild(ativa);
        linha.AppendChild(textos);
        linha.AppendChild(BotaoModelo("Ajustar", AoAjustarArte));
        linha.AppendChild(BotaoModelo("Trocar", AoTrocarArte));
        linha.AppendChild(BotaoModelo("Editar no editor", AoEditarLayout));
        linha.AppendChild(BotaoModelo("Imprimir teste", TestarLayout_Click));
        return new DataTemplate { VisualTree = linha };
    }

    /// <summary>
    /// Describes one button for a template. AddHandler on the factory attaches aoClicar to every
    /// button the template later creates, one per list item.
    /// </summary>
    private static FrameworkElementFactory BotaoModelo(string texto, RoutedEventHandler aoClicar)
    {
        var botao = new FrameworkElementFactory(typeof(Button));
        botao.SetValue(ContentControl.ContentProperty, texto);
        botao.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
        botao.AddHandler(ButtonBase.ClickEvent, aoClicar);
        botao.SetBinding(FrameworkElement.TagProperty, new Binding());
        return botao;
    }

    /// <summary>
    /// Item template with one text per property path of the item, the first one in bold. Each call
    /// builds a new template, so its tree can still be extended, as ModeloArte does.
    /// </summary>
    private static DataTemplate ModeloTextos(params string[] caminhos)
    {
        var pilha = new FrameworkElementFactory(typeof(StackPanel));
        pilha.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
        foreach (var caminho in caminhos)
        {
            var texto = new FrameworkElementFactory(typeof(TextBlock));
            texto.SetBinding(TextBlock.TextProperty, new Binding(caminho));
            texto.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            if (caminho == caminhos[0]) texto.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            pilha.AppendChild(texto);
        }
        return new DataTemplate { VisualTree = pilha };
    }

    /// <summary>
    /// Item template with a check box whose text and check come from the item; ticking it writes
    /// back into the item.
    /// </summary>
    private static DataTemplate ModeloMarcar(string texto, string marcado)
    {
        var caixa = new FrameworkElementFactory(typeof(CheckBox));
        caixa.SetBinding(ContentControl.ContentProperty, new Binding(texto));
        caixa.SetBinding(ToggleButton.IsCheckedProperty, new Binding(marcado));
        caixa.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
        return new DataTemplate { VisualTree = caixa };
    }

    /// <summary>
    /// Item template for ListaTextos: the label above a box that edits the text, written back into
    /// the event's texts as the operator types.
    /// </summary>
    private static DataTemplate ModeloTextoEditavel()
    {
        var pilha = ModeloTextos("Rotulo").VisualTree;
        var campo = new FrameworkElementFactory(typeof(TextBox));
        campo.SetBinding(TextBox.TextProperty, new Binding("Valor") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        campo.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 6));
        pilha.AppendChild(campo);
        return new DataTemplate { VisualTree = pilha };
    }

    /// <summary>
    /// Binds the control's property to a path of the DataContext its panel receives (the machine
    /// config or the event's), writing back on every change (decimal fields when the box loses
    /// focus, or the box would rewrite "1." as "1" while it is typed), and returns the control so it
    /// still fits in one expression.
    /// </summary>
    private static T Ligado<T>(T controle, DependencyProperty propriedade, string caminho,
        UpdateSourceTrigger quando = UpdateSourceTrigger.PropertyChanged) where T : FrameworkElement
    {
        controle.SetBinding(propriedade, new Binding(caminho) { UpdateSourceTrigger = quando });
        return controle;
    }

    /// <summary>A style for the window resources, from property and value pairs.</summary>
    private static Style Estilo(Type alvo, params (DependencyProperty Propriedade, object Valor)[] valores)
    {
        var estilo = new Style(alvo);
        foreach (var (propriedade, valor) in valores) estilo.Setters.Add(new Setter(propriedade, valor));
        return estilo;
    }

    /// <summary>
    /// Appends an auto-height row to grade and places a new horizontal stack in it. The row index
    /// is Count − 1 after the add, so the first call fills row 0 and the fourth fills row 3. In
    /// GradeEtapas this puts the initial, before/after, processing and end steps in rows 0 to 3.
    /// </summary>
    private static StackPanel LinhaDaGrade(Grid grade)
    {
        grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var linha = Horizontal();
        Grid.SetRow(linha, grade.RowDefinitions.Count - 1);
        grade.Children.Add(linha);
        return linha;
    }

    /// <summary>
    /// Adds filho as the last child of pai and returns it with its own type, so one expression can
    /// create, place and store a control. In a Grid the child lands in row 0, column 0 unless
    /// moved, which is why PainelAjustesFoto is set to column 1 afterwards.
    /// </summary>
    private static T Por<T>(Panel pai, T filho) where T : UIElement
    {
        pai.Children.Add(filho);
        return filho;
    }

    /// <summary>
    /// Takes object rather than string, so a button's content can be plain text or an element such
    /// as TxtBloquearRodape.
    /// </summary>
    private static Button Botao(object conteudo) => new Button { Content = conteudo, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };

    /// <summary>
    /// The text defaults to empty for labels created blank, such as TxtStatusGeral. Wrapping lets
    /// long messages break inside narrow panels.
    /// </summary>
    private static TextBlock Texto(string texto = "") => new TextBlock { Text = texto, Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };

    private static TextBox Campo() => new TextBox { Margin = new Thickness(4), MinWidth = 200 };

    /// <summary>
    /// AcceptsReturn lets Enter insert line breaks. This multi-line field is used for the event
    /// term and the registration notice.
    /// </summary>
    private static TextBox CampoLongo() => new TextBox { Margin = new Thickness(4), MinHeight = 60, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The PasswordBox masks its input, and its value is read through Password rather than Text.
    /// </summary>
    private static PasswordBox Senha() => new PasswordBox { Margin = new Thickness(4), MinWidth = 200 };

    /// <summary>
    /// Combo boxes are created with no items.
    /// </summary>
    private static ComboBox Lista() => new ComboBox { Margin = new Thickness(4), MinWidth = 200 };

    private static CheckBox Marcar(string texto) => new CheckBox { Content = texto, Margin = new Thickness(4) };

    /// <summary>
    /// GroupName makes options exclusive across panels. EquipamentoAtivo, TipoNovo, EntregaNovo and
    /// Entrega are four separate groups, so the new-event delivery choice and the Impressão tab's
    /// delivery choice never uncheck each other.
    /// </summary>
    private static RadioButton Opcao(string texto, string grupo) => new RadioButton { Content = texto, GroupName = grupo, Margin = new Thickness(4) };

    /// <summary>
    /// Pilha stacks vertically with a margin of 4.
    /// </summary>
    private static StackPanel Pilha() => new StackPanel { Margin = new Thickness(4) };

    /// <summary>
    /// Unlike Pilha, this stack has no margin, so rows built with it, such as those from
    /// LinhaDaGrade, sit flush against their parent.
    /// </summary>
    private static StackPanel Horizontal() => new StackPanel { Orientation = Orientation.Horizontal };
}
