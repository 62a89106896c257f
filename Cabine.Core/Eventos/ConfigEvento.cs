/*
 * The settings of one event, saved inside evento.json: the session timings, what the guest screens
 * show and how they look, printing and digital delivery, the photo effects and green screen, the
 * sign-up form and the editable texts. Image settings hold file names inside the event's folder.
 * The switches the final screen reads (UsaImpressao, BotaoImprimirLigado, QrLigado) follow from
 * the operator's choices and the delivery type.
 */
using System.Text.Json.Serialization;
using Cabine.Core.Config;
using Cabine.Core.Efeitos;
using Cabine.Core.Layout;

namespace Cabine.Core.Eventos;

/// <summary>Configurações de um evento.</summary>
public sealed class ConfigEvento
{
    // ------------------------------------------------------------- sessão

    /// <summary>Equipamento do evento; nulo usa o padrão da máquina.</summary>
    public TipoEquipamento? Equipamento { get; set; }
    /// <summary>Contagem antes da primeira foto, em segundos.</summary>
    public int SegundosAntesPrimeiraFoto { get; set; } = 5;
    /// <summary>Contagem antes das demais fotos, em segundos.</summary>
    public int SegundosAntesDemaisFotos { get; set; } = 3;
    /// <summary>Contagem de cada pose (índice 0 = pose 1); 0 ou ausente usa as contagens acima.</summary>
    public List<int> SegundosPorPose { get; set; } = [];
    /// <summary>Tempo da revisão de cada foto, em segundos (0 = sem revisão).</summary>
    public int SegundosRevisao { get; set; } = 3;
    /// <summary>Tempo da tela final, em segundos (0 = sem contagem).</summary>
    public int SegundosTelaFinal { get; set; } = 30;
    /// <summary>Sem toque por este tempo, a tela volta ao início.</summary>
    public int SegundosInatividade { get; set; } = 60;
    /// <summary>Tempo para enfeitar a foto com emojis, em segundos.</summary>
    public int SegundosEnfeitar { get; set; } = 60;
    /// <summary>Quanto antes do fim da contagem o disparo é pedido, em milissegundos.</summary>
    public int AntecipacaoDisparoMs { get; set; }
    /// <summary>Tela branca no disparo (flash de tela).</summary>
    public bool TelaBrancaNoDisparo { get; set; }
    /// <summary>Mostra as miniaturas das fotos já tiradas na captura.</summary>
    public bool MostrarMiniaturas { get; set; } = true;
    /// <summary>Botão Repetir na revisão.</summary>
    public bool MostrarBotaoRepetir { get; set; } = true;
    /// <summary>Esconde o botão Cancelar da captura.</summary>
    public bool OcultarBotaoCancelar { get; set; }
    /// <summary>Espelha a imagem ao vivo, como um espelho.</summary>
    public bool EspelharTela { get; set; } = true;
    /// <summary>Espelha também a foto tirada.</summary>
    public bool EspelharFoto { get; set; }
    /// <summary>Mostra a imagem ao vivo dentro da arte, no espaço da foto.</summary>
    public bool LiveViewNaArte { get; set; }
    /// <summary>Mostra a imagem ao vivo na tela inicial.</summary>
    public bool LiveViewNaTelaInicial { get; set; }
    /// <summary>Pede o aceite do termo de uso da imagem antes das fotos.</summary>
    public bool PedirTermoImagem { get; set; }
    /// <summary>Mostra as animações no espelho.</summary>
    public bool AnimacoesNoEspelho { get; set; } = true;
    /// <summary>Vídeos de animação que este evento não usa.</summary>
    public List<string> AnimacoesDesligadas { get; set; } = [];
    /// <summary>Pasta dos vídeos da contagem; vazia usa a contagem desenhada.</summary>
    public string? PastaVideosContagem { get; set; }

    // ---------------------------------------------------- exemplo e foto

    /// <summary>Tipo das fotos de exemplo das prévias.</summary>
    public TipoExemplo TipoExemplo { get; set; } = TipoExemplo.Pessoas;
    /// <summary>Pasta com fotos de exemplo próprias; vazia gera as de exemplo.</summary>
    public string? PastaFotosExemplo { get; set; }
    /// <summary>Filtro da foto.</summary>
    public FiltroFoto Filtro { get; set; } = FiltroFoto.Nenhum;
    /// <summary>Efeito no fundo da foto.</summary>
    public ModoFundo Fundo { get; set; } = ModoFundo.Nenhum;
    /// <summary>Fundos escolhidos para a troca de fundo (arquivos do evento ou fundos prontos).</summary>
    public List<string> FundosFoto { get; set; } = [];
    /// <summary>Fundo único de versões antigas; a lista FundosFoto o substitui.</summary>
    public string? ImagemFundoFoto { get; set; }
    /// <summary>Suaviza a pele.</summary>
    public bool PeleSuave { get; set; }
    /// <summary>Efeito artístico (fora de uso: fica em Nenhum).</summary>
    public EfeitoArtistico Efeito { get; set; } = EfeitoArtistico.Nenhum;
    /// <summary>Cor da tela verde.</summary>
    public CorTelaVerde CorTelaVerde { get; set; } = CorTelaVerde.Verde;
    /// <summary>Cor pegada na foto de teste ("#RRGGBB").</summary>
    public string? CorTelaVerdeEscolhida { get; set; }
    /// <summary>Sensibilidade da tela verde (0 a 100).</summary>
    public int SensibilidadeTelaVerde { get; set; } = 50;
    /// <summary>Suavidade da borda na tela verde (0 a 100).</summary>
    public int SuavidadeTelaVerde { get; set; } = 30;
    /// <summary>Tira o reflexo verde da pele.</summary>
    public bool TirarReflexoVerde { get; set; } = true;
    /// <summary>Limpa a tela verde com a IA de pessoas.</summary>
    public bool TelaVerdeComIa { get; set; }
    /// <summary>Oferece os emojis para enfeitar a foto.</summary>
    public bool EnfeitarComEmojis { get; set; }
    /// <summary>Emojis da paleta de enfeites.</summary>
    public string Emojis { get; set; } = "😀 😍 🥳 😎 ❤️ 🎉 👑 🕶️ ⭐ ✨ 🔥 👍";

    // ------------------------------------------------------------ visual

    /// <summary>Cor de fundo das telas ("#AARRGGBB"); vazia usa a do programa.</summary>
    public string? CorFundo { get; set; }
    /// <summary>Cor de destaque (botões).</summary>
    public string? CorDestaque { get; set; }
    /// <summary>Cor dos textos; vazia usa branco.</summary>
    public string? CorTexto { get; set; }
    /// <summary>Cor da contagem; vazia usa a de destaque.</summary>
    public string? CorContagem { get; set; }
    /// <summary>Fonte dos títulos (instalada no Windows).</summary>
    public string? FonteTitulos { get; set; }
    /// <summary>Arquivo de fonte importado para os títulos, na pasta do evento.</summary>
    public string? ArquivoFonteTitulos { get; set; }
    /// <summary>Imagem de fundo da tela inicial (deitada).</summary>
    public string? ImagemFundo { get; set; }
    /// <summary>Imagem de fundo da tela inicial em pé.</summary>
    public string? ImagemFundoEmPe { get; set; }
    /// <summary>Imagem de fundo das outras telas (deitada).</summary>
    public string? ImagemFundoTelas { get; set; }
    /// <summary>Imagem de fundo das outras telas em pé.</summary>
    public string? ImagemFundoTelasEmPe { get; set; }
    /// <summary>Imagem mostrada no disparo.</summary>
    public string? ImagemSorria { get; set; }
    /// <summary>Logo do evento.</summary>
    public string? LogoEvento { get; set; }
    /// <summary>Canto do logo.</summary>
    public PosicaoLogo PosicaoLogo { get; set; } = PosicaoLogo.InferiorDireita;
    /// <summary>Tamanho do logo.</summary>
    public TamanhoLogo TamanhoLogo { get; set; } = TamanhoLogo.Medio;
    /// <summary>Tira a marca do programa das telas.</summary>
    public bool SemMarcaIxtaLia { get; set; }
    /// <summary>Textos das telas.</summary>
    public TextosEvento Textos { get; set; } = new();

    // ----------------------------------------------------- entrega

    /// <summary>Como o evento entrega as fotos.</summary>
    public TipoEntrega TipoEntrega { get; set; } = TipoEntrega.Completa;
    /// <summary>Botão Imprimir na tela final.</summary>
    public bool MostrarBotaoImprimir { get; set; } = true;
    /// <summary>Imprime sozinho ao fim da sessão.</summary>
    public bool ImprimirAutomaticamente { get; set; }
    /// <summary>Cópias escolhidas de início.</summary>
    public int CopiasPadrao { get; set; } = 1;
    /// <summary>Cópias que uma sessão pode imprimir.</summary>
    public int MaxCopiasPorSessao { get; set; } = 2;
    /// <summary>Impressões do evento inteiro (0 = sem limite).</summary>
    public int MaxImpressoesEvento { get; set; }
    /// <summary>QR code da foto na tela final.</summary>
    public bool MostrarQrCode { get; set; } = true;
    /// <summary>Botão de receber a foto por e-mail na tela final.</summary>
    public bool EmailLigado { get; set; }
    /// <summary>Galeria do evento no site.</summary>
    public bool GaleriaOnline { get; set; } = true;
    /// <summary>Senha da galeria online; vazia deixa aberta.</summary>
    public string? SenhaGaleria { get; set; }
    /// <summary>Lado maior da foto digital, em pixels.</summary>
    public int TamanhoFotoDigital { get; set; } = 1600;
    /// <summary>Cadastro do convidado.</summary>
    public ConfigCadastro Cadastro { get; set; } = new();
    /// <summary>Link em que o cliente monta a marca do evento; nulo sem link.</summary>
    public LinkMarcaCliente? LinkMarca { get; set; }

    /// <summary>O evento entrega foto digital (QR code, e-mail).</summary>
    [JsonIgnore]
    public bool EntregaDigital => TipoEntrega != TipoEntrega.SoImpressa;
    /// <summary>O evento entrega foto impressa.</summary>
    [JsonIgnore]
    public bool EntregaImpressa => TipoEntrega != TipoEntrega.SoDigital;
    /// <summary>O evento imprime: entrega impressa, pelo botão ou sozinho.</summary>
    [JsonIgnore]
    public bool UsaImpressao => EntregaImpressa && (MostrarBotaoImprimir || ImprimirAutomaticamente);
    /// <summary>O botão Imprimir aparece na tela final.</summary>
    [JsonIgnore]
    public bool BotaoImprimirLigado => UsaImpressao && MostrarBotaoImprimir;
    /// <summary>O QR code aparece na tela final.</summary>
    [JsonIgnore]
    public bool QrLigado => EntregaDigital && MostrarQrCode;
    /// <summary>O cadastro pede o e-mail para mandar a foto.</summary>
    [JsonIgnore]
    public bool EmailDoCadastroLigado => Cadastro.Ligado && Cadastro.MandarFotoPorEmail;

    /// <summary>Contagem da pose (1 em diante): a própria da pose ou a primeira/demais.</summary>
    public int SegundosDaPose(int numero)
    {
        int indice = numero - 1;
        if (indice >= 0 && indice < SegundosPorPose.Count && SegundosPorPose[indice] > 0)
            return SegundosPorPose[indice];
        return numero <= 1 ? SegundosAntesPrimeiraFoto : SegundosAntesDemaisFotos;
    }
}
