/*
 * Holds the lookup tables, brushes and list-row models that the operator window binds to, and
 * signs the operator in to the licence account. Event rows (ItemEvento) work out their group, sort
 * key, date card and badge from two things only: whether the event is in use, and its creation
 * date compared with today. The option tables pair the text shown on screen with the value kept
 * for it, so a list position leads straight to a value. EntrarContaAsync locks the sign-in buttons
 * while the licence call runs. It then redraws the account area and, when the seat limit caused
 * the failure, shows the computers that are using the seats.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cabine.App.Licencas;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.App.Operador;

public partial class JanelaOperador : Window
{
    private static readonly string[] MomentosCadastro = ["Antes das fotos", "Depois das fotos"];
    private static readonly string[] TiposPergunta = ["Texto curto", "Sim/Não", "Múltipla escolha"];

    private static readonly Brush CorOk = new SolidColorBrush(Color.FromRgb(31, 164, 99));
    private static readonly Brush CorAtencao = new SolidColorBrush(Color.FromRgb(240, 138, 36));
    private static readonly Brush CorErro = new SolidColorBrush(Color.FromRgb(224, 72, 72));
    private static readonly Brush CorNeutra = new SolidColorBrush(Color.FromRgb(154, 160, 184));

    #region Configuracao

    /// <summary>
    /// Row of the setup assistant: the title and detail text, an icon, and two brushes, one for the
    /// accent and one for the background.
    /// </summary>
    private sealed record ItemAssistente(
        string Titulo, string Detalhe, string Icone, Brush Cor, Brush Fundo);

    private sealed record ItemWebcam(string Rotulo, string Id, string Nome);

    /// <summary>A árte de um evento na lista, com a prévia.</summary>
    private sealed partial class ItemArte : System.ComponentModel.INotifyPropertyChanged
    {
        public required ArteEvento Arte { get; init; }

        public required Action AoMudar { get; init; }

        /// <summary>
        /// Preview bitmap for the art. It is nullable and starts unset, so code that reads it must
        /// handle the case where no preview exists yet.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource? _previa;
    }

    /// <summary>O que mostra o evento na lista (<see cref="ListaEventos"/>), uma linha bonita
    /// cada um em vez da caixa com aparência de código.</summary>
    private sealed class ItemEvento
    {
        public required Evento Evento { get; init; }
        /// <summary>
        /// When true, this flag overrides the date-based grouping, picks the other icon and gives
        /// the row the "Em uso" badge.
        /// </summary>
        public required bool EmUso { get; init; }
        public string Nome => Evento.Nome;

        /// <summary>
        /// The tests run in order, so an in-use event is "Em uso" whatever its date. Otherwise only
        /// the date part is compared with today: created tomorrow gives "Próximos", yesterday gives
        /// "Passados". DateTime.Today is read on every access, so a row can move group after
        /// midnight. Ordem, Selo, SeloFundo and SeloTexto switch on these exact strings. Ordem
        /// sorts past events by negative ticks, so the most recent comes first. Example: day 10 has
        /// ticks T10 and day 9 has T9, with T10 &gt; T9, so -T10 &lt; -T9 and day 10 sorts first.
        /// </summary>
        public string Grupo => EmUso ? "Em uso"
            : Evento.CriadoEm.Date == DateTime.Today ? "Hoje"
            : Evento.CriadoEm.Date > DateTime.Today ? "Próximos"
            : "Passados";

        /// <summary>Em uso, o hoje, os próximos e os passados, cada um do mais perto ao
        /// mais longe.</summary>
        public (int, long) Ordem => Grupo switch
        {
            "Em uso" => (0, 0),
            "Hoje" => (1, Evento.CriadoEm.Ticks),
            "Próximos" => (2, Evento.CriadoEm.Ticks),
            _ => (3, -Evento.CriadoEm.Ticks),
        };

        /// <summary>Data do evento, dia da semana e quantidade de artes.</summary>
        public string Detalhe => $"{Evento.CriadoEm:dd/MM/yyyy} " +
            $"({Evento.CriadoEm.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))})  ·  " +
            Plural.Modelos(Evento.Artes.Count);

        /// <summary>
        /// The glyph is chosen only by EmUso and not by the date group.
        /// </summary>
        public string Icone => EmUso ? "\uE73E" : "\uE787";

        public Visibility VisibilidadeEmUso => EmUso ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>O dia em numeros, no cartaozinho do calendario.</summary>
        public string Dia => Evento.CriadoEm.ToString("dd");

        /// <summary>O mes, abreviado e em maiusculas.</summary>
        public string Mes => Evento.CriadoEm.ToString("MMM", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))
            .TrimEnd('.').ToUpperInvariant();

        /// <summary>O ano, pequeno, em baixo dos outros.</summary>
        public string Ano => Evento.CriadoEm.ToString("yyyy");

        /// <summary>O selo escrito no cartao — sai do grupo do evento
        /// (<see cref="Grupo"/>).</summary>
        public string Selo => Grupo switch
        {
            "Em uso" => "Em uso",
            "Hoje" => "Hoje",
            "Próximos" => "Próximo",
            _ => "",
        };

        /// <summary>
        /// Past events get an empty Selo, so their badge is collapsed. That is why SeloFundo and
        /// SeloTexto can fall back to the "Próximo" brushes for them without it ever showing.
        /// </summary>
        public Visibility VisibilidadeSelo =>
            Selo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public Brush SeloFundo => Grupo switch
        {
            "Em uso" => SeloEmUso,
            "Hoje" => SeloHoje,
            _ => SeloProximo,
        };

        /// <summary>
        /// Chosen by the same group as SeloFundo, so the text brush always belongs to the same
        /// group as the fill behind it.
        /// </summary>
        public Brush SeloTexto => Grupo switch
        {
            "Em uso" => Brushes.White,
            "Hoje" => TextoHoje,
            _ => TextoProximo,
        };
    }

    private static readonly Brush CorTesteGratis = new SolidColorBrush(Color.FromRgb(30, 133, 119));

    #endregion

    #region Cadastro do guiche

    /// <summary>Um item da conferência, com a aba onde ele se resolve.</summary>
    private sealed record ItemConferencia(string Titulo, string Detalhe,
        SituacaoItem Situacao, TabItem Aba, (string Texto, Action Acao)? Botao = null);

    /// <summary>
    /// The checklist brushes come in three tiers: Ok, Atencao and Neutra. Each tier has a colour, a
    /// background and a border shade, and the three are meant to be used together for one item.
    /// </summary>
    private static readonly Brush CorConferenciaOk = Congelar(Color.FromRgb(31, 164, 99));
    private static readonly Brush CorConferenciaAtencao = Congelar(Color.FromRgb(240, 138, 36));
    private static readonly Brush CorConferenciaNeutra = Congelar(Color.FromRgb(138, 145, 168));
    private static readonly Brush FundoConferenciaOk = Congelar(Color.FromRgb(240, 250, 244));
    private static readonly Brush FundoConferenciaAtencao = Congelar(Color.FromRgb(255, 245, 234));
    private static readonly Brush FundoConferenciaNeutra = Congelar(Color.FromRgb(244, 245, 249));
    private static readonly Brush BordaConferenciaOk = Congelar(Color.FromRgb(200, 235, 215));
    private static readonly Brush BordaConferenciaAtencao = Congelar(Color.FromRgb(247, 213, 176));
    private static readonly Brush BordaConferenciaNeutra = Congelar(Color.FromRgb(225, 228, 238));

    private static readonly Brush BordaOk = new SolidColorBrush(Color.FromRgb(46, 158, 107));
    private static readonly Brush BordaErro = new SolidColorBrush(Color.FromRgb(217, 83, 79));

    /// <summary>
    /// Badge brushes for the event cards. Fills and text colours are paired by group: SeloHoje with
    /// TextoHoje, and SeloProximo with TextoProximo.
    /// </summary>
    private static readonly Brush SeloEmUso = Congelar(Color.FromRgb(19, 127, 111));
    private static readonly Brush SeloHoje = Congelar(Color.FromRgb(253, 239, 227));
    private static readonly Brush TextoHoje = Congelar(Color.FromRgb(166, 88, 0));
    private static readonly Brush SeloProximo = Congelar(Color.FromRgb(239, 234, 251));
    private static readonly Brush TextoProximo = Congelar(Color.FromRgb(91, 63, 184));

    private static readonly TimeSpan LimiteConferirLixeira = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FolgaLinkVencido = TimeSpan.FromDays(7);
    private static readonly Brush TextoNormalLink = new SolidColorBrush(Color.FromRgb(27, 35, 80));

    #endregion

    /// <summary>
    /// This array and NomesFundos are parallel: the name at index i labels the mode at index i, and
    /// both hold five entries. Adding, removing or reordering one without the other puts the wrong
    /// label on a background mode.
    /// </summary>
    private static readonly Cabine.Core.Efeitos.ModoFundo[] OrdemFundos =
    [
        Cabine.Core.Efeitos.ModoFundo.Nenhum,
        Cabine.Core.Efeitos.ModoFundo.Imagem,
        Cabine.Core.Efeitos.ModoFundo.TelaVerde,
        Cabine.Core.Efeitos.ModoFundo.Desfocar,
        Cabine.Core.Efeitos.ModoFundo.PretoEBranco,
    ];

    private static readonly string[] NomesFundos =
    [
        "Original", "Trocar o fundo sem tela verde", "Tela verde (chroma key)",
        "Desfocar o fundo", "Fundo em preto e branco",
    ];

    private static readonly System.Windows.Media.Brush TextoOk = Congelar(Color.FromRgb(21, 122, 76));
    private static readonly System.Windows.Media.Brush TextoAtencao = Congelar(Color.FromRgb(166, 88, 0));
    private static readonly System.Windows.Media.Brush TextoErro = Congelar(Color.FromRgb(180, 35, 24));
    private static readonly System.Windows.Media.Brush TextoNormal = Congelar(Color.FromRgb(27, 35, 80));

    /// <summary>
    /// Only quarter turns, in degrees.
    /// </summary>
    private static readonly int[] Rotacoes = [0, 90, 180, 270];

    // Opcoes do painel de controles da imagem ao vivo.
    private static readonly (string Texto, uint Valor)[] IsosLiveView =
    [
        ("ISO 400", 0x58), ("ISO 800", 0x60), ("ISO 1600", 0x68), ("ISO 3200", 0x70), ("ISO 6400", 0x78),
    ];

    /// <summary>
    /// As with the ISO table, each Valor is a fixed code kept next to its label and is not computed
    /// from the text. The label and the code must be edited together.
    /// </summary>
    private static readonly (string Texto, uint Valor)[] VelocidadesLiveView =
    [
        ("1/15", 0x58), ("1/30", 0x60), ("1/60", 0x68), ("1/125", 0x70),
    ];

    // Resolucao e frequencia da webcam.
    private static readonly (string Texto, ResolucaoWebcam Valor)[] ResolucoesWebcam =
    [
        ("Automática (a melhor da webcam)", ResolucaoWebcam.Automatica),
        ("Full HD (1920x1080)", ResolucaoWebcam.FullHd),
        ("HD (1280x720)", ResolucaoWebcam.Hd),
    ];

    /// <summary>
    /// 0 stands for leaving the frequency to the webcam, as its label says. The other values are
    /// mains frequencies in hertz, and 60 Hz is listed first.
    /// </summary>
    private static readonly (string Texto, int Valor)[] FrequenciasWebcam =
    [
        ("60 Hz (Brasil)", 60),
        ("50 Hz", 50),
        ("Automática da webcam", 0),
    ];

    // Cada texto editavel, com o nome que aparece na lista.
    private static readonly Dictionary<string, string> RotulosTextos = new()
    {
        ["TocarParaComecar"] = "Tela inicial",
        ["EscolhaModelo"] = "Escolha do modelo",
        ["FotoDeTotal"] = "Foto {0} de {1}",
        ["Sorria"] = "No disparo",
        ["Preparando"] = "Processando",
        ["Repetir"] = "Botão Repetir",
        ["Continuar"] = "Botão Continuar",
        ["Imprimir"] = "Botão Imprimir",
        ["Imprimindo"] = "Imprimindo",
        ["Copias"] = "Cópias",
        ["Concluir"] = "Botão Concluir",
        ["Cancelar"] = "Botão Cancelar",
        ["LeiaQrCode"] = "Junto do QR code",
        ["LimiteAtingido"] = "Limite de impressões",
        ["CameraIndisponivel"] = "Câmera indisponível",
        ["FotoPronta"] = "Título da tela final",
        ["ToqueNoModelo"] = "Dica da escolha do modelo",
        ["EnfeiteTitulo"] = "Título dos emojis",
        ["EnfeiteDica"] = "Dica dos emojis",
        ["SemEnfeites"] = "Botão sem enfeites",
        ["Pronto"] = "Botão Pronto",
        ["ImpressaoAguardando"] = "Impressora sem papel",
        ["CadastroNome"] = "Cadastro: pergunta do nome",
        ["CadastroWhatsApp"] = "Cadastro: pergunta do WhatsApp",
        ["CadastroEmail"] = "Cadastro: pergunta do e-mail",
        ["CadastroPasso"] = "Cadastro: {0} de {1}",
        ["CadastroOpcional"] = "Cadastro: dica de campo opcional",
        ["CadastroVoltar"] = "Cadastro: botão Voltar",
        ["CadastroProximo"] = "Cadastro: botão Próximo",
        ["CadastroPular"] = "Cadastro: botão Pular",
        ["CadastroConcluir"] = "Cadastro: botão Concluir",
        ["CadastroSim"] = "Cadastro: botão Sim",
        ["CadastroNao"] = "Cadastro: botão Não",
        ["CadastroAceiteTitulo"] = "Cadastro: título do aceite",
        ["CadastroAceite"] = "Cadastro: aceite ({0} = organizador)",
        ["CadastroObrigatorio"] = "Cadastro: campo obrigatório vazio",
        ["CadastroEscolha"] = "Cadastro: escolha obrigatória",
        ["CadastroEmailInvalido"] = "Cadastro: e-mail errado",
        ["CadastroCelularInvalido"] = "Cadastro: celular errado",
        ["EmailBotao"] = "Botão E-mail",
        ["EmailTitulo"] = "E-mail: título",
        ["EmailFrase"] = "E-mail: frase",
        ["EmailEnviar"] = "E-mail: botão Enviar",
        ["EmailPronto"] = "E-mail: aviso depois de Enviar",
        ["SemInternet"] = "Sem internet: faixa da tela final",
        ["BaixarAgora"] = "Sem internet: QR da foto direto da cabine",
        ["ReceberDepoisQr"] = "Sem internet: QR da nuvem (receber depois)",
        ["ReceberDepoisEmail"] = "Sem internet: botão Receber depois por e-mail",
        ["ReceberDepoisPronto"] = "Sem internet: aviso depois do Receber depois",
    };

    /// <summary>
    /// Neither key here has an entry in RotulosTextos, so they get no label from that table.
    /// </summary>
    private static readonly HashSet<string> TextosSemUso = ["Prepare", "Obrigado"];

    /// <summary>Entra na conta da licenca com o e-mail e a senha digitados.</summary>
    private async Task EntrarContaAsync()
    {
        // Both buttons are disabled before the await, so a second click cannot start another
        // sign-in while the first is still running.
        BtnEntrarConta.IsEnabled = false;
        BtnVerificarNovamente.IsEnabled = false;
        TxtSituacaoLicenca.Text = "Conectando…";

        // The e-mail text and the password go to the licence service as typed. The call returns
        // whether sign-in worked, plus a message for the failure case.
        var (entrou, mensagem) = await _contexto.Licenca.EntrarAsync(TxtEmailConta.Text, TxtSenhaConta.Password);

        // No limite de computadores a senha continua digitada.
        bool noLimite = !entrou && _contexto.Licenca.UltimoErroFoiLimite;
        if (!noLimite)
            TxtSenhaConta.Password = "";

        BtnEntrarConta.IsEnabled = true;
        BtnVerificarNovamente.IsEnabled = true;
        // The account area is redrawn before the limit block and the error text are set, so those
        // two settings are the last word for this attempt.
        MostrarConta();

        BlocoLimiteComputadores.Visibility = noLimite ? Visibility.Visible : Visibility.Collapsed;
        // When not at the limit, an empty list is passed, which clears any computers left from an
        // earlier failed attempt.
        PreencherAparelhos(ListaAparelhosLimite,
            noLimite ? _contexto.Licenca.AparelhosNoLimite : Array.Empty<AparelhoConta>(), true);
        // "Verificar novamente" is hidden only when the limit block actually lists computers. If
        // the limit was hit but the list came back empty, the button stays so the operator still
        // has a way to retry.
        BtnVerificarNovamente.Visibility = noLimite && _contexto.Licenca.AparelhosNoLimite.Count > 0
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The device list is loaded in the background and not awaited, so this method returns
        // without waiting for it.
        if (entrou)
            _ = CarregarAparelhosAsync();
        if (!entrou)
        {
            // The failure message is shown in the error colour. It is written after MostrarConta
            // so nothing in this method overwrites it.
            TxtSituacaoLicenca.Text = mensagem;
            TxtSituacaoLicenca.Foreground = TextoErro;
        }
    }
}
