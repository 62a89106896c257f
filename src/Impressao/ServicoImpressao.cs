/*
 * The print service the kiosk holds for its whole run. Enfileirar puts a job in an in-memory queue
 * and wakes a background worker (an STA thread, as WPF printing needs). Every few seconds, or when
 * woken, the worker resolves the configured printer, reads its Windows queue and the strip-cut
 * situation and publishes them; StatusMudou fires only when the reading changes. When the printer
 * is ready, the waiting jobs go out one copy at a time, so a failure resumes at the missing copy.
 * Strips stay in the queue while the two-inch cut is not guaranteed on that printer and go out as
 * soon as it is (confirmed by the operator or automatic on a DNP); test pages ("Teste " names) go
 * out anyway, since the operator confirms the cut on them. A job that fails MaxTentativas
 * times in a row is dropped and reported through TrabalhoDesistido with its copies not printed.
 * The constructor and the fields touch no print API, so the service can be built (and the worker
 * runs, reporting the failure as its status) where there is no Windows printing.
 */
using System.Printing;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.App.Impressao;

/// <summary>
/// A impressão da cabine: guarda os pedidos, manda para a impressora configurada quando ela está
/// pronta e acompanha o estado dela.
/// </summary>
public sealed partial class ServicoImpressao : IDisposable
{
    /// <summary>De quanto em quanto tempo confere a impressora sem ser chamado.</summary>
    private static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(5);
    /// <summary>Falhas seguidas ao mandar um trabalho antes de desistir dele.</summary>
    private const int MaxTentativas = 3;

    private readonly Func<ConfigCabine> _config;
    private readonly object _trava = new();
    /// <summary>Pedidos que ainda têm cópias para sair, na ordem de chegada.</summary>
    private readonly List<Pendente> _pendentes = [];
    private readonly AutoResetEvent _acordar = new(false);
    private readonly Thread _trabalhador;
    private volatile bool _parar;
    private volatile bool _tirinhaGarantida;
    /// <summary>Set by VerificarAgora so the worker reads the cut again even for the same settings.</summary>
    private volatile bool _reconferirCorte = true;
    /// <summary>The last cut situation and the settings it was read for; only the worker uses it.</summary>
    private (string Chave, CorteTirinha Corte)? _corte;
    private StatusImpressora _ultimoStatus = new(false, "Conferindo a impressora…");

    /// <summary>Um pedido na fila da cabine e quantas cópias dele faltam sair.</summary>
    private sealed class Pendente(TrabalhoImpressao trabalho)
    {
        public TrabalhoImpressao Trabalho { get; } = trabalho;
        public int Faltam { get; set; } = trabalho.Copias;
        public int Falhas { get; set; }
    }

    /// <param name="config">Lê a configuração atual a cada conferência (impressora, perfis, calibração).</param>
    public ServicoImpressao(Func<ConfigCabine> config)
    {
        _config = config;
        _trabalhador = new Thread(Trabalhar) { IsBackground = true, Name = "Impressão" };
        // WPF printing needs a single-threaded apartment, which exists only on Windows.
        if (OperatingSystem.IsWindows()) _trabalhador.SetApartmentState(ApartmentState.STA);
        _trabalhador.Start();
    }

    /// <summary>O estado da impressora mudou (chamado na thread da impressão).</summary>
    public event Action<StatusImpressora>? StatusMudou;

    /// <summary>
    /// Um pedido não saiu e foi tirado da fila: o nome do trabalho e as cópias que não foram
    /// impressas (chamado na thread da impressão).
    /// </summary>
    public event Action<string, int>? TrabalhoDesistido;

    /// <summary>O estado lido na última conferência.</summary>
    public StatusImpressora UltimoStatus => Volatile.Read(ref _ultimoStatus);

    /// <summary>Põe o pedido na fila da cabine; ele sai assim que a impressora estiver pronta.</summary>
    public void Enfileirar(TrabalhoImpressao trabalho)
    {
        lock (_trava) _pendentes.Add(new Pendente(trabalho));
        Log.Info($"Na fila da impressão: {trabalho.Nome} ({Plural.De(trabalho.Copias, "cópia", "cópias")}, {Formatos.Nome(trabalho.Formato)}).");
        _acordar.Set();
    }

    /// <summary>Confere a impressora agora (outra impressora escolhida, configuração mudada).</summary>
    public void VerificarAgora()
    {
        _reconferirCorte = true;
        _acordar.Set();
    }

    /// <summary>
    /// Se a tirinha sai cortada na impressora atual, pela última conferência (não consulta a
    /// impressora).
    /// </summary>
    public bool TirinhaGarantida() => _tirinhaGarantida;

    /// <summary>
    /// Guarda a resposta da operadora sobre o corte da tirinha nesta fila; confirmado, as tirinhas
    /// guardadas saem. Quem chama salva a configuração.
    /// </summary>
    public void ConfirmarCorteTirinha(ConfigCabine config, PrintQueue fila, bool confirmado)
    {
        if (confirmado) config.PerfisDnp[ChaveCorteConfirmado] = fila.Name;
        // A "no" only withdraws a confirmation given to this same queue.
        else if (CorteConfirmado(config, fila.Name)) config.PerfisDnp.Remove(ChaveCorteConfirmado);
        Log.Info($"Corte da tirinha {(confirmado ? "confirmado" : "não confirmado")} na impressora {fila.Name}.");
        VerificarAgora();
    }

    /// <summary>Para a thread da impressão; o que ainda estava na fila da cabine não sai.</summary>
    public void Dispose()
    {
        _parar = true;
        _acordar.Set();
        // The event is disposed only once the worker is gone, since it may still be waiting on it.
        if (_trabalhador.Join(TimeSpan.FromSeconds(10))) _acordar.Dispose();
        int sobraram;
        lock (_trava) sobraram = _pendentes.Sum(p => p.Faltam);
        if (sobraram > 0) Log.Aviso($"O programa fechou com {Plural.Impressoes(sobraram)} ainda na fila da cabine.");
        StatusMudou = null;
        TrabalhoDesistido = null;
    }

    private void Trabalhar()
    {
        while (!_parar)
        {
            // Conferir is a separate method so that, where the print assemblies cannot load, the
            // failure surfaces here as an exception and becomes the status.
            try { Conferir(); }
            catch (Exception ex)
            {
                _tirinhaGarantida = false;
                Publicar(new StatusImpressora(false, "Não foi possível ler a impressora", ex.Message));
            }
            _acordar.WaitOne(Intervalo);
        }
    }

    /// <summary>Lê a impressora, publica o estado e, com ela pronta, manda os pedidos que podem sair.</summary>
    private void Conferir()
    {
        ConfigCabine config = _config();
        (string Fila, string Porta)? alvo = Resolver(config.Impressora);
        if (alvo is null)
        {
            _tirinhaGarantida = false;
            Publicar(string.IsNullOrWhiteSpace(config.Impressora)
                ? new StatusImpressora(false, "Nenhuma impressora de foto encontrada",
                    "Ligue a impressora no USB e confira se o driver da fabricante está instalado.")
                : new StatusImpressora(false, $"A impressora \"{config.Impressora}\" não está no Windows",
                    "Escolha outra na aba Impressora ou deixe em Automático."));
            return;
        }

        using LocalPrintServer servidor = new();
        using PrintQueue fila = new(servidor, alvo.Value.Fila);
        CorteTirinha corte = Corte(config, fila);
        _tirinhaGarantida = corte != CorteTirinha.NaoCorta;
        StatusImpressora status = LerStatus(fila, TextoCorte(corte));
        Publicar(status);
        // Not ready: the jobs wait in the cabin's queue and go out at a later check.
        if (!status.Ok) return;
        if (MandarPendentes(config, alvo.Value, fila, corte))
            Publicar(LerStatus(fila, TextoCorte(corte)));
    }

    /// <summary>A situação do corte, lida de novo só quando a fila, o perfil da tirinha ou a confirmação mudam.</summary>
    private CorteTirinha Corte(ConfigCabine config, PrintQueue fila)
    {
        string chave = string.Join("|", fila.Name, config.PerfisDnp.GetValueOrDefault("tirinha"),
            config.PerfisDnp.GetValueOrDefault(ChaveCorteConfirmado));
        if (!_reconferirCorte && _corte is { } guardado && guardado.Chave == chave) return guardado.Corte;
        _reconferirCorte = false;
        CorteTirinha corte = SituacaoDoCorte(config, fila);
        _corte = (chave, corte);
        return corte;
    }

    private string TextoCorte(CorteTirinha corte)
    {
        int guardadas;
        lock (_trava) guardadas = _pendentes.Count(p => EsperaOCorte(p.Trabalho, CorteTirinha.NaoCorta));
        return corte switch
        {
            CorteTirinha.AutomaticoDnp => "corte automático da DNP",
            CorteTirinha.PelaJanelaDaImpressora => "corte confirmado nesta impressora",
            _ => "corte não confirmado" + (guardadas > 0
                ? $" ({Plural.De(guardadas, "tirinha guardada", "tirinhas guardadas")} na fila)"
                : ""),
        };
    }

    /// <summary>
    /// Manda, na ordem, os pedidos que podem sair (tirinhas só com o corte garantido ou de teste),
    /// uma cópia por vez. Para na primeira falha; diz se alguma cópia foi enviada.
    /// </summary>
    private bool MandarPendentes(ConfigCabine config, (string Fila, string Porta) alvo, PrintQueue fila, CorteTirinha corte)
    {
        bool mandou = false;
        while (!_parar)
        {
            Pendente? proximo;
            lock (_trava)
                proximo = _pendentes.FirstOrDefault(p => !EsperaOCorte(p.Trabalho, corte));
            if (proximo is null) break;
            try
            {
                Imprimir(fila, alvo.Porta, config, proximo.Trabalho);
                mandou = true;
                proximo.Falhas = 0;
                proximo.Faltam--;
                if (proximo.Faltam <= 0)
                    lock (_trava) _pendentes.Remove(proximo);
            }
            catch (Exception ex)
            {
                proximo.Falhas++;
                Log.Erro($"Falha ao mandar {proximo.Trabalho.Nome} para {alvo.Fila} (tentativa {proximo.Falhas} de {MaxTentativas}).", ex);
                if (proximo.Falhas >= MaxTentativas)
                {
                    lock (_trava) _pendentes.Remove(proximo);
                    Log.Aviso($"Impressão desistida: {proximo.Trabalho.Nome}, {Plural.De(proximo.Faltam, "cópia", "cópias")} não saíram.");
                    try { TrabalhoDesistido?.Invoke(proximo.Trabalho.Nome, proximo.Faltam); }
                    catch (Exception erro) { Log.Aviso("Falha ao avisar uma impressão desistida.", erro); }
                }
                // The rest waits for the next check, so a failing printer is not hammered.
                break;
            }
        }
        return mandou;
    }

    /// <summary>
    /// Se o pedido fica guardado: tirinha sem o corte garantido, menos a folha de teste, que sai
    /// para a operadora conferir o corte.
    /// </summary>
    internal static bool EsperaOCorte(TrabalhoImpressao trabalho, CorteTirinha corte) =>
        corte == CorteTirinha.NaoCorta && Formatos.UsaCorteDuasPolegadas(trabalho.Formato)
        && !trabalho.Nome.StartsWith(MainWindow.PrefixoTrabalhoTeste, StringComparison.Ordinal);

    /// <summary>
    /// Uma cópia do pedido: com a configuração guardada pela janela da impressora (tirinha ou
    /// padrão), pelo GDI com esses bytes; sem ela, pelo WPF com o ticket que o programa monta.
    /// </summary>
    private static void Imprimir(PrintQueue fila, string porta, ConfigCabine config, TrabalhoImpressao trabalho)
    {
        bool tirinha = Formatos.UsaCorteDuasPolegadas(trabalho.Formato);
        // The calibration is keyed by the port, as the printer tab binds it.
        CalibracaoImpressora? calibracao = config.Calibracoes.GetValueOrDefault(porta);
        if (PerfisDnp.Decodificar(config.PerfisDnp.GetValueOrDefault(tirinha ? "tirinha" : "padrao")) is { } devMode)
        {
            ImpressaoGdi.Imprimir(fila.Name, devMode, trabalho.Jpeg, trabalho.Nome, calibracao);
            return;
        }
        PrintTicket ticket = CriarTicket(fila, tirinha);
        fila.CurrentJobSettings.Description = trabalho.Nome;
        Escrever(PrintQueue.CreateXpsDocumentWriter(fila), MontarPagina(trabalho.Jpeg, fila, ticket, calibracao ?? new()), ticket);
        Log.Info($"Impressão enviada: {trabalho.Nome} para {fila.Name}.");
    }

    /// <summary>Guarda o estado e avisa quem escuta, só quando ele mudou.</summary>
    private void Publicar(StatusImpressora status)
    {
        StatusImpressora antes = Interlocked.Exchange(ref _ultimoStatus, status);
        if (antes == status) return;
        if (antes.Mensagem != status.Mensagem)
        {
            if (status.Ok) Log.Info($"Impressora: {status.Mensagem}.");
            else Log.Aviso($"Impressora: {status.Mensagem}.{(status.Dica is null ? "" : " " + status.Dica)}");
        }
        try { StatusMudou?.Invoke(status); }
        catch (Exception ex) { Log.Aviso("Falha ao avisar a mudança da impressora.", ex); }
    }
}
