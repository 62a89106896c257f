/*
 * Applies an event's look to the booth window. Text brushes and the title font go into the window
 * resources, the start and session backgrounds are chosen by the screen's orientation, and the
 * event logo is sized and placed in a box computed from its aspect ratio. AplicarAparencia stores
 * the event and config in _fundosEvento, so AtualizarFundosDaOrientacao can pick the backgrounds
 * again later, and then calls AoTrocarTela to refresh what the current panel shows. ImagemDoEvento
 * loads every image, caching decoded bitmaps by path and size and reloading one when its file's
 * last-write time changes. Title fonts fall back from an imported file to a named family to the
 * default.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Layout;
using Cabine.Core.Infra;
using Cabine.App.Impressao;
using Cabine.App.Infra;
using Cabine.App.Operador;

namespace Cabine.App;

public partial class MainWindow : Window
{
    private DispatcherTimer? _timerLogo;
    private UIElement? _telaAtual;
    private bool _avisouFalhaLogo;
    /// <summary>
    /// Set by AplicarAparencia; while it is null, AtualizarFundosDaOrientacao does nothing.
    /// </summary>
    private (Evento Evento, ConfigEvento Config)? _fundosEvento;
    private bool _previaAtiva;
    private int _geracaoPrevia;
    private bool? _previaEmPe;
    private UIElement? _telaAntesPrevia;
    private (int Geracao, TipoExemplo Tipo, BitmapSource Imagem)? _fotoExemplo;
    private ArteEvento? _arteAoVivo;
    private BitmapSource? _imagemArteAoVivo;
    private Image? _imgPoseAoVivo;
    private int _poseAoVivo;
    private byte[][]? _fotosDaSessao;
    private const string TeclaApagar = "apagar";
    private const string TeclaMaiuscula = "maiuscula";
    private const string TeclaEspaco = "espaço";
    private const string MascaraVaziaCelular = "(DD) 9XXXX-XXXX";
    private TaskCompletionSource<bool>? _fimCadastro;
    private bool _aceiteCadastro;
    private int _passoCadastro;
    /// <summary>Se o cadastro em andamento vem antes das fotos (no início da sessão) e não no fim.</summary>
    private bool _cadastroAntes;
    private char? _acentoCadastro;
    private bool _maiusculaCadastro;
    private long _ultimoToqueCadastro;
    private (Evento Evento, ConfigCadastro Config, RespostaCadastro Resposta)? _cadastroPendente;
    private bool _modoEmail;
    private TaskCompletionSource<bool>? _fimEnfeite;
    private Image? _emojiSelecionado;
    private Point? _arrasteMouse;
    private const double PassoEmoji = 120;
    private const string DicaAntigaEnfeite = "Toque num emoji, arraste para a foto, gire e aumente com dois dedos";
    private Border? _alcaEmoji;
    private Point? _alcaAnterior;
    private bool _enfeitesConfigurados;
    private CancellationTokenSource? _animacao;
    private CancellationTokenSource? _rodizioInicial;
    private bool _animacaoInicialTocando;
    private Brush? _fundoNormal;
    private string? _fundoDaSessao;
    private const string TituloEscolhaFundo = "Escolha o fundo";
    private const string ToqueEscolhaFundo = "Toque no fundo que você quer";
    private const int FotosPorPagina = 48;
    private int _mostradasGaleria;
    private ItemGaleria? _selecionadaGaleria;
    private DispatcherTimer? _timerGaleria;
    private CancellationTokenSource? _dicaGaleria;
    private DispatcherTimer? _timerQrGaleria;
    private bool _galeriaDoOperador;
    private long? _galeriaApertadaEm;
    private DispatcherTimer? _timerMiniaturasGaleria;
    private const double EspessuraGaleria = 3;
    private double? _proporcaoFotosGaleria;
    private DispatcherTimer? _timerContador;
    private DateTime? _contadorPressionadoEm;
    private const double OpacidadeAtalho = 0.16;
    private const double SegundosAteOLogo = 5.4;
    private bool _logoInicioTocando;
    internal const string PrefixoTrabalhoTeste = "Teste ";
    private LeituraDnp? _leituraDnp;
    private DateTime _leituraDnpEm;
    private DispatcherTimer? _timerDnp;
    private bool _lendoDnp;
    private bool _leituraDnpDescontada;
    private const int TentativasPorFoto = 3;
    private bool _sessaoEmAndamento;
    private bool _avisouTirinhaSemCorte;
    private bool _ultimaPoseComAnimacao;
    private bool _imprimirComAnimacao;
    private CancellationTokenSource? _cancelamentoSessao;
    private TaskCompletionSource<bool>? _respostaRevisao;
    private TaskCompletionSource<ArteEvento>? _escolhaModelo;
    private TaskCompletionSource<bool>? _fimTelaFinal;
    private bool _semFotoDigital;
    private string? _falhaGravacao;
    private long? _discoLivre;
    private string? _avisoDisco;
    private int _versaoRevisao;
    private ServicoSinalVida? _sinalVida;
    private Button? _botaoFoco;
    private Canvas? _camadaFoco;
    private Border? _anelFoco;
    private DispatcherTimer? _vigiaFoco;
    private const double LadoMenorDesenho = 1080;
    private readonly ContextoCabine _contexto;
    private readonly DispatcherTimer _timerIndicadores;
    private readonly ExibidorLiveView _exibidor;
    private BitmapSource? _quadroPendente;
    private bool _quadroAgendado;
    private bool _permitirFechar;
    private bool _operadorAberto;
    private const double SegundosSegurarEngrenagem = 1.5;
    private readonly DispatcherTimer _timerCursor;
    private Point _ultimaPosicaoMouse;
    private readonly DispatcherTimer _timerBloqueio;
    private CancellationTokenSource? _dicaEngrenagem;
    private DispatcherTimer? _timerFoco;
    private bool _registrouPerdaFoco;
    private DispatcherTimer? _timerRostos;
    private volatile byte[]? _ultimoJpeg;
    private bool _detectando;
    private System.Windows.Shapes.Line? _cruzH;
    private System.Windows.Shapes.Line? _cruzV;
    private System.Windows.Shapes.Rectangle? _caixaRosto;
    private System.Windows.Shapes.Line? _linhaRosto;
    private bool _impressoraEstavaSemPapel;
    private DateTime? _semPapelDesde;

    /// <summary>
    /// The title font returned whenever FonteDosTitulos cannot open the event's own font.
    /// </summary>
    private static FontFamily FontePadraoTitulos => App.FonteIxtaLia;

    /// <summary>
    /// The event logo counts as active only when an image loaded and the position is not
    /// NaoMostrar; AoTrocarTela and LogoIxtaLiaNoInicio both depend on this.
    /// </summary>
    private bool LogoDoEventoAtivo => ImgLogoEvento.Source is not null && _posicaoLogo != PosicaoLogo.NaoMostrar;

    private void AtualizarFundosDaOrientacao()
    {
        // Returns early when no event look has been applied yet.
        if (_fundosEvento is not (var evento, var config))
        {
            return;
        }
        // Both backgrounds are requested with lado 2560, the same size AplicarAparencia uses, so
        // they share its cache entries.
        var fundoInicio = ImagemDoEvento(evento, AparenciaTelas.FundoInicio(config, TelaEmPe), 2560);
        var fundoTelas = ImagemDoEvento(evento, AparenciaTelas.FundoTelas(config, TelaEmPe), 2560);
        // Comparing references works because the cache returns the same BitmapSource instance
        // while a file's date is unchanged, so an orientation change that resolves to the same
        // files reassigns nothing.
        if (ReferenceEquals(fundoInicio, ImgFundoInicio.Source) && ReferenceEquals(fundoTelas, ImgFundoTelas.Source))
        {
            return;
        }
        ImgFundoInicio.Source = fundoInicio;
        ImgFundoTelas.Source = fundoTelas;
        // The session background only shows behind session panels, as in AoTrocarTela.
        ImgFundoTelas.Visibility = fundoTelas is not null && TelaDaSessao(_telaAtual) ? Visibility.Visible : Visibility.Collapsed;
        // The start logo is re-evaluated only when it is showing, a start background now exists or
        // the start image shows (no start clip covers it);
        // for example, a newly found start background hides it, because LogoIxtaLiaNoInicio
        // requires no start background.
        if (ImgLogoInicio.Visibility == Visibility.Visible || fundoInicio is not null || ImgFundoInicio.Visibility == Visibility.Visible)
        {
            ImgLogoInicio.Visibility = LogoIxtaLiaNoInicio(config) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The brand logo shows on the start screen only with no start background and no active event
    /// logo, and only when the config does not opt out; a null config counts as not opting out.
    /// </summary>
    private bool LogoIxtaLiaNoInicio(ConfigEvento? config) =>
        ImgFundoInicio.Source is null && !LogoDoEventoAtivo && config?.SemMarcaIxtaLia != true;

    private void TrocarMarcaIxtaLia(Image imagem)
    {
        // When the event opts out of the brand mark, the image shows the event logo at size 1400
        // instead and collapses if that logo does not load.
        if (Evento?.Config.SemMarcaIxtaLia == true)
        {
            var logo = ImagemDoEvento(Evento, Evento.Config.LogoEvento, 1400);
            imagem.Source = logo;
            imagem.Visibility = logo is null ? Visibility.Collapsed : Visibility.Visible;
            return;
        }
        imagem.Source = LogoIxtaLia;
        imagem.Visibility = Visibility.Visible;
    }

    /// <summary>Aplica o fundo e os tons configurados para o evento na tela da cabine.</summary>
    private void AplicarAparencia(Evento evento, ConfigEvento config, System.Windows.Media.Color fundo)
    {
        // A blank CorTexto gives white main text and the fixed default secondary tone, not a mix.
        var textoPrincipalPadrao = string.IsNullOrWhiteSpace(config.CorTexto);
        var principal = Cor(config.CorTexto, System.Windows.Media.Colors.White);
        Resources["TextoTela"] = new SolidColorBrush(principal);
        // A custom text colour gets its secondary tone from Misturar with the background colour at
        // 0.25.
        Resources["TextoTelaSecundario"] = new SolidColorBrush(textoPrincipalPadrao
            ? TextoSecundarioPadrao
            : Misturar(principal, fundo, 0.25));
        Resources["FonteTitulo"] = FonteDosTitulos(evento, config);
        // Stored so later orientation changes can pick the backgrounds again for this event.
        _fundosEvento = (evento, config);
        // Only the session background is set here; among these methods, only
        // AtualizarFundosDaOrientacao assigns ImgFundoInicio.
        ImgFundoTelas.Source = ImagemDoEvento(evento, AparenciaTelas.FundoTelas(config, TelaEmPe), 2560);
        ImgLogoEvento.Source = ImagemDoEvento(evento, config.LogoEvento, 1400);
        // Position and size must be stored before PosicionarLogoEvento, which reads them through
        // RetanguloLogoAtual.
        _posicaoLogo = config.PosicaoLogo;
        _tamanhoLogo = config.TamanhoLogo;
        PosicionarLogoEvento();
        // Passing the current panel re-applies the background and logo visibility without changing
        // screens.
        AoTrocarTela(_telaAtual);
    }

    private BitmapSource? ImagemDoEvento(Evento evento, string? nome, int lado)
    {
        // A null event or a blank name yields null, which callers treat as no image.
        if (evento is null || string.IsNullOrWhiteSpace(nome))
        {
            return null;
        }
        try
        {
            // O operador pode trocar a imagem sem reiniciar a cabine. Como o caminho continua
            // igual, a data do arquivo é a única informação disponível para invalidar a cópia.
            var pasta = _contexto.Repositorio.Pasta(evento);
            // A null result from Dentro is treated the same as a missing file.
            var caminho = Cabine.Core.Eventos.NomesArquivo.Dentro(pasta, nome);
            if (caminho is null || !File.Exists(caminho))
            {
                return null;
            }
            var gravado = File.GetLastWriteTimeUtc(caminho);
            // The size is part of the key, so one file requested at 1400 and at 2560 keeps two
            // separate entries.
            var chave = $"{caminho}|{lado}";
            // A hit needs the stored write time to equal the current one; a replaced file misses,
            // is decoded again and overwrites its entry.
            if (_imagensEvento.TryGetValue(chave, out var guardado) && guardado.QuandoLido == gravado)
            {
                return guardado.Imagem;
            }
            // Past 12 entries the whole cache is dropped, not one entry, so later requests decode
            // again.
            if (_imagensEvento.Count > 12)
            {
                _imagensEvento.Clear();
            }
            var imagem = Cabine.App.Infra.Decodificador.AbrirArquivo(caminho, lado);
            _imagensEvento[chave] = (gravado, imagem);
            return imagem;
        }
        catch (Exception erro)
        {
            // Any failure, decoding included, is logged and returns null, so the screen goes
            // without that image.
            Log.Aviso($"Não foi possível abrir a imagem {nome} do evento.", erro);
            return null;
        }
    }

    private FontFamily FonteDosTitulos(Evento evento, ConfigEvento config)
    {
        try
        {
            // An imported font file is tried first, resolved inside the event folder.
            if (evento is not null && !string.IsNullOrWhiteSpace(config.ArquivoFonteTitulos))
            {
                var pasta = _contexto.Repositorio.Pasta(evento);
                var caminho = Cabine.Core.Eventos.NomesArquivo.Dentro(pasta, config.ArquivoFonteTitulos);
                if (caminho is not null && File.Exists(caminho))
                {
                    var familia = Cabine.App.Operador.JanelaEditorLayout.NomeDaFonte(caminho);
                    // The trailing separator makes the folder URI a base that "./#family" resolves
                    // inside; without it, the last folder name would be taken as a file and the
                    // reference would resolve against the parent folder.
                    var pastaUri = new Uri(Path.GetFullPath(pasta).TrimEnd('\\', '/') + "\\");
                    // The family is tested without the fallback list, so the check reflects the
                    // imported font alone.
                    if (FonteAbre(new FontFamily(pastaUri, "./#" + familia)))
                    {
                        return new FontFamily(pastaUri, "./#" + familia + ", Segoe UI Variable Display, Segoe UI");
                    }
                }
                // Reached when the path is null, the file is missing or the font does not open;
                // the named family is tried next.
                Log.Aviso($"A fonte importada {config.ArquivoFonteTitulos} não abriu; usando outra.");
            }
            // Next, a font family named in the config, used only if it opens.
            if (!string.IsNullOrWhiteSpace(config.FonteTitulos) && FonteAbre(new FontFamily(config.FonteTitulos)))
            {
                return new FontFamily(config.FonteTitulos + ", Segoe UI Variable Display, Segoe UI");
            }
        }
        catch (Exception erro)
        {
            // Any exception along the way ends at the default title font.
            Log.Aviso("Fonte dos títulos indisponível; usando a padrão.", erro);
        }
        return FontePadraoTitulos;
    }

    /// <summary>
    /// A family counts as usable when its normal SemiBold typeface yields a glyph typeface; any
    /// exception counts as not usable.
    /// </summary>
    internal static bool FonteAbre(FontFamily familia)
    {
        try
        {
            return new Typeface(familia, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal)
                .TryGetGlyphTypeface(out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The panels of a photo session, the only ones that show the session background.
    /// </summary>
    private bool TelaDaSessao(UIElement? painel) =>
        ReferenceEquals(painel, PainelEscolha) || ReferenceEquals(painel, PainelTermo)
        || ReferenceEquals(painel, PainelCadastro)
        || ReferenceEquals(painel, PainelCaptura) || ReferenceEquals(painel, PainelRevisao)
        || ReferenceEquals(painel, PainelProcessando) || ReferenceEquals(painel, PainelEnfeitar) || ReferenceEquals(painel, PainelFinal)
        || ReferenceEquals(painel, PainelMensagem);

    private void AoTrocarTela(UIElement? painel)
    {
        // Recorded so AtualizarFundosDaOrientacao and later calls know which panel is showing.
        _telaAtual = painel;
        ImgFundoTelas.Visibility = ImgFundoTelas.Source is not null && TelaDaSessao(painel) ? Visibility.Visible : Visibility.Collapsed;
        // The logo starts hidden on every screen change, and AtualizarLogoEvento decides whether
        // to show it.
        ImgLogoEvento.Visibility = Visibility.Collapsed;
        if (!LogoDoEventoAtivo)
        {
            // With no active logo, the polling timer is stopped and nothing is queued.
            _timerLogo?.Stop();
            return;
        }
        // Queued at Loaded priority so it runs after the new panel's layout.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(AtualizarLogoEvento));
        // Created once to refresh the logo every 400 ms at Background priority, and started again
        // on every screen change.
        _timerLogo ??= new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background,
            (_, _) => AtualizarLogoEvento(), Dispatcher);
        _timerLogo.Start();
    }

    private Caixa RetanguloLogoAtual()
    {
        // A missing logo or a zero pixel height returns the default box, which also avoids
        // dividing by zero below.
        if (ImgLogoEvento.Source is not BitmapSource logo || logo.PixelHeight <= 0)
        {
            return default;
        }
        // The aspect ratio comes from pixel size; for example, 800×400 gives 2.0, passed with the
        // screen size, position and size setting.
        return AparenciaTelas.RetanguloLogo(Tela.Width, Tela.Height, (double)logo.PixelWidth / logo.PixelHeight, _posicaoLogo, _tamanhoLogo);
    }

    /// <summary>Coloca a logo na posição e no tamanho escolhidos para o evento.</summary>
    private void PosicionarLogoEvento()
    {
        var caixa = RetanguloLogoAtual();
        // When the computed width is not positive, the current size and margin stay unchanged.
        if (caixa.Largura <= 0)
        {
            return;
        }
        ImgLogoEvento.Width = caixa.Largura;
        ImgLogoEvento.Height = caixa.Altura;
        // X and Y become the left and top margins, placing the logo from the top-left corner.
        ImgLogoEvento.Margin = new Thickness(caixa.X, caixa.Y, 0, 0);
    }
}
