/*
 * Holds the kiosk's shared settings, active event and long-running services, and builds them in a
 * fixed order in the constructor. Settings are loaded first and their secret fields are opened
 * before anything can save them. The installer choice is applied next, then the event repository
 * is opened, with fallback folders, and the active event is loaded. Services receive lambdas over
 * Config, Repositorio and Evento rather than copies, so they see later changes. Saving re-protects
 * secrets under a lock, and the person-segmentation model opens lazily with a retry throttle.
 */
using System.IO;
using Cabine.App.Camera;
using Cabine.App.Compartilhar;
using Cabine.App.Impressao;
using Cabine.App.Infra;
using Cabine.App.Licencas;
using Cabine.Core.Config;
using Cabine.Core.Efeitos;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.App;

/// <summary>Estado e serviços da cabine. As telas leem de configuração e do evento ativo daqui.</summary>
public sealed class ContextoCabine : IDisposable
{
    /// <summary>
    /// Secrets must be opened before AplicarEscolhaDaInstalacao, because that method can call
    /// SalvarConfig, which protects whatever is in memory. If the fields still held protected text,
    /// it would be protected a second time. Repositorio must exist before CarregarEvento, which
    /// reads its PastaRaiz.
    /// </summary>
    public ContextoCabine(string pastaDados)
    {
        PastaDados = pastaDados;
        Directory.CreateDirectory(PastaDados);

        Config = ArquivoJson.Carregar<ConfigCabine>(ArquivoConfig, () => new ConfigCabine());
        AbrirSegredos();
        AplicarEscolhaDaInstalacao();

        Repositorio = AbrirRepositorio();
        CarregarEvento();

        Camera = CriarCamera();
        Impressao = new ServicoImpressao(() => Config);
        // The root-folder and active-folder lambdas let the photo server follow a repository
        // swapped later by CarregarEvento.
        ServidorFotos = new ServidorFotos(
            () => Repositorio.PastaRaiz, Config.PortaServidor, PastaDoEventoAtivo);
        ServidorFotos.Iniciar();

        Nuvem = new ServicoNuvem(() => Config, () => Repositorio, () => Evento?.Id);
        Nuvem.Iniciar();
        VigiaNuvem = new VigiaNuvem(Nuvem);
        VigiaNuvem.Iniciar();

        Licenca = new ServicoLicenca(Config, SalvarConfig);
        Licenca.Iniciar();
        RelatorioErros = new ServicoRelatorioErros(() => Config, PastaDados, Licenca.Maquina);
        RelatorioErros.Iniciar();

        // Updates are only allowed when cloud sync is off or has nothing pending.
        Atualizacao = new ServicoAtualizacao(Config, () =>
            !Nuvem.Ativa || Nuvem.Pendentes == 0);
        Atualizacao.Iniciar();
    }

    internal ServicoAtualizacao Atualizacao { get; }
    internal ServicoRelatorioErros RelatorioErros { get; }
    internal ServicoLicenca Licenca { get; }
    internal ServicoNuvem Nuvem { get; }
    internal VigiaNuvem VigiaNuvem { get; }
    internal ServidorFotos ServidorFotos { get; }

    /// <summary>Escolhida no instalador (instalacao.ini): passa a valer uma vez por instalação.</summary>
    private void AplicarEscolhaDaInstalacao()
    {
        try
        {
            var arquivo = Path.Combine(AppContext.BaseDirectory, "instalacao.ini");
            if (!File.Exists(arquivo)) return;
            string? tipo = null;
            string? instalado = null;
            foreach (var linha in File.ReadAllLines(arquivo))
            {
                // Splitting into at most two parts keeps any '=' inside the value.
                var parte = linha.Split('=', 2);
                if (parte.Length != 2) continue;
                if (parte[0].Trim().Equals("Tipo", StringComparison.OrdinalIgnoreCase))
                    tipo = parte[1].Trim();
                else if (parte[0].Trim().Equals("Instalado", StringComparison.OrdinalIgnoreCase))
                    instalado = parte[1].Trim();
            }
            // Both keys are required; a missing one leaves the settings untouched.
            if (tipo is null || instalado is null || Config.InstalacaoAplicada == instalado) return;

            // Any text other than espelho or totem, compared case-insensitively, falls to Cabine.
            Config.TipoPadrao = tipo.ToLowerInvariant() switch
            {
                "espelho" => TipoEquipamento.Espelho,
                "totem" => TipoEquipamento.Totem,
                _ => TipoEquipamento.Cabine
            };
            Config.EspelhoMagico = Config.TipoPadrao == TipoEquipamento.Espelho;
            Config.InstalacaoAplicada = instalado;
            SalvarConfig();
            Log.Info("Escolha da instalação aplicada: " +
                     TiposEquipamento.Nome(Config.TipoPadrao) + ".");
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível ler a escolha da instalação.", ex);
        }
    }

    /// <summary>Verdadeiro quando o drive/caminho de eventos do config sumiu e a cabine está num local reserva.</summary>
    public bool PastaEventosIndisponivel { get; private set; }

    /// <summary>
    /// Returns null when there is no active event.
    /// </summary>
    private string? PastaDoEventoAtivo() => Evento is null ? null : Repositorio.Pasta(Evento);

    /// <summary>
    /// Tries the configured folder first, then the fallbacks in order. The last folder is created
    /// outside any try, so its exception reaches the caller.
    /// </summary>
    private RepositorioEventos AbrirRepositorio()
    {
        try
        {
            var repositorio = new RepositorioEventos(Config.PastaEventos);
            PastaEventosIndisponivel = false;
            return repositorio;
        }
        catch (Exception ex)
        {
            // The flag is still true from an earlier failure when CarregarEvento retries, so a
            // folder that stays missing is logged only once.
            if (!PastaEventosIndisponivel)
                Log.Erro($"Pasta de eventos não encontrada: {Config.PastaEventos}. Usando a pasta padrão.", ex);
            PastaEventosIndisponivel = true;
        }

        foreach (var reserva in new[]
        {
            Path.Combine(PastaDados, "Eventos"),
            Path.Combine(@"C:\CabineFotos", "Eventos"),
            Path.Combine(Path.GetTempPath(), "IxtaLia", "Eventos")
        })
        {
            try { return new RepositorioEventos(reserva); }
            catch (Exception ex) { Log.Erro($"Pasta de eventos reserva indisponível: {reserva}.", ex); }
        }
        return new RepositorioEventos(Path.Combine(Path.GetTempPath(), "IxtaLia-Eventos"));
    }

    /// <summary>Os campos sigilosos passam por Segredos: no disco ficam protegidos,
    /// na memória seguem em claro; os que não puderam ser lidos voltam ao disco como estavam.</summary>
    private static readonly string[] CamposSecretos = ["ChaveNuvem", "LicencaChave", "LicencaToken"];
    /// <summary>
    /// WifiSenha is read and opened like the other secrets but is not re-protected on save, and it
    /// never triggers migration.
    /// </summary>
    private static readonly string[] CamposLidos = [.. CamposSecretos, "WifiSenha"];
    /// <summary>
    /// Maps a field name to the protected text that could not be opened. It is written back
    /// unchanged while the field stays empty in memory, so a secret that cannot be read is not
    /// wiped from disk.
    /// </summary>
    private readonly Dictionary<string, string> _segredosIlegiveis = [];

    private void AbrirSegredos()
    {
        // Empty fields are skipped, plain-text fields stay as loaded, and protected fields are
        // replaced by their opened value.
        foreach (var campo in CamposLidos)
        {
            try
            {
                var cifrado = Segredo(campo);
                if (string.IsNullOrEmpty(cifrado)) continue;
                if (!Segredos.Protegido(cifrado))
                {
                    // Legado em claro: carregado como está e protegido no próximo salvamento.
                    _migrarSegredos |= CamposSecretos.Contains(campo);
                    continue;
                }
                var claro = Segredos.Abrir(cifrado, out var ilegivel);
                // When ilegivel is set, the original protected text is kept for
                // SalvarConfigTravado.
                if (ilegivel) _segredosIlegiveis[campo] = cifrado;
                DefinirSegredo(campo, claro);
            }
            catch (Exception ex)
            {
                // On any exception the field is cleared in memory, so the account has to be
                // entered again.
                Log.Aviso("Não foi possível abrir os dados da conta; entre de novo com a conta.", ex);
                DefinirSegredo(campo, null);
            }
        }
    }

    private bool _migrarSegredos;

    /// <summary>
    /// Unknown field names read as null, and DefinirSegredo ignores them.
    /// </summary>
    private string? Segredo(string campo) => campo switch
    {
        "ChaveNuvem" => Config.ChaveNuvem,
        "LicencaChave" => Config.LicencaChave,
        "LicencaToken" => Config.LicencaToken,
        "WifiSenha" => Config.WifiSenha,
        _ => null
    };

    private void DefinirSegredo(string campo, string? valor)
    {
        switch (campo)
        {
            case "ChaveNuvem": Config.ChaveNuvem = valor; break;
            case "LicencaChave": Config.LicencaChave = valor; break;
            case "LicencaToken": Config.LicencaToken = valor; break;
            case "WifiSenha": Config.WifiSenha = valor; break;
        }
    }

    public string PastaDados { get; }
    public string ArquivoConfig => Path.Combine(PastaDados, "config.json");

    public ConfigCabine Config { get; }
    public RepositorioEventos Repositorio { get; private set; } = null!;
    public Evento? Evento { get; private set; }
    public EstadoEvento Estado { get; private set; } = new();
    public ICamera Camera { get; private set; } = null!;
    public ServicoImpressao Impressao { get; }

    /// <summary>Pastas onde ficam as IAs e seus modelos (app, dados locais do usuário, desenvolvimento).</summary>
    public static string[] PastasModelos
    {
        // Folders are listed in search order: next to the executable, the user's local application
        // data, then the development folder when it applies.
        get
        {
            var aoLado = Path.Combine(AppContext.BaseDirectory, "Modelos");
            var usuario = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxtaLia", "Modelos");
            return [aoLado, usuario, .. PastaModelosDeDesenvolvimento];
        }
    }

    /// <summary>
    /// The development folder is included only when the app runs from under that base directory.
    /// </summary>
    private static string[] PastaModelosDeDesenvolvimento => AppContext.BaseDirectory.StartsWith(
        @"C:\Cabine\", StringComparison.OrdinalIgnoreCase)
        ? [@"C:\Cabine\modelos_ia"]
        : [];

    /// <summary>Há algum modelo de recorte de pessoas instalado?</summary>
    public static bool IaPessoasInstalada => SegmentadorPessoas.EncontrarModelo(PastasModelos) is not null;

    private DateTime? _iaUltimaTentativa;
    private bool _avisouIaAusente;
    /// <summary>
    /// Guards the lazy open of the model and its disposal in Dispose, so the two never overlap.
    /// </summary>
    private readonly object _travaIa = new();

    /// <summary>Recorte de pessoas para a troca de fundo. Abre o modelo uma vez; se não houver, tenta de novo em minutos.</summary>
    public SegmentadorPessoas? IaPessoas
    {
        get
        {
            // Example: if an attempt at 10:00 finds no model, calls at 10:01 return null at once,
            // and the first call after 10:02 searches again. A model that is found but fails to
            // open is retried the same way, because _iaPessoas stays null.
            lock (_travaIa)
            {
                if (_iaPessoas is not null) return _iaPessoas;
                if (_iaUltimaTentativa is not null && DateTime.UtcNow - _iaUltimaTentativa.Value <= TimeSpan.FromMinutes(2))
                    return null;
                _iaUltimaTentativa = DateTime.UtcNow;
                var modelo = SegmentadorPessoas.EncontrarModelo(PastasModelos);
                if (modelo is null)
                {
                    // The missing-model warning is logged only once per instance, however often
                    // the search repeats.
                    if (!_avisouIaAusente)
                    {
                        _avisouIaAusente = true;
                        Log.Aviso("IA de pessoas não instalada: troca de fundo desligada.");
                    }
                    return null;
                }
                try
                {
                    _iaPessoas = new SegmentadorPessoas(modelo);
                    Log.Info("IA de pessoas aberta: " + modelo);
                }
                catch (Exception ex)
                {
                    Log.Erro("Não foi possível abrir a IA de pessoas.", ex);
                }
                return _iaPessoas;
            }
        }
    }
    private SegmentadorPessoas? _iaPessoas;

    /// <summary>O recorte de pessoas, só quando a troca de fundo (efeitos da câmera) está pedindo.</summary>
    public SegmentadorPessoas? IaPara(OpcoesEfeitos efeitos) => efeitos.UsaIa ? IaPessoas : null;

    /// <summary>O que exibir agora: efeitos do evento (com o fundo escolhido na hora).</summary>
    public OpcoesEfeitos OpcoesEfeitos(Evento evento, string? fundo = null) => new(
        evento.Config.Fundo,
        BibliotecaFundos.Caminho(fundo ?? BibliotecaFundos.DoEvento(evento.Config, Repositorio.Pasta(evento)).FirstOrDefault(),
            Repositorio.Pasta(evento)),
        evento.Config.PeleSuave,
        EfeitosArtisticos.Valido(evento.Config.Efeito),
        OpcoesTelaVerde(evento.Config));

    /// <summary>A tela verde entregue pela câmera na hora, com as regras do evento.</summary>
    public static OpcoesTelaVerde OpcoesTelaVerde(ConfigEvento c) => new(
        c.CorTelaVerde, c.CorTelaVerdeEscolhida,
        Math.Clamp(c.SensibilidadeTelaVerde, 0, 100), Math.Clamp(c.SuavidadeTelaVerde, 0, 100),
        c.TirarReflexoVerde, c.TelaVerdeComIa);

    /// <summary>
    /// Exceptions are logged, not thrown, so callers such as ServicoLicenca do not need to handle
    /// save failures.
    /// </summary>
    public void SalvarConfig()
    {
        try
        {
            lock (_travaConfig) SalvarConfigTravado();
        }
        catch (Exception ex) { Log.Erro("Falha ao salvar a configuração da cabine.", ex); }
    }

    private readonly object _travaConfig = new();
    private void SalvarConfigTravado()
    {
        // Secrets are replaced on a JSON copy, so Config keeps the opened values in memory. If
        // serialization does not produce an object, Config is saved as it is.
        if (System.Text.Json.JsonSerializer.SerializeToNode(Config, ArquivoJson.Opcoes)
            is not System.Text.Json.Nodes.JsonObject json)
        {
            ArquivoJson.Salvar(ArquivoConfig, Config);
            return;
        }
        foreach (var campo in CamposLidos)
        {
            var valor = Segredo(campo);
            // Only the fields in CamposSecretos reach Segredos.Proteger.
            if (!CamposSecretos.Contains(campo))
            {
                // WifiSenha: gravada como está; vazia, volta o valor ilegível original.
                if (string.IsNullOrEmpty(valor) && _segredosIlegiveis.TryGetValue(campo, out var orig))
                    json[campo] = orig;
                continue;
            }
            // A non-empty value is protected and replaces any unreadable original. An empty value
            // restores that original if one exists, otherwise it is saved as empty.
            if (!string.IsNullOrEmpty(valor))
            {
                json[campo] = Segredos.Proteger(valor);
                _segredosIlegiveis.Remove(campo);
            }
            else if (_segredosIlegiveis.TryGetValue(campo, out var orig))
                json[campo] = orig;
        }
        ArquivoJson.Salvar(ArquivoConfig, json);
        if (_migrarSegredos)
        {
            _migrarSegredos = false;
            ArquivoJson.Salvar(ArquivoConfig, json);
        }
    }

    /// <summary>
    /// The id is saved before reloading, so the choice persists even if loading the event fails.
    /// </summary>
    public void AtivarEvento(string? id)
    {
        Config.EventoAtivoId = id;
        SalvarConfig();
        CarregarEvento();
        Log.Info("Evento ativo: " + (id ?? "(nenhum)"));
    }

    public void CarregarEvento()
    {
        // While a fallback folder is in use, PastaRaiz differs from the configured folder, so
        // every call retries the configured folder and returns to it once it reappears.
        if (!string.Equals(Repositorio.PastaRaiz, Config.PastaEventos, StringComparison.OrdinalIgnoreCase))
            Repositorio = AbrirRepositorio();
        try
        {
            Evento = string.IsNullOrWhiteSpace(Config.EventoAtivoId)
                ? null
                : Repositorio.Carregar(Config.EventoAtivoId);

            // No event gives fresh, empty counters instead of loading state.
            Estado = Evento is null ? new EstadoEvento() : Repositorio.CarregarEstado(Evento);
        }
        catch (Exception ex)
        {
            // Um drive/arquivo sumido não pode derrubar o App antes da janela abrir:
            // a cabine segue no modo "sem evento".
            Log.Erro("Não foi possível abrir o evento ativo; a cabine abre sem evento.", ex);
            Evento = null;
            Estado = new EstadoEvento();
        }
        if (Evento is not null)
        {
            // Folder creation failing is logged but keeps the event active.
            try { Repositorio.CriarPastas(Evento); }
            catch (Exception ex) { Log.Erro("Não foi possível criar as pastas do evento (o drive pode ter sido retirado).", ex); }
            // Modelo em segundo plano: o primeiro clique com efeitos não espera na fila.
            if (OpcoesEfeitos(Evento).UsaIa) _ = Task.Run(() => IaPessoas);
        }
    }

    /// <summary>
    /// Does nothing without an active event, and errors are only logged; SalvarEstado below follows
    /// the same rule.
    /// </summary>
    public void SalvarEvento()
    {
        if (Evento is null) return;
        try { Repositorio.Salvar(Evento); }
        catch (Exception ex) { Log.Erro("Falha ao salvar o evento.", ex); }
    }

    public void SalvarEstado()
    {
        if (Evento is null) return;
        try { Repositorio.SalvarEstado(Evento, Estado); }
        catch (Exception ex) { Log.Erro("Falha ao salvar os contadores do evento.", ex); }
    }

    /// <summary>true se as configurações de câmera mudaram desde a criação da instância atual.</summary>
    public bool CameraPrecisaRecriar()
    {
        // Compares the current camera type and key with the pair recorded by CriarCamera.
        var tipo = Config.Camera;
        var chave = ChaveCamera();
        return tipo != _cameraCriadaCom.tipo || chave != _cameraCriadaCom.chave;
    }

    private (TipoCamera tipo, string chave) _cameraCriadaCom;

    private string ChaveCamera() => Config.ChaveCamera();

    public void RecriarCamera()
    {
        // A failed close is only logged, so a new camera is still created.
        try { Camera.Dispose(); }
        catch (Exception ex) { Log.Aviso("Falha ao fechar a câmera anterior.", ex); }
        Camera = CriarCamera();
    }

    /// <summary>
    /// The services are stopped before the camera and printing are closed. The model is disposed
    /// under its lock so a background load in progress cannot race it.
    /// </summary>
    public void Dispose()
    {
        ServidorFotos?.Dispose();
        VigiaNuvem.Dispose();
        Nuvem.Dispose();
        Licenca.Dispose();
        Atualizacao.Dispose();
        RelatorioErros.Dispose();
        try { Camera.Dispose(); }
        catch (Exception ex) { Log.Aviso("Falha ao fechar a câmera.", ex); }
        Impressao.Dispose();
        lock (_travaIa) _iaPessoas?.Dispose();
    }

    private ICamera CriarCamera()
    {
        // The pair is recorded before the camera is built, and CameraPrecisaRecriar compares
        // against it.
        _cameraCriadaCom = (Config.Camera, ChaveCamera());
        Log.Info($"Câmera configurada: {Config.Camera}");
        // Any camera type not listed here falls to the Canon implementation.
        return Config.Camera switch
        {
            TipoCamera.Simulada => new CameraSimulada(),
            TipoCamera.Webcam => new CameraWebcam(Config),
            TipoCamera.Nikon => new CameraNikon(Config),
            TipoCamera.Sony => new CameraSony(Config),
            _ => new CameraCanon(Config)
        };
    }
}
