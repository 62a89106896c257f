/*
 * The machine settings, saved as config.json in the data folder: camera and its adjustments,
 * screen, printer and paper, the events folder and the active event, the lock screen, the local
 * network and Wi-Fi, the owner's site and the licence account. A missing file loads as these
 * defaults. ChaveCamera sums up the settings that only take effect when the camera is rebuilt.
 */
namespace Cabine.Core.Config;

/// <summary>Configuração da máquina (config.json).</summary>
public sealed class ConfigCabine
{
    // ------------------------------------------------------------- câmera

    /// <summary>Câmera usada pela cabine.</summary>
    public TipoCamera Camera { get; set; } = TipoCamera.Canon;
    /// <summary>Pasta das DLLs do EDSDK da Canon; vazia procura nas pastas conhecidas.</summary>
    public string? PastaEdsdk { get; set; }
    /// <summary>Ajustes da Canon escolhidos no painel: ID da propriedade (decimal) e valor.</summary>
    public Dictionary<string, uint> AjustesCamera { get; set; } = [];
    /// <summary>ISO da foto guardada para o ajuste da imagem ao vivo com flash.</summary>
    public uint? FotoIso { get; set; }
    /// <summary>Velocidade da foto guardada para o ajuste da imagem ao vivo com flash.</summary>
    public uint? FotoTv { get; set; }
    /// <summary>Clareia a imagem ao vivo (ISO/velocidade próprios) e volta à exposição da foto no disparo.</summary>
    public bool AjusteLiveViewFlash { get; set; }
    /// <summary>ISO da imagem ao vivo quando o ajuste com flash está ligado.</summary>
    public uint LiveViewIso { get; set; } = 0x68;
    /// <summary>Velocidade da imagem ao vivo quando o ajuste com flash está ligado.</summary>
    public uint LiveViewTv { get; set; } = 0x60;
    /// <summary>Imagem ao vivo a ~30 quadros por segundo (em vez de ~15).</summary>
    public bool LiveViewRapido { get; set; } = true;
    /// <summary>Mostra a imagem ao vivo também na tela da câmera.</summary>
    public bool MostrarLiveViewNaCamera { get; set; }
    /// <summary>Foca antes de cada foto.</summary>
    public bool FocoAutomatico { get; set; } = true;
    /// <summary>Espera um instante antes de pedir a foto (câmeras que perdem o disparo).</summary>
    public bool AtrasarCaptura { get; set; }
    /// <summary>Grava a foto também no cartão da câmera.</summary>
    public bool SalvarTambemNoCartao { get; set; }
    /// <summary>Dispara pela contagem, mesmo quando a câmera tem botão de disparo.</summary>
    public bool DisparoAutomatico { get; set; } = true;
    /// <summary>Rotação da imagem da câmera, em graus.</summary>
    public int RotacaoCamera { get; set; }

    /// <summary>Id do dispositivo da webcam escolhida; vazio escolhe sozinho.</summary>
    public string? WebcamId { get; set; }
    /// <summary>Nome da webcam escolhida (reserva quando o id muda).</summary>
    public string? WebcamNome { get; set; }
    /// <summary>Resolução pedida à webcam.</summary>
    public ResolucaoWebcam ResolucaoWebcam { get; set; } = ResolucaoWebcam.Automatica;
    /// <summary>Frequência da rede elétrica em Hz (60, 50) ou 0 para a webcam decidir.</summary>
    public int WebcamFrequenciaRede { get; set; } = 60;
    /// <summary>Trava o foco e a luz da webcam depois de ajustados.</summary>
    public bool WebcamTravarFocoELuz { get; set; }

    // ---------------------------------------------------------- tela e uso

    /// <summary>Monitor em que a cabine abre (nome do dispositivo); vazio usa o principal.</summary>
    public string? Monitor { get; set; }
    /// <summary>Rotação da tela, em graus.</summary>
    public int RotacaoTela { get; set; }
    /// <summary>PIN do operador; vazio abre o painel sem pedir.</summary>
    public string? Pin { get; set; }
    /// <summary>Tela de bloqueio.</summary>
    public ConfigBloqueio Bloqueio { get; set; } = new();
    /// <summary>Botões da tela final e da revisão do lado esquerdo.</summary>
    public bool BotoesFinaisNaEsquerda { get; set; }
    /// <summary>As setas do teclado (ou controle) escolhem o botão na sessão.</summary>
    public bool SetasEscolhemBotao { get; set; }
    /// <summary>Abre o programa quando o Windows inicia.</summary>
    public bool IniciarComWindows { get; set; }
    /// <summary>Vídeos das animações do espelho e das etapas.</summary>
    public ConfigAnimacoes Animacoes { get; set; } = new();

    /// <summary>Equipamento padrão da máquina (eventos sem equipamento próprio).</summary>
    public TipoEquipamento TipoPadrao { get; set; } = TipoEquipamento.Cabine;
    /// <summary>A máquina foi instalada como espelho mágico.</summary>
    public bool EspelhoMagico { get; set; }
    /// <summary>Marca da escolha do instalador já aplicada (aplica uma vez por instalação).</summary>
    public string? InstalacaoAplicada { get; set; }

    // --------------------------------------------------- eventos e impressão

    /// <summary>Pasta-raiz dos eventos.</summary>
    public string PastaEventos { get; set; } = @"C:\CabineFotos\Eventos";
    /// <summary>Id do evento ativo; nulo sem evento.</summary>
    public string? EventoAtivoId { get; set; }
    /// <summary>Fila da impressora escolhida; nula escolhe a impressora de foto ligada.</summary>
    public string? Impressora { get; set; }
    /// <summary>Contagem do rolo de papel.</summary>
    public ConfigPapel Papel { get; set; } = new();
    /// <summary>Configurações do driver da DNP guardadas ("tirinha", "padrao"), em Base64.</summary>
    public Dictionary<string, string> PerfisDnp { get; set; } = [];
    /// <summary>Calibração de cada impressora, pela porta da fila.</summary>
    public Dictionary<string, CalibracaoImpressora> Calibracoes { get; set; } = [];

    // ------------------------------------------------------ rede e nuvem

    /// <summary>Porta do servidor de fotos local (QR sem internet).</summary>
    public int PortaServidor { get; set; } = 8080;
    /// <summary>Rede Wi-Fi mostrada no plano B sem internet.</summary>
    public string? WifiNome { get; set; }
    /// <summary>Senha dessa rede Wi-Fi.</summary>
    public string? WifiSenha { get; set; }
    /// <summary>O QR code leva à foto no site (nuvem), não ao servidor local.</summary>
    public bool QrPeloSite { get; set; }
    /// <summary>Endereço do site próprio do dono; vazio usa o da licença.</summary>
    public string? EnderecoSite { get; set; }
    /// <summary>Chave manual do site próprio.</summary>
    public string? ChaveNuvem { get; set; }
    /// <summary>Envia também as fotos de eventos que não são o ativo.</summary>
    public bool EnviarFotosEventosAntigos { get; set; }

    // ------------------------------------------------------------ licença

    /// <summary>Servidor de licenças; vazio usa o padrão.</summary>
    public string? ServidorLicencas { get; set; }
    /// <summary>E-mail da conta conectada.</summary>
    public string? LicencaEmail { get; set; }
    /// <summary>Chave da licença da conta.</summary>
    public string? LicencaChave { get; set; }
    /// <summary>Token da conta conectada.</summary>
    public string? LicencaToken { get; set; }
    /// <summary>Maior data do servidor já vista (contra relógio atrasado).</summary>
    public DateTime? LicencaMaiorDataVista { get; set; }
    /// <summary>A nuvem só funciona com a licença em dia.</summary>
    public bool ExigirLicencaNuvem { get; set; }
    /// <summary>Envia ao suporte os erros registrados.</summary>
    public bool EnviarRelatorioErros { get; set; } = true;

    /// <summary>A calibração da impressora; criada (sem ajuste) na primeira vez.</summary>
    public CalibracaoImpressora CalibracaoDe(string impressora)
    {
        if (!Calibracoes.TryGetValue(impressora, out var calibracao))
            Calibracoes[impressora] = calibracao = new CalibracaoImpressora();
        return calibracao;
    }

    /// <summary>
    /// Resumo dos ajustes que a câmera só lê ao ser criada; muda quando é preciso recriá-la.
    /// </summary>
    public string ChaveCamera() => string.Join("|", Camera, PastaEdsdk, WebcamId, WebcamNome,
        ResolucaoWebcam, WebcamFrequenciaRede, WebcamTravarFocoELuz);
}

/// <summary>Tela de bloqueio: a cabine fica travada até a senha ou o horário de liberação.</summary>
public sealed class ConfigBloqueio
{
    /// <summary>A cabine está bloqueada.</summary>
    public bool Ativo { get; set; }
    /// <summary>Senha (só números) para destravar; vazia usa o PIN do operador.</summary>
    public string? Senha { get; set; }
    /// <summary>Horário em que a cabine se libera sozinha; nulo só libera com a senha.</summary>
    public DateTime? LiberarEm { get; set; }
    /// <summary>Título da tela de bloqueio.</summary>
    public string Titulo { get; set; } = "Em breve";
    /// <summary>Mensagem da tela de bloqueio.</summary>
    public string Mensagem { get; set; } = "A cabine de fotos já vai começar.";
}
