/*
 * Runs a background loop that uploads each event's data and its queued session photos to the
 * owner's site, forwards the guests' e-mail requests, and otherwise just recounts what is waiting.
 * Iniciar starts the loop on a pool task. On each turn the loop either does a full sending pass
 * or, when sending is off, the network is paused or the address is rejected, only checks the
 * address and refreshes the public counters. The queue lives on disk under each event's Envios
 * folder, while per-file and per-event backoff, the network pause, the e-mail pause and a six-hour
 * memory of permanent refusals are kept in memory. The settings test and the ping share the same
 * HttpClient and can clear the network pause. Dispose cancels the loop, waits briefly for it and
 * then releases the client.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cabine.App.Licencas;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.App.Compartilhar;

/// <summary>
/// Envia para o site da cabine (nuvem) os eventos e as fotos das sessões do computador, sem repetir nada.
/// A fila em Envios é a verdade: o que está em Evento/Envios/Pendentes espera a vez, e sem internet as fotos
/// ficam na fila para depois. Também manda os e-mails que o visitante deixou na página do QR.
/// </summary>
internal sealed partial class ServicoNuvem : IDisposable
{
    /// <summary>
    /// Cancels the loop's delays and sending pass, and is linked into PingAsync so that a ping in
    /// flight also stops when the service is disposed.
    /// </summary>
    private readonly CancellationTokenSource _parar = new();
    /// <summary>
    /// Shared by every request. A call that runs past 90 seconds ends in TaskCanceledException,
    /// which PedirEmailAsync and PingAsync treat like a missing network as long as the caller's
    /// token was not cancelled.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(90) };
    /// <summary>
    /// Config and repository are fetched through delegates on every use, so changed settings or a
    /// new repository take effect on the next turn without restarting the service.
    /// </summary>
    private readonly Func<ConfigCabine> _config;
    private readonly Func<RepositorioEventos> _repositorio;
    /// <summary>
    /// Optional. When it is absent, or when calling it throws, EventoAtivoId gives null and no
    /// event gets priority or the send-everything treatment.
    /// </summary>
    private readonly Func<string?>? _eventoAtivo;
    /// <summary>
    /// Maps a cloud event id to the JSON the cloud last accepted for it, so an unchanged event is
    /// not sent again. It is in memory only, so after a restart each event is sent once more.
    /// </summary>
    private readonly Dictionary<string, string> _eventoEnviado = new();
    /// <summary>
    /// Per e-mail request file: how many retries have happened and the time before which the file
    /// is skipped. Retry n waits min(cap, 5·2^n) seconds, for example 10, 20, 40, 80, 160, then 300
    /// s with the 300 s cap.
    /// </summary>
    private readonly Dictionary<string, (int anteriores, DateTime ate)> _espera = new();
    /// <summary>
    /// Same retry count and wait-until pair, keyed by cloud event id and filled by AdiarEvento.
    /// </summary>
    private readonly Dictionary<string, (int anteriores, DateTime ate)> _esperaEvento = new();
    /// <summary>
    /// Set 20 seconds ahead when a request fails for lack of network. The loop and the e-mail batch
    /// stay idle until then; TestarAsync and a successful ping reset it to MinValue.
    /// </summary>
    private DateTime _semRedeAte = DateTime.MinValue;
    /// <summary>
    /// A pause for e-mails only, set after a Pausa answer; photos keep going while it lasts.
    /// </summary>
    private DateTime _emailsPausadosAte = DateTime.MinValue;
    private Task? _tarefa;
    /// <summary>
    /// Keeps the insecure-address warning to one log line for each stretch of bad configuration;
    /// ConferirEndereco clears it once the address is accepted again.
    /// </summary>
    private bool _avisouEnderecoInseguro;
    /// <summary>
    /// Photos of a non-active event whose files are older than this many days count as old and are
    /// held back unless released.
    /// </summary>
    private const int DiasEventosAntigos = 30;
    /// <summary>
    /// How long a permanent refusal keeps a photo out of the queue before it is tried again.
    /// </summary>
    private static readonly TimeSpan EsperaRecusada = TimeSpan.FromHours(6);

    public ServicoNuvem(Func<ConfigCabine> config, Func<RepositorioEventos> repositorio, Func<string?>? eventoAtivo = null)
    {
        _config = config;
        _repositorio = repositorio;
        _eventoAtivo = eventoAtivo;
    }

    /// <summary>
    /// ContarPendentes assigns these queue counters together only after a full count, so a count
    /// that fails partway leaves the previous values in place.
    /// </summary>
    public int Pendentes { get; private set; }
    public int PendentesAntigos { get; private set; }
    public int Enviados { get; private set; }
    public int Recusadas { get; private set; }
    /// <summary>Motivo da última recusa definitiva de uma foto pela nuvem.</summary>
    public string? UltimaRecusa { get; private set; }
    /// <summary>Fotos na fila que pertencem a outra conta da nuvem e não chegam aqui.</summary>
    public int FotosOutraConta { get; private set; }
    /// <summary>
    /// Sum of the .json files in every event's Envios/Ignorados folder.
    /// </summary>
    public int Ignorados { get; private set; }
    /// <summary>Pedidos de e-mail na fila do computador.</summary>
    public int EmailsNaFila { get; private set; }
    /// <summary>
    /// Grows by one for each e-mail the cloud accepted during this run; it is never reset here.
    /// </summary>
    public int EmailsEnviados { get; private set; }
    /// <summary>
    /// Cleared when an e-mail is accepted; set from the cloud's message on a pause or on a 5xx
    /// answer.
    /// </summary>
    public string? UltimoErroEmail { get; private set; }
    /// <summary>
    /// Written by the loop when a turn throws and by ConferirEndereco; TestarAsync shows it when
    /// the ping fails.
    /// </summary>
    public string? UltimoErro { get; private set; }
    public DateTime? UltimoEnvio { get; private set; }

    /// <summary>Envia quando o QR pelo site está ligado, há credencial e o endereço do site é seguro.</summary>
    public bool Ativa
    {
        get
        {
            ConfigCabine c = _config();
            return c.QrPeloSite && Credencial(c) != null && EnderecoDe(c) != null;
        }
    }

    /// <summary>O endereço do site (nuvem ou próprio) do dono da cabine, para montar o link dos convites.</summary>
    public string Endereco => EnderecoDe(_config()) ?? "https://fotos.ixtalia.com";

    /// <summary>O endereço da galeria de um evento, igual ao que a nuvem monta.</summary>
    public string EnderecoGaleria(Evento evento)
    {
        // Built from Endereco, so when the configured address is rejected the link uses the
        // fallback address even though Ativa is false.
        return Endereco + "/g/" + IdEventoNuvem(evento);
    }

    /// <summary>O código do evento na nuvem (o mesmo que o servidor monta).</summary>
    public string IdEventoNuvem(Evento evento)
    {
        // Dono may be null when neither key is set; the id is then computed with a null owner.
        return Nuvem.IdEvento(evento, Dono(_config()));
    }

    /// <summary>Um código novo para a próxima sessão (a conferência usa o segredo do dono para ninguém falsificar).</summary>
    public string NovoCodigoSessao()
    {
        // If computing the code with the owner's secret throws, the error is logged and a code
        // without the owner check is returned, so a session always gets a code.
        try
        {
            return CodigoSessao.Novo(Dono(_config()));
        }
        catch (Exception erro)
        {
            Log.Aviso("Código da sessão: não foi possível calcular a conferência; usando o código de 8 letras.", erro);
            return CodigoSessao.Novo(null);
        }
    }

    /// <summary>A foto mais antiga que ainda falta subir (de qualquer evento); null se a fila está vazia.</summary>
    public DateTime? PendenteMaisAntigaUtc { get; private set; }

    /// <summary>
    /// O endereço do site que vale para o envio: o endereço da cabine na nuvem (IxtaLia) ou o do próprio
    /// site do dono. Só vale com https://. Sem isso o envio fica parado e a página pede para corrigir.
    /// </summary>
    private static string? EnderecoDe(ConfigCabine c)
    {
        // Gives null when the address is not accepted; the reason from the out parameter is
        // discarded here.
        return Licencas.ServicoLicenca.EnderecoSeguro(c.EnderecoSite, out _);
    }

    /// <summary>O código que prova que a cabine é mesmo do dono: o da licença da IxtaLia, ou a chave manual do site próprio.</summary>
    private static string? Credencial(ConfigCabine c)
    {
        // A license token wins over the manual key. Both are trimmed, and a blank value counts as
        // absent.
        if (!string.IsNullOrWhiteSpace(c.LicencaToken))
        {
            return c.LicencaToken.Trim();
        }
        if (!string.IsNullOrWhiteSpace(c.ChaveNuvem))
        {
            return c.ChaveNuvem.Trim();
        }
        return null;
    }

    /// <summary>
    /// O código do dono: com a licença da IxtaLia, a chave da licença; no site próprio, a chave manual.
    /// É o prefixo do identificador de cada evento, aqui no computador e lá na nuvem.
    /// </summary>
    private static string? Dono(ConfigCabine c)
    {
        // With a license token the owner is LicencaChave, not the token itself. Without one it is
        // ChaveNuvem as typed, untrimmed and possibly null.
        return string.IsNullOrWhiteSpace(c.LicencaToken) ? c.ChaveNuvem : c.LicencaChave;
    }

    public void Iniciar()
    {
        // Runs the loop on a pool thread; the task is kept so Dispose can wait for it.
        _tarefa = Task.Run(LaçoAsync);
    }

    private async Task LaçoAsync()
    {
        while (!_parar.IsCancellationRequested)
        {
            bool trabalhou = false;
            try
            {
                // Real work happens only while active and past the network pause. Otherwise the
                // address is checked and the counters are recomputed, so the status stays current
                // while nothing is sent.
                if (Ativa && DateTime.Now >= _semRedeAte)
                {
                    trabalhou = await ProcessarAsync(_parar.Token);
                }
                else
                {
                    ConferirEndereco();
                    ContarPendentes();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; any other failure is logged below and the next turn
                // runs as usual.
                break;
            }
            catch (Exception erro)
            {
                // O laço não pode morrer por um arquivo problemático: isola e tenta de novo no próximo giro.
                UltimoErro = "Falha no envio; tentando de novo em instantes.";
                Log.Aviso("Envio para a nuvem: falha inesperada; tenta de novo em instantes.", erro);
            }
            try
            {
                // Half a second after a turn that did work, so a long queue drains quickly; four
                // seconds when idle. Cancellation during the wait ends the loop.
                await Task.Delay(trabalhou ? 500 : 4000, _parar.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Endereço do próprio site sem https://: o envio fica parado até o dono corrigir, e o aviso vai ao log uma vez só.
    /// </summary>
    private void ConferirEndereco()
    {
        ConfigCabine c = _config();
        // The error is reported only when the address is the one thing missing. With QR off or no
        // credential, the flag is reset and UltimoErro is left as it was.
        if (c.QrPeloSite && Credencial(c) != null && EnderecoDe(c) == null)
        {
            UltimoErro = "O endereço precisa começar com https://. Deixe vazio para usar a nuvem IxtaLia.";
            if (!_avisouEnderecoInseguro)
            {
                _avisouEnderecoInseguro = true;
                Log.Aviso("Nuvem: endereço do site sem https://; nada é enviado até corrigir (as fotos ficam na fila).");
            }
            return;
        }
        // Reset so that a later bad address logs its warning again.
        _avisouEnderecoInseguro = false;
    }

    /// <summary>O identificador do evento aberto no telão, se quem dirige disse qual é.</summary>
    private string? EventoAtivoId()
    {
        try
        {
            // Any exception from the delegate is swallowed and treated as no active event.
            return _eventoAtivo?.Invoke();
        }
        catch
        {
            // Telão trancado não pode derrubar o envio.
            return null;
        }
    }

    // A lista dos eventos (em disco, recalculada várias vezes por volta) é refeita só quando a pasta ou o evento
    // aberto mudam, e no mais tardar a cada minuto.
    private List<Evento>? _listaEventos;
    /// <summary>
    /// Together with the cached list these form its key: the repository instance, the folder count,
    /// the write time of the active event's evento.json, the active id and the time the list was
    /// built.
    /// </summary>
    private RepositorioEventos? _listaRepositorio;
    private DateTime _listaEm;
    private int _listaPastas;
    private DateTime _listaDataAtivo;
    private string? _listaAtivo;

    /// <summary>Todos os eventos, com o aberto no telão na frente.</summary>
    private List<Evento> Eventos(RepositorioEventos repo)
    {
        string? ativo = EventoAtivoId();
        // Adding or removing an event folder changes this count and forces a rebuild; a change
        // that keeps the count waits for the 60-second refresh.
        int pastas = Directory.Exists(repo.PastaRaiz) ? Directory.EnumerateDirectories(repo.PastaRaiz).Count() : 0;
        // A data do evento.json do evento aberto: se mudou, a lista é refeita.
        DateTime dataAtivo = DateTime.MinValue;
        if (!string.IsNullOrWhiteSpace(ativo))
        {
            try
            {
                // Any failure leaves MinValue, which compares equal on the next turn and so does
                // not force rebuilds.
                dataAtivo = File.GetLastWriteTimeUtc(Path.Combine(repo.PastaRaiz, ativo, "evento.json"));
            }
            catch
            {
            }
        }
        if (_listaEventos == null
            || !ReferenceEquals(repo, _listaRepositorio)
            || pastas != _listaPastas
            || dataAtivo != _listaDataAtivo
            || !string.Equals(ativo, _listaAtivo, StringComparison.OrdinalIgnoreCase)
            || DateTime.UtcNow - _listaEm > TimeSpan.FromSeconds(60))
        {
            // OrderBy is stable, so the other events keep the order Listar gives them. For
            // example, with events A, B, C and C active, the list becomes C, A, B.
            _listaEventos = repo.Listar().OrderBy(e => string.Equals(e.Id, ativo, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
            _listaRepositorio = repo;
            _listaEm = DateTime.UtcNow;
            _listaPastas = pastas;
            _listaDataAtivo = dataAtivo;
            _listaAtivo = ativo;
        }
        // The same list instance is returned to every caller until the next rebuild.
        return _listaEventos;
    }

    /// <summary>
    /// O que sobe agora de um evento: do evento aberto no telão, tudo; dos outros, só as fotos dos últimos dias,
    /// a não ser que a configuração ou o pedido liberem as antigas. Conta as antigas em qualquer caso.
    /// </summary>
    private static List<string> NaFila(ConfigCabine config, Evento evento, string? ativo, List<string> todos, bool incluirAntigos, out int antigos)
    {
        antigos = 0;
        // The active event always sends everything and reports zero old photos.
        if (string.Equals(evento.Id, ativo, StringComparison.OrdinalIgnoreCase))
        {
            return todos;
        }
        var limite = DateTime.UtcNow.AddDays(-DiasEventosAntigos);
        // Age is the file's write time. With 10 files of which 3 are older than 30 days, antigos
        // is 3 and 7 are returned, unless the setting or the caller releases all 10.
        var novos = todos.Where(a => DataUtc(a) >= limite).ToList();
        antigos = todos.Count - novos.Count;
        return config.EnviarFotosEventosAntigos || incluirAntigos ? todos : novos;
    }

    /// <summary>A data mais antiga entre a atual e as de uma lista de arquivos de fila.</summary>
    private static DateTime? MaisAntiga(DateTime? atual, List<string> registros)
    {
        foreach (string arquivo in registros)
        {
            DateTime data = DataUtc(arquivo);
            // Starts from the incoming value, which may be null, and keeps the earliest write time
            // found.
            if (atual == null || data < atual)
            {
                atual = data;
            }
        }
        return atual;
    }

    private static DateTime DataUtc(string arquivo)
    {
        try
        {
            return File.GetLastWriteTimeUtc(arquivo);
        }
        catch
        {
            // An unreadable date becomes now, so that file counts as new and never as the oldest
            // pending one.
            return DateTime.UtcNow;
        }
    }

    // A contagem de cada pasta é guardada enquanto a data dela não mudar (a pasta Enviados cresce sem parar por evento).
    private readonly Dictionary<string, (DateTime data, DateTime em, int total)> _contagens = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Conta os arquivos .json de uma pasta, reaproveitando a contagem guardada por até 5 minutos enquanto a data da pasta for a mesma.</summary>
    private int ContarJson(string pasta)
    {
        try
        {
            // A missing folder drops its cached entry and counts as zero.
            if (!Directory.Exists(pasta))
            {
                _contagens.Remove(pasta);
                return 0;
            }
            DateTime data = Directory.GetLastWriteTimeUtc(pasta);
            DateTime agora = DateTime.UtcNow;
            // The cached total is reused while the folder's write time is unchanged, and for five
            // minutes at most regardless.
            if (_contagens.TryGetValue(pasta, out var guardada)
                && guardada.data == data
                && agora - guardada.em < TimeSpan.FromMinutes(5))
            {
                return guardada.total;
            }
            int total = Directory.EnumerateFiles(pasta, "*.json").Count();
            // A lista não pode crescer para sempre.
            if (_contagens.Count > 5000)
            {
                // Past 5000 folders the whole cache is dropped and rebuilt on later calls.
                _contagens.Clear();
            }
            _contagens[pasta] = (data, agora, total);
            return total;
        }
        catch (IOException)
        {
            // On an I/O or access error the last known total is returned, or 0 if the folder was
            // never counted.
            return _contagens.TryGetValue(pasta, out var ultima) ? ultima.total : 0;
        }
        catch (UnauthorizedAccessException)
        {
            return _contagens.TryGetValue(pasta, out var ultima) ? ultima.total : 0;
        }
    }

    /// <summary>
    /// Keyed by queue file path: the reason, the other-account flag, the owner at refusal time, the
    /// file's write time then, and the local time when the block ends.
    /// </summary>
    private readonly Dictionary<string, (string motivo, bool outraConta, string? dono, DateTime data, DateTime ate)> _recusadas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// As fotos recusadas em definitivo contam à parte e ficam quietas um tempo; voltam a tentar depois de
    /// seis horas, ou antes, se o arquivo ou o dono mudarem.
    /// </summary>
    private (List<string> sobra, int faltava, int outraConta) SemRecusadas(List<string> registros, string? dono)
    {
        if (_recusadas.Count == 0)
        {
            // With nothing remembered, the same list instance is returned without copying.
            return (registros, 0, 0);
        }
        var sobra = new List<string>(registros.Count);
        int faltava = 0;
        int outraConta = 0;
        foreach (string arquivo in registros)
        {
            if (!_recusadas.TryGetValue(arquivo, out var guardada))
            {
                sobra.Add(arquivo);
                continue;
            }
            // Só vale se a foto está idêntica à que foi recusada, no mesmo dono e dentro do prazo.
            bool mesma = guardada.dono == dono && DateTime.Now < guardada.ate && DataUtc(arquivo) == guardada.data;
            if (mesma)
            {
                // ResultadoDaFalha stores false here, so refusals it records land in faltava and
                // show up as Recusadas.
                if (guardada.outraConta) outraConta++;
                else faltava++;
                continue;
            }
            // Entries that no longer match are forgotten, so the photo is tried again as a normal
            // pending file.
            _recusadas.Remove(arquivo);
            sobra.Add(arquivo);
        }
        return (sobra, faltava, outraConta);
    }

    /// <summary>Recusa definitiva: a foto fica no computador e não volta a ser tentada antes do prazo.</summary>
    private void GuardarRecusa(string registro, string motivo, bool outraConta, string? dono)
    {
        // Past 5000 entries the memory is cleared, and every refused photo is simply tried again.
        if (_recusadas.Count > 5000)
        {
            _recusadas.Clear();
        }
        // Both this deadline and the check in SemRecusadas use local time, while the file date
        // uses UTC, as DataUtc returns it.
        _recusadas[registro] = (motivo, outraConta, dono, DataUtc(registro), DateTime.Now.Add(EsperaRecusada));
    }

    /// <summary>A marca (resumo visível, nunca a chave inteira) que diz de qual conta são as fotos de um evento.</summary>
    private static string? ResumoConta(string? dono)
    {
        if (string.IsNullOrWhiteSpace(dono))
        {
            return null;
        }
        // SHA-256 of a fixed prefix and the trimmed owner, cut to the first 16 hex characters. The
        // mark written to disk thus identifies the account without holding the key. ToHexString is
        // uppercase, and comparisons are case-insensitive.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("ixtalia-conta|" + dono.Trim()));
        return Convert.ToHexString(hash)[..16];
    }

    private bool DeOutraConta(string pastaEvento, bool ehAtivo, string? resumoConta)
    {
        // The active event is never treated as another account's, and without an owner nothing is.
        if (resumoConta == null || ehAtivo)
        {
            return false;
        }
        string? marca = MarcaDaConta(pastaEvento);
        // An event with no mark, or an empty one, is treated as this account's.
        return !string.IsNullOrEmpty(marca) && !string.Equals(marca, resumoConta, StringComparison.OrdinalIgnoreCase);
    }

    private string? MarcaDaConta(string pastaEvento)
    {
        // A missing file is cached as null, so each event's mark is read from disk once;
        // MarcarConta refreshes the cache after writing.
        if (_contaDoEvento.TryGetValue(pastaEvento, out string? marcaGuardada))
        {
            return marcaGuardada;
        }
        try
        {
            string arquivo = Path.Combine(pastaEvento, "Envios", ArquivoConta);
            string? marca = File.Exists(arquivo) ? File.ReadAllText(arquivo).Trim() : null;
            // Past 5000 events the cache is cleared and marks are read again from disk.
            if (_contaDoEvento.Count > 5000)
            {
                _contaDoEvento.Clear();
            }
            _contaDoEvento[pastaEvento] = marca;
            return marca;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Marca o evento com a conta que envia as fotos dele.</summary>
    private void MarcarConta(string pastaEvento, string? resumoConta)
    {
        // Nothing to do without an account, or when the event already carries this mark.
        if (resumoConta == null || string.Equals(MarcaDaConta(pastaEvento), resumoConta, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        try
        {
            string pasta = Path.Combine(pastaEvento, "Envios");
            string arquivo = Path.Combine(pasta, ArquivoConta);
            // Uma marca gravada que não pôde ser lida não é sobrescrita.
            if (!_contaDoEvento.ContainsKey(pastaEvento) && File.Exists(arquivo))
            {
                return;
            }
            Directory.CreateDirectory(pasta);
            File.WriteAllText(arquivo, resumoConta);
        }
        catch (Exception erro) when (erro is IOException || erro is UnauthorizedAccessException)
        {
            Log.Aviso("Nuvem: não foi possível marcar a conta do evento.", erro);
        }
        // The cache is updated even when the write failed, so for the rest of this run the event
        // counts as marked and the write is not retried.
        _contaDoEvento[pastaEvento] = resumoConta;
    }

    private const string ArquivoConta = "conta.txt";
    private readonly Dictionary<string, string?> _contaDoEvento = new(StringComparer.OrdinalIgnoreCase);
    private bool _liberarAntigos;

    /// <summary>Adia o próximo envio do evento: meia hora quando a nuvem recusou (403); senão, espera crescente até 5 minutos.</summary>
    private void AdiarEvento(string idNuvem, int status)
    {
        // Status 0 leaves the event without backoff.
        if (status == 0)
        {
            return;
        }
        int anteriores = _esperaEvento.TryGetValue(idNuvem, out var espera) ? espera.anteriores + 1 : 1;
        // Example: failures 1, 2 and 3 wait 10, 20 and 40 s, and the sixth would be 320 s, capped
        // at 300. A 403 always waits 1800 s but still raises the count.
        double segundos = status == 403 ? 1800 : Math.Min(300, 5 * Math.Pow(2, anteriores));
        _esperaEvento[idNuvem] = (anteriores, DateTime.Now.AddSeconds(segundos));
    }

    /// <summary>Recalcula os números da fila sem enviar nada (nuvem desligada, sem rede ou endereço inseguro).</summary>
    private void ContarPendentes()
    {
        try
        {
            ConfigCabine config = _config();
            RepositorioEventos repo = _repositorio();
            string? ativo = EventoAtivoId();
            int pendentes = 0;
            int antigos = 0;
            int enviados = 0;
            int emailsNaFila = 0;
            int recusadas = 0;
            int outraConta = 0;
            int ignorados = 0;
            // The owner is only used when a credential exists. With none, resumoConta is null and
            // no event counts as another account's.
            string? dono = Credencial(config) != null ? Dono(config) : null;
            string? resumoConta = ResumoConta(dono);
            DateTime? maisAntiga = null;
            foreach (Evento evento in Eventos(repo))
            {
                string pastaEvento = repo.Pasta(evento);
                string dirEnvios = Path.Combine(pastaEvento, "Envios");
                string dirPendentes = Path.Combine(dirEnvios, "Pendentes");
                // Sent and ignored files are counted for every event, including those that belong
                // to another account.
                enviados += ContarJson(Path.Combine(dirEnvios, "Enviados"));
                ignorados += ContarJson(Path.Combine(dirEnvios, "Ignorados"));
                // The pending list is read fresh on every count, not cached like the folder
                // totals.
                List<string> registros = Directory.Exists(dirPendentes) ? Directory.GetFiles(dirPendentes, "*.json").ToList() : new List<string>();
                // An event marked for another account adds all its pending files to
                // FotosOutraConta and is skipped whole, including its e-mail requests.
                if (DeOutraConta(pastaEvento, string.Equals(evento.Id, ativo, StringComparison.OrdinalIgnoreCase), resumoConta))
                {
                    outraConta += registros.Count;
                    continue;
                }
                emailsNaFila += Cabine.Core.Compartilhar.FilaEmails.Contar(pastaEvento);
                (List<string> sobra, int faltava, int deOutraConta) = SemRecusadas(registros, dono);
                recusadas += faltava;
                outraConta += deOutraConta;
                // Passing true makes the returned list irrelevant; the call is made only to get
                // the old-photo count, which is 0 for the active event.
                NaFila(config, evento, ativo, sobra, true, out int antigosDoEvento);
                maisAntiga = MaisAntiga(maisAntiga, sobra);
                // Pending includes old photos and excludes photos that are currently blocked as
                // refused.
                pendentes += sobra.Count;
                antigos += antigosDoEvento;
            }
            Pendentes = pendentes;
            // The date is reported only when something is pending, so an empty queue shows no
            // oldest photo.
            PendenteMaisAntigaUtc = pendentes != 0 ? maisAntiga : null;
            PendentesAntigos = antigos;
            Enviados = enviados;
            EmailsNaFila = emailsNaFila;
            Recusadas = recusadas;
            FotosOutraConta = outraConta;
            Ignorados = ignorados;
        }
        catch
        {
            // A contagem é só informativa: uma falha aqui não para o laço.
        }
    }

    /// <summary>Como o envio da foto acabou.</summary>
    private enum Resultado { Enviada, Falhou, SaiuDaFila, Mudou, EventoSumiu, Recusada, OutraConta }

    /// <summary>O evento já foi mandado à nuvem com os mesmos dados.</summary>
    private bool EventoJaEnviado(Evento evento, string idNuvem)
    {
        // Recomputes the event's JSON and compares it with the last accepted text, so any change
        // in name, date, gallery or password makes it count as not sent.
        return _eventoEnviado.TryGetValue(idNuvem, out var aceito) && aceito == DadosEvento(evento);
    }

    /// <summary>
    /// Os dados do evento como a nuvem recebe: nome, data, se a galeria está ligada, a senha da galeria em hash
    /// e a prova de que o evento é do dono.
    /// </summary>
    private static string DadosEvento(Evento evento)
    {
        // The anonymous type is serialized in declaration order, so identical data always gives an
        // identical string, which the change checks rely on.
        var (id, ticks) = Nuvem.Prova(evento);
        return JsonSerializer.Serialize(new
        {
            nome = evento.Nome,
            data = evento.CriadoEm.ToString("dd/MM/yyyy"),
            galeria = evento.Config.GaleriaOnline,
            senha = Nuvem.HashSenha(evento.Config.SenhaGaleria),
            prova = new { id, ticks },
        });
    }

    /// <summary>
    /// Manda o evento para a nuvem só quando os dados dele mudaram desde o último envio aceito.
    /// </summary>
    private async Task<(bool ok, int status)> EnviarEventoAsync(ConfigCabine config, Evento evento, string idNuvem, CancellationToken ct)
    {
        string dados = DadosEvento(evento);
        // Unchanged since the last accepted PUT: success is reported as 200 without a request.
        if (_eventoEnviado.TryGetValue(idNuvem, out var jaDado) && jaDado == dados)
        {
            return (true, 200);
        }
        (bool ok, int status, _) = await PedirAsync(config, HttpMethod.Put, "api/eventos/" + idNuvem, new StringContent(dados, Encoding.UTF8, "application/json"), ct);
        // Only a success is remembered, so a failed or refused PUT is sent again on a later turn.
        if (ok)
        {
            _eventoEnviado[idNuvem] = dados;
        }
        return (ok, status);
    }

    private static (DateTime data, long tamanho) Marca(string arquivo)
    {
        try
        {
            var info = new FileInfo(arquivo);
            // The write time and length act as a fingerprint. A missing or unreadable file gives
            // (MinValue, -1), which no existing file matches.
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (DateTime.MinValue, -1);
        }
        catch
        {
            return (DateTime.MinValue, -1);
        }
    }

    /// <summary>Lê o arquivo inteiro, deixando outros programas lerem, gravarem ou apagarem ao mesmo tempo.</summary>
    private static async Task<byte[]?> LerFotoAsync(string arquivo, CancellationToken ct)
    {
        // Other programs may keep writing or delete the file while it is read. The whole file ends
        // up in memory, copied with an 80 KB buffer.
        await using var origem = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 81920, true);
        using var copia = new MemoryStream();
        await origem.CopyToAsync(copia, 81920, ct);
        return copia.ToArray();
    }

    /// <summary>A nuvem respondeu que o evento não está cadastrado.</summary>
    private static bool EventoNaoCadastrado(int status, string? mensagem)
    {
        // The message text separates this case from the other 409 answer, "já usado", which is a
        // permanent refusal.
        return status == 409 && mensagem != null && mensagem.Contains("não cadastrado", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A resposta da nuvem diz que esta foto não segue lá: arquivo grande (413), formato recusado (415), ou
    /// recusa definitiva do servidor (conta errada, código "já usado" por outro evento).
    /// </summary>
    private static bool RecusaDefinitiva(int status, string? mensagem)
    {
        // && binds tighter than ||, so each status is paired with its own text. A 403 without
        // "pertence", or a 409 without "já usado", is not permanent and goes back to Falhou.
        return status is 413 or 415
            || status == 403 && mensagem != null && mensagem.Contains("pertence", StringComparison.OrdinalIgnoreCase)
            || status == 409 && mensagem != null && mensagem.Contains("já usado", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// O que vale para uma foto que a nuvem não aceitou: evento sumido, falha para tentar depois, ou recusa
    /// definitiva, que fica guardada e só volta a tentar depois do prazo.
    /// </summary>
    private Resultado ResultadoDaFalha(string registro, string codigo, string? dono, int status, string? mensagem)
    {
        // This is checked first because it shares status 409 with a permanent refusal.
        if (EventoNaoCadastrado(status, mensagem))
        {
            return Resultado.EventoSumiu;
        }
        if (!RecusaDefinitiva(status, mensagem))
        {
            return Resultado.Falhou;
        }
        // A 403 or 409 only reaches here with the matching text; 415 falls to the default reason.
        string motivo = status switch
        {
            403 => "A foto é de outra conta.",
            409 => "O código da foto já foi usado por outro evento.",
            413 => "A foto é grande demais para a nuvem.",
            _ => "O arquivo da foto não é um JPEG completo.",
        };
        UltimaRecusa = motivo;
        Log.Aviso($"Nuvem: a foto {codigo} foi recusada ({status}: {mensagem ?? "sem detalhe"}). Ela fica guardada no computador; tenta de novo em 6 h.");
        // Stored with the current owner and the file's write time, so a new owner or a rewritten
        // file releases the photo before six hours.
        GuardarRecusa(registro, motivo, false, dono);
        return Resultado.Recusada;
    }

    /// <summary>Manda à nuvem os pedidos de e-mail do QR de um evento, cada um só depois que a foto da sessão subiu.</summary>
    /// <returns>Quantos e-mails foram mandados e quantos pedidos saíram da fila (mandados ou recusados).</returns>
    private async Task<(int enviados, int saidos)> EnviarEmailsAsync(ConfigCabine config, List<string> pedidos, string dirEnviados, string dirPendentes, CancellationToken ct)
    {
        int enviados = 0;
        int saidos = 0;
        foreach (string arquivo in pedidos)
        {
            ct.ThrowIfCancellationRequested();
            // During a network pause or an e-mail pause the rest of the batch is left for a later
            // turn.
            if (DateTime.Now < _semRedeAte || DateTime.Now < _emailsPausadosAte)
            {
                break;
            }
            // A file still in its backoff window is skipped without being read.
            if (_espera.TryGetValue(arquivo, out var esperaDeste) && DateTime.Now < esperaDeste.ate)
            {
                continue;
            }
            // When Ler reports ilegivel, the request is retried with backoff; a null request
            // without that flag is removed for good just below.
            PedidoEmail? pedido = Cabine.Core.Compartilhar.FilaEmails.Ler(arquivo, out bool ilegivel);
            if (pedido == null && ilegivel)
            {
                // Não deu para ler o pedido agora: espera crescente (até 5 min) e tenta de novo.
                int anteriores = _espera.TryGetValue(arquivo, out var esperaIlegivel) ? esperaIlegivel.anteriores + 1 : 1;
                _espera[arquivo] = (anteriores, DateTime.Now.AddSeconds(Math.Min(300, 5 * Math.Pow(2, anteriores))));
                continue;
            }
            if (pedido == null || Cabine.Core.Compartilhar.FilaEmails.Vencido(pedido, DateTime.Now))
            {
                // Pedido ilegível ou vencido: sai da fila sem mandar.
                Log.Aviso(pedido == null
                    ? $"E-mail da foto: pedido ilegível, tirado da fila ({Path.GetFileName(arquivo)})."
                    : $"E-mail da foto: a foto da sessão {pedido.Sessao} não subiu em 7 dias; pedido tirado da fila.");
                Cabine.Core.Compartilhar.FilaEmails.Remover(arquivo);
                _espera.Remove(arquivo);
                saidos++;
                continue;
            }
            // Example for session S: the e-mail goes out only once Enviados/S.json exists and
            // Pendentes/S.json does not, meaning the photo has already been accepted.
            if (!File.Exists(Path.Combine(dirEnviados, pedido.Sessao + ".json")) || File.Exists(Path.Combine(dirPendentes, pedido.Sessao + ".json")))
            {
                continue; // A foto ainda não chegou na nuvem: o e-mail espera a próxima volta.
            }
            // Only the photo code and the address go to the cloud.
            string corpo = JsonSerializer.Serialize(new { codigo = pedido.Codigo, email = pedido.Email });
            (int status, string? mensagem) = await PedirEmailAsync(config, corpo, ct);
            switch (Cabine.Core.Compartilhar.FilaEmails.AcaoDaResposta(status))
            {
                case AcaoEmail.Saiu:
                    Cabine.Core.Compartilhar.FilaEmails.Remover(arquivo);
                    _espera.Remove(arquivo);
                    enviados++;
                    saidos++;
                    EmailsEnviados++;
                    UltimoErroEmail = null;
                    Log.Info($"E-mail da foto {pedido.Codigo} mandado (sessão {pedido.Sessao}).");
                    break;
                case AcaoEmail.Sai:
                    Cabine.Core.Compartilhar.FilaEmails.Remover(arquivo);
                    _espera.Remove(arquivo);
                    saidos++;
                    Log.Aviso($"E-mail da foto {pedido.Codigo}: a nuvem recusou ({status}: {mensagem ?? "sem detalhe"}); pedido tirado da fila.");
                    break;
                case AcaoEmail.Pausa:
                    // Limite de envios (429) ou serviço esgotado (503): os outros pedidos esperam; pausa de 30 min (429),
                    // 10 min (503) ou 5 min nos demais casos. O texto da nuvem vai ao diagnóstico e ao aviso.
                    _emailsPausadosAte = DateTime.Now.AddMinutes(status switch { 503 => 10, 429 => 30, _ => 5 });
                    UltimoErroEmail = mensagem ?? $"A nuvem respondeu {status} ao e-mail.";
                    Log.Aviso($"E-mail da foto: {UltimoErroEmail} Os e-mails esperam até {_emailsPausadosAte:HH:mm}.");
                    return (enviados, saidos);
                default:
                    // Erro da nuvem ou inesperado: espera crescente (até 30 min com 5xx, até 5 min no resto).
                    int anteriores = _espera.TryGetValue(arquivo, out var espera) ? espera.anteriores + 1 : 1;
                    // Example: the third failure with status 500 waits 5·2³ = 40 s. The ninth
                    // would be 2560 s, capped at 1800 s; with a non-5xx status the cap is 300 s.
                    _espera[arquivo] = (anteriores, DateTime.Now.AddSeconds(Math.Min(status >= 500 ? 1800 : 300, 5 * Math.Pow(2, anteriores))));
                    if (status >= 500)
                    {
                        UltimoErroEmail = mensagem ?? $"A nuvem respondeu {status} ao e-mail.";
                        Log.Aviso($"E-mail da foto {pedido.Codigo}: {UltimoErroEmail} Tenta de novo depois.");
                    }
                    break;
            }
            // Status 0 means no answer, or no accepted address, so the remaining requests wait
            // instead of each failing in turn.
            if (status == 0)
            {
                break;
            }
        }
        return (enviados, saidos);
    }

    /// <summary>Pede à nuvem o e-mail de uma foto; devolve o status (0 sem rede) e a mensagem de erro da nuvem.</summary>
    private async Task<(int status, string? mensagem)> PedirEmailAsync(ConfigCabine config, string corpo, CancellationToken ct)
    {
        string? endereco = EnderecoDe(config);
        // With no accepted address it answers 0 without setting the network pause.
        if (endereco == null)
        {
            return (0, null);
        }
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(endereco + "/"), "api/email"));
            req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
            // Without a credential the header carries an empty bearer token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Credencial(config) ?? "");
            using HttpResponseMessage resp = await _http.SendAsync(req, ct);
            int status = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
            {
                return (status, null);
            }
            string? mensagem = null;
            try
            {
                // Only the "erro" text field of the body is kept; failures reading the body leave
                // the message null.
                mensagem = Campo(await resp.Content.ReadAsStringAsync(ct), "erro");
            }
            catch (Exception erro) when (erro is IOException or HttpRequestException) { }
            return (status, mensagem == null ? null : FilaErros.Limpar(mensagem, 200));
        }
        catch (Exception erro) when ((erro is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _semRedeAte = DateTime.Now.AddSeconds(20);
            return (0, null);
        }
    }

    /// <summary>Teste do botão das configurações: confere a conta e o endereço e chama o ping da nuvem.</summary>
    public async Task<(bool ok, string mensagem)> TestarAsync()
    {
        ConfigCabine c = _config();
        // The credential is checked before the address, so the user sees the account message
        // first.
        if (Credencial(c) == null)
        {
            return (false, "Entre com a sua conta IxtaLia (seção Conta IxtaLia) para usar a nuvem.");
        }
        if (EnderecoDe(c) == null)
        {
            return (false, "O endereço precisa começar com https://. Deixe vazio para usar a nuvem IxtaLia.");
        }
        // The network pause is cleared before testing, so the loop may try again on its next turn
        // even if this test fails.
        _semRedeAte = DateTime.MinValue;
        (bool ok, _, _) = await PedirAsync(c, HttpMethod.Get, "api/ping", null, CancellationToken.None);
        // On failure the message is whatever UltimoErro holds at that moment, or a generic text.
        return ok ? (true, "Conectado: a cabine consegue enviar para a nuvem.") : (false, UltimoErro ?? "Não foi possível conectar.");
    }

    /// <summary>
    /// Ping da nuvem dentro do limite dado: diz se respondeu, o status, o tempo e a data do servidor; com resposta
    /// boa, solta a trava de rede.
    /// </summary>
    public async Task<ResultadoPing> PingAsync(TimeSpan limite, CancellationToken ct = default)
    {
        ConfigCabine config = _config();
        string? endereco = EnderecoDe(config);
        string? credencial = Credencial(config);
        if (endereco == null || credencial == null)
        {
            // -1 means not configured, 0 means no answer within the limit, and any other code is
            // the HTTP status.
            return new ResultadoPing(false, -1, TimeSpan.Zero, null);
        }
        var relogio = Stopwatch.StartNew();
        try
        {
            // Ends on the caller's token, on the service being disposed, or when the limit runs
            // out, whichever comes first.
            using var tempo = CancellationTokenSource.CreateLinkedTokenSource(ct, _parar.Token);
            tempo.CancelAfter(limite);
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(endereco + "/"), "api/ping"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial);
            // Only the headers are awaited, so the elapsed time measures the wait up to the
            // headers; the body is never read.
            HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, tempo.Token);
            try
            {
                int codigo = (int)resp.StatusCode;
                bool ok = resp.IsSuccessStatusCode;
                if (ok)
                {
                    // Only a successful answer clears the network pause; an error status leaves it
                    // as it was.
                    _semRedeAte = DateTime.MinValue;
                }
                return new ResultadoPing(ok, codigo, relogio.Elapsed, resp.Headers.Date);
            }
            finally
            {
                resp.Dispose();
            }
        }
        catch (Exception erro) when ((erro is HttpRequestException or TaskCanceledException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            return new ResultadoPing(false, 0, relogio.Elapsed, null);
        }
    }

    private static ByteArrayContent Jpeg(byte[] dados)
    {
        // Wraps the bytes with an image/jpeg content type.
        return new ByteArrayContent(dados) { Headers = { ContentType = new MediaTypeHeaderValue("image/jpeg") } };
    }

    /// <summary>Miniatura pequena (lado maior em 700 px) da foto original; null quando não dá para ler o arquivo.</summary>
    private static byte[]? Miniatura(byte[] foto)
    {
        try
        {
            using SKBitmap? original = SKBitmap.Decode(foto);
            if (original == null)
            {
                return null;
            }
            // Example: 4000×3000 gives a scale of 0.175 and a 700×525 thumbnail. An image whose
            // longest side is 700 px or less keeps its original bytes, without re-encoding.
            double escala = 700.0 / Math.Max(original.Width, original.Height);
            if (escala >= 1)
            {
                return foto;
            }
            using SKBitmap menor = original.Resize(new SKImageInfo((int)(original.Width * escala), (int)(original.Height * escala)), new SKSamplingOptions(SKCubicResampler.Mitchell));
            return Imagens.ParaJpeg(menor, 82, 300);
        }
        catch (Exception erro)
        {
            // Decode or resize errors are logged and give null, the same as an unreadable file.
            Log.Aviso("Nuvem: não foi possível gerar a miniatura.", erro);
            return null;
        }
    }

    /// <summary>Lê o texto de um arquivo JSON sem travar quem está gravando; null se o arquivo sumiu.</summary>
    private static string? LerTexto(string arquivoJson)
    {
        try
        {
            // Reads without blocking writers. A missing file or folder gives null; other I/O
            // errors reach the caller, which LerCampo absorbs.
            using var origem = new FileStream(arquivoJson, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var leitor = new StreamReader(origem, Encoding.UTF8);
            return leitor.ReadToEnd();
        }
        catch (Exception erro) when (erro is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Um campo de texto de um JSON; null se não houver.</summary>
    private static string? Campo(string texto, string campo)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(texto);
            // Only a string property of a top-level object counts; numbers, nested values and
            // invalid JSON give null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(campo, out JsonElement el)
                && el.ValueKind == JsonValueKind.String
                    ? el.GetString()
                    : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Lê um campo de texto de um arquivo JSON.</summary>
    private static string? LerCampo(string arquivoJson, string campo)
    {
        try
        {
            string? texto = LerTexto(arquivoJson);
            return texto == null ? null : Campo(texto, campo);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Move o arquivo para a pasta (substituindo o de mesmo nome); false se o arquivo já tinha sumido.</summary>
    private static bool MoverPara(string arquivo, string pasta)
    {
        // A file already gone gives false. One that vanishes between this check and the move also
        // gives false, while other errors reach the caller.
        if (!File.Exists(arquivo))
        {
            return false;
        }
        try
        {
            Directory.CreateDirectory(pasta);
            // Overwrites a file of the same name in the target folder.
            File.Move(arquivo, Path.Combine(pasta, Path.GetFileName(arquivo)), true);
            return true;
        }
        catch (Exception erro) when (erro is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Stops the loop first, then waits up to two seconds for it, ignoring any exception from
        // the wait, before releasing the client.
        _parar.Cancel();
        try
        {
            _tarefa?.Wait(2000);
        }
        catch
        {
        }
        _http.Dispose();
    }

}
