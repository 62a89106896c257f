/*
 * Drives one USB Canon camera through EDSDK on a dedicated STA thread that runs its own
 * Dispatcher, so every SDK call, timer tick and follow-up to an SDK event happens one at a time on
 * that thread. Public async methods hand work to that dispatcher and wrap the result in time
 * limits, while a thread-pool watchdog pings the dispatcher and flags a hung camera. Three
 * dispatcher timers drive reconnection, live-view frame polling and periodic checks such as
 * keep-alive, battery, lens, mode, quality and drive mode. A photo arrives through a pending
 * TaskCompletionSource that the SDK object-event callback completes with the downloaded JPEG. Each
 * check sets its own warning string, Aviso merges them by priority, and EstadoMudou tells
 * listeners to read the state again.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Cabine.Core.Infra;
using Cabine.Core.Camera;
using Cabine.Core.Config;

namespace Cabine.App.Camera;

/// <summary>
/// Câmera Canon conectada por USB usando o EDSDK.
/// Toda operação com a Canon roda em uma thread própria, sempre pela mesma thread,
/// sem bloquear a tela do aplicativo.
/// </summary>
public sealed class CameraCanon : ICamera, IDisposable
{
    /// <summary>
    /// Read and also written: DefinirAjuste stores settings and the photo ISO and speed here, and
    /// ReaplicarAjustesSalvos and the flash-exposure logic read them back on later connections.
    /// </summary>
    private readonly ConfigCabine _config;
    /// <summary>
    /// The camera thread runs the dispatcher loop, and _dispatcher is how other threads reach
    /// camera state; fields such as _camera and _sessaoAberta are touched only from that thread.
    /// </summary>
    private readonly Thread _thread;
    private readonly Dispatcher _dispatcher;

    // Delegates guardados em campo para o GC não os recolher enquanto o SDK os usa.
    private readonly Edsdk.ObjectEventHandler _tratadorObjeto;
    /// <summary>
    /// These three delegate fields are what AbrirSessao passes to the SDK, so the same instances
    /// stay referenced for the life of this object.
    /// </summary>
    private readonly Edsdk.StateEventHandler _tratadorEstado;
    private readonly Edsdk.PropertyEventHandler _tratadorPropriedade;

    /// <summary>
    /// Created in Iniciar and bound to _dispatcher, so their ticks run on the camera thread; they
    /// stay null until then, which is why Dispose stops them with null-conditional calls.
    /// </summary>
    private DispatcherTimer? _timerConexao;
    private DispatcherTimer? _timerLiveView;
    private DispatcherTimer? _timerManutencao;

    /// <summary>
    /// Holds the reference from EdsGetChildAtIndex only while a session is open; Desconectar
    /// releases it and sets it back to zero.
    /// </summary>
    private IntPtr _camera = IntPtr.Zero;
    private bool _sdkIniciado;
    private bool _sessaoAberta;
    private bool _evfAtivo;
    /// <summary>
    /// True for the whole of CapturarAsync; it pauses live-view polling and the maintenance checks
    /// so no frame download or property read falls between shutter commands.
    /// </summary>
    private bool _capturando;
    /// <summary>
    /// True while the camera holds the live-view ISO and speed instead of the photo values; every
    /// path that fires the shutter calls AplicarExposicaoFoto first while this is set.
    /// </summary>
    private bool _exposicaoLiveViewAplicada;
    /// <summary>
    /// Volatile because LigarLiveView sets it from the caller's thread without going through the
    /// dispatcher, while the live-view timer reads it on the camera thread.
    /// </summary>
    private volatile bool _liveViewPedido;
    private int _falhasSeguidasLiveView;
    /// <summary>
    /// Starts non-null so Aviso reports the search before the first attempt finishes; MudarAviso
    /// replaces it and a successful AbrirSessao clears it.
    /// </summary>
    private string? _avisoConexao = "Procurando a câmera Canon…";
    /// <summary>
    /// Only one photo at a time: both capture paths refuse to start while this is set, and the SDK
    /// file callback reads it to choose between downloading an incoming file and cancelling it.
    /// </summary>
    private TaskCompletionSource<byte[]>? _fotoPendente;

    private EstadoCamera _estado;
    private string? _avisoBateria;
    private string? _avisoLente;
    private bool _descartada;

    // Destino do arquivo: o computador, ou o computador e o cartão.
    private bool _destinoConfirmado;
    /// <summary>
    /// _avisoDestino is set by ConfigurarDestino and by the card-failure path in CapturarAsync;
    /// _soComputadorNestaConexao becomes true after a card error and is cleared on every new
    /// session and on disconnect.
    /// </summary>
    private string? _avisoDestino;
    private bool _soComputadorNestaConexao;

    /// <summary>
    /// Per-method wait for the file after a shutter command; methods that focus get the shorter 8
    /// s. TetoCaptura caps the total across all methods tried, so after a 15 s timeout on the first
    /// method only 5 s remain for the rest.
    /// </summary>
    private static readonly TimeSpan TempoMaximoFoto = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan TempoMaximoFotoComFoco = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan TetoCaptura = TimeSpan.FromSeconds(20);
    /// <summary>
    /// After the camera sends a RAW or HEIF file that gets skipped, the capture loop waits at most
    /// this long for the JPEG before giving up on the method.
    /// </summary>
    private static readonly TimeSpan EsperaDepoisDeIgnorado = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Outer limits on the public calls, counting time spent waiting in the dispatcher queue: 40 s
    /// is above the 20 s capture ceiling plus the delays around it, and 75 s is above the 60 s wait
    /// in AguardarBotaoAsync. LimitePainel bounds the settings calls.
    /// </summary>
    private static readonly TimeSpan LimiteTirarFoto = TimeSpan.FromSeconds(40);
    private static readonly TimeSpan LimiteFotoDoBotao = TimeSpan.FromSeconds(75);
    private static readonly TimeSpan LimitePainel = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Millisecond copies compared against Environment.TickCount64 differences inside the
    /// dispatched lambdas.
    /// </summary>
    private static readonly long LimiteTirarFotoMs = (long)LimiteTirarFoto.TotalMilliseconds;
    private static readonly long LimiteFotoDoBotaoMs = (long)LimiteFotoDoBotao.TotalMilliseconds;
    // Vigia: se a thread da câmera parar de responder (o EDSDK pode travar de vez),
    // a câmera passa a ser mostrada como travada até voltar a responder.
    private const long VigiaTravadaMs = 15000;
    private const string AvisoTravada = "A câmera travou. Desligue e ligue a câmera ou o cabo USB.";
    /// <summary>
    /// Runs on the thread pool, not on the dispatcher, so it keeps ticking while the camera thread
    /// is stuck inside an SDK call.
    /// </summary>
    private System.Threading.Timer? _vigia;
    /// <summary>
    /// Volatile because the watchdog timer sets it and public methods read it from any thread;
    /// Estado and Aviso report the hang only while it is true.
    /// </summary>
    private volatile bool _travada;
    /// <summary>
    /// Tick count when the outstanding ping was sent, or 0 when none is outstanding; both the
    /// watchdog thread and the camera thread write it, hence the Interlocked calls.
    /// </summary>
    private long _pingEnviadoEm;

    private const string AvisoSemDestino = "A câmera não aceitou salvar as fotos no computador. Desligue e ligue a câmera.";
    private const string AvisoSemCartao = "Cartão da câmera ausente, travado ou com erro: as fotos estão indo só para o computador.";

    // Valores lidos das propriedades da câmera.
    private const uint FormatoJpeg = 1;
    private const uint ModoAeVideo = 20;
    private const uint ModoAeFotoNoVideo = 21;

    public string Nome { get; private set; } = "Canon";
    /// <summary>
    /// A hang reports Erro without overwriting _estado, so the earlier state comes back as soon as
    /// the watchdog clears _travada.
    /// </summary>
    public EstadoCamera Estado { get => _travada ? EstadoCamera.Erro : _estado; private set => _estado = value; }
    public string? Aviso
    {
        get
        {
            if (_travada)
            {
                return AvisoTravada;
            }
            // The first non-null warning wins, in this priority: connection, refused photo, file
            // destination, live view, lens, mode, quality, drive mode and focus.
            var aviso = _avisoConexao ?? _avisoRecusa ?? _avisoDestino ?? _avisoLiveView
                ?? _avisoLente ?? _avisoModo ?? _avisoQualidade ?? _avisoDisparo ?? _avisoFoco;
            if (aviso is null)
            {
                return _avisoBateria;
            }
            // Battery is appended to any warning except a connection one, e.g. the video-mode text
            // followed by "Bateria da câmera fraca (15%)."; with no other warning, the battery
            // text stands alone.
            return _avisoBateria is not null && _avisoConexao is null ? aviso + " " + _avisoBateria : aviso;
        }
    }

    /// <summary>Forma de disparo que a câmera cumpriu por último, se houver.</summary>
    public string? MetodoDisparoUsado => _metodoQueFunciona?.ToString();

    /// <summary>
    /// Counts live-view restarts that produced no frame: from 1 AtivarEvf also switches on the
    /// camera's live-view mode, and from 3 the on-screen hint appears; any good frame or new
    /// connection resets it.
    /// </summary>
    private int _religamentosSemQuadro;
    private string? _avisoLiveView;
    /// <summary>
    /// The skipped file type and when it was skipped are written by the SDK callback thread; the
    /// capture loop uses them to stop waiting early and to explain the failure.
    /// </summary>
    private string? _ultimoArquivoIgnorado;
    private long? _ignoradoEm;
    private string? _avisoQualidade;
    /// <summary>
    /// Makes the RAW+JPEG note appear once per instance instead of every 5 s.
    /// </summary>
    private bool _registrouRawJpeg;
    private string? _avisoModo;
    private string? _avisoDisparo;
    private string? _avisoRecusa;
    /// <summary>
    /// _avisouModoM limits the M-mode hint to one log line; _tentouSairDoVideo makes the
    /// leave-video command go out once per stay in video mode.
    /// </summary>
    private bool _avisouModoM;
    private bool _tentouSairDoVideo;
    private string? _avisoFoco;
    /// <summary>
    /// Cached result of the process scan, together with _programaUsandoEm below; both a found name
    /// and null stay valid for 10 s.
    /// </summary>
    private string? _programaUsandoCache;
    /// <summary>
    /// Written by a background task and read on the camera thread, hence volatile;
    /// _buscandoNoWindows is a 0/1 flag switched with Interlocked so only one search runs at a
    /// time.
    /// </summary>
    private volatile string? _nomeNoWindows;
    private int _buscandoNoWindows;
    /// <summary>
    /// Static, so the EOS Webcam Utility folder check runs once per process, not once per camera
    /// instance.
    /// </summary>
    private static bool _conferiuWebcamUtility;
    private bool _modoRemotoAtivo;
    /// <summary>
    /// Start of the window in which live view must deliver a frame; reset by each frame, by
    /// live-view activation and after each photo so the capture pause does not count as a stall.
    /// </summary>
    private DateTime _inicioEsperaQuadro = DateTime.UtcNow;
    private DateTime _programaUsandoEm = DateTime.MinValue;
    private DateTime _ultimaBuscaWindows = DateTime.MinValue;

    /// <summary>
    /// Both events are raised on the camera thread, and EstadoMudou also from the watchdog's
    /// thread-pool thread, so subscribers must move to their own thread before touching UI.
    /// </summary>
    public event Action? EstadoMudou;
    /// <summary>
    /// Each invocation receives a newly allocated JPEG array copied out of the SDK stream.
    /// </summary>
    public event Action<byte[]>? QuadroLiveView;

    public CameraCanon(ConfigCabine config)
    {
        _config = config;
        _tratadorObjeto = AoEventoObjeto;
        _tratadorEstado = AoEventoEstado;
        _tratadorPropriedade = AoEventoPropriedade;

        Dispatcher? dispatcher = null;
        // The constructor blocks until the new thread has created its dispatcher; without this
        // wait _dispatcher could be read before it is assigned.
        using var pronto = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            // With this context, every await in the capture methods resumes on the camera thread,
            // which keeps all SDK calls on that one thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(dispatcher));
            // Exceptions escaping dispatched work are logged and marked handled so the dispatcher
            // loop, and with it the camera thread, keeps running.
            dispatcher.UnhandledException += (_, e) =>
            {
                Log.Erro("Erro inesperado na thread da câmera (a câmera continua funcionando).", e.Exception);
                e.Handled = true;
            };
            pronto.Set();
            // Blocks here, processing queued work and timer ticks, until Dispose calls
            // InvokeShutdown.
            Dispatcher.Run();
        })
        { IsBackground = true, Name = "Câmera Canon" };
        // The apartment is set before Start, the last point at which it can still be chosen.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        pronto.Wait();
        _dispatcher = dispatcher!;
    }

    /// <summary>Começa a procurar a câmera e liga os temporizadores. Pode ser chamado uma única vez.</summary>
    public void Iniciar()
    {
        // The SDK folder and the timers are set up on the camera thread because the timers are
        // bound to that dispatcher; TentarConectar runs once right away so the first attempt does
        // not wait 2 s.
        _dispatcher.BeginInvoke(() =>
        {
            Edsdk.ConfigurarPasta(_config.PastaEdsdk);
            // Connection tries every 2 s and returns at once while a session is open; live view
            // polls at 33 ms with Background priority so captures and settings calls at Normal
            // priority go first; maintenance runs every 5 s.
            _timerConexao = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Normal, (_, _) => TentarConectar(), _dispatcher);
            _timerLiveView = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background, (_, _) => BuscarQuadroLiveView(), _dispatcher);
            _timerManutencao = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Normal, (_, _) => Manutencao(), _dispatcher);
            _timerConexao.Start();
            _timerLiveView.Start();
            _timerManutencao.Start();
            TentarConectar();
        });
        // First watchdog tick comes 5 s after start and then every 5 s; ??= keeps a single timer.
        _vigia ??= new System.Threading.Timer(_ => Vigiar(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>Liga o live view (usado também enquanto a câmera está ligada por USB).</summary>
    public void LigarLiveView()
    {
        // Only sets the flag; the next live-view tick sees it and turns on the camera's live view.
        _liveViewPedido = true;
    }

    public void DesligarLiveView()
    {
        // Cleared right away so the timer stops fetching frames even before the queued shutdown
        // runs; DesativarEvf also puts the photo exposure back.
        _liveViewPedido = false;
        _dispatcher.BeginInvoke(() =>
        {
            DesativarEvf();
            LimparAvisoLiveView();
        });
    }

    public Task<byte[]> TirarFotoAsync(CancellationToken cancelamento)
    {
        // Fails at once while the watchdog reports a hang, instead of queueing work on a blocked
        // dispatcher.
        if (_travada)
        {
            return Task.FromException<byte[]>(new FalhaCameraException("A câmera não está respondendo."));
        }
        var pedidoEm = Environment.TickCount64;
        // Linked source so ComLimite can cancel the running capture on timeout without cancelling
        // the caller's token; ComLimite disposes it once the inner task ends.
        var interno = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
        var dentro = interno.Token;
        // InvokeAsync yields a DispatcherOperation whose task wraps the capture task; Unwrap turns
        // that into the capture task itself.
        return ComLimite(_dispatcher.InvokeAsync(() =>
        {
            // Se a fila da thread da câmera atrasou o pedido além do limite,
            // quem pediu já desistiu; então não dispara.
            if (Environment.TickCount64 - pedidoEm > LimiteTirarFotoMs)
            {
                // Example: a request queued at 0 ms that reaches the camera thread at 41000 ms
                // throws here without firing, because the 40 s outer limit has already failed the
                // caller.
                throw new FalhaCameraException("A câmera não respondeu.");
            }
            return CapturarAsync(dentro);
        }).Task.Unwrap(), LimiteTirarFoto, cancelamento, "A câmera não respondeu.", interno);
    }

    public Task<byte[]> AguardarFotoDoBotaoAsync(CancellationToken cancelamento)
    {
        if (_travada)
        {
            return Task.FromException<byte[]>(new FalhaCameraException("A câmera não está respondendo."));
        }
        var pedidoEm = Environment.TickCount64;
        var interno = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
        var dentro = interno.Token;
        return ComLimite(_dispatcher.InvokeAsync(() =>
        {
            // Same check as in TirarFotoAsync, against the 75 s button limit.
            if (Environment.TickCount64 - pedidoEm > LimiteFotoDoBotaoMs)
            {
                throw new FalhaCameraException("A câmera não respondeu.");
            }
            return AguardarBotaoAsync(dentro);
        }).Task.Unwrap(), LimiteFotoDoBotao, cancelamento, "A câmera não respondeu.", interno);
    }

    private static async Task<T> ComLimite<T>(Task<T> tarefa, TimeSpan limite, CancellationToken cancelamento, string mensagem, CancellationTokenSource interno)
    {
        // Se a câmera travar de vez, o cancelamento interno não roda e esta fonte
        // nunca seria descartada; a continuação cuida disso quando ela terminar.
        _ = tarefa.ContinueWith(t =>
        {
            // Reading Exception marks a late failure as observed, so a capture that fails after
            // the timeout does not surface as an unobserved task exception.
            _ = t.Exception;
            interno.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        try
        {
            // WaitAsync throws TimeoutException after the limit, or OperationCanceledException
            // when the caller cancels, which passes through unchanged; in both cases the inner
            // task keeps running on the camera thread.
            return await tarefa.WaitAsync(limite, cancelamento);
        }
        catch (TimeoutException)
        {
            Log.Erro($"Câmera Canon sem resposta há {limite.TotalSeconds:0} s: {mensagem}");
            // Cancelling the linked source stops the retry loops and delays in CapturarAsync,
            // which check this token.
            CancelarSemFalhar(interno);
            throw new FalhaCameraException(mensagem);
        }
    }

    /// <summary>
    /// Cancel runs registered callbacks synchronously; any exception from them is logged here so
    /// the caller still gets the timeout error.
    /// </summary>
    private static void CancelarSemFalhar(CancellationTokenSource fonte)
    {
        try
        {
            fonte.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A câmera terminou quase ao mesmo tempo; não há nada para cancelar.
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao cancelar a foto que passou do tempo.", ex);
        }
    }

    /// <summary>Painel nunca pode ficar esperando a câmera: se ela travar, devolve o valor padrão.</summary>
    private static async Task<T> ComLimiteOuPadrao<T>(Task<T> tarefa, T padrao, string oque)
    {
        try
        {
            // No cancellation here: queued work still runs later and its result is dropped, while
            // the caller gets the default after 10 s, e.g. an empty list or false.
            return await tarefa.WaitAsync(LimitePainel);
        }
        catch (TimeoutException)
        {
            Log.Aviso($"Câmera Canon sem resposta ao {oque}.");
            return padrao;
        }
    }

    /// <summary>Espera a foto tirada pelo botão da própria câmera.</summary>
    private async Task<byte[]> AguardarBotaoAsync(CancellationToken cancelamento)
    {
        // Same preconditions as CapturarAsync. Unlike it, this method does not set _capturando, so
        // live-view frames keep arriving during the wait, while Manutencao skips its checks
        // because _fotoPendente is set.
        if (!_sessaoAberta)
        {
            throw new FalhaCameraException(_avisoConexao ?? "Câmera desconectada.");
        }
        if (_fotoPendente is not null)
        {
            throw new FalhaCameraException("Já existe uma foto em andamento.");
        }
        if (!_destinoConfirmado)
        {
            // Tried again here so the file is sent to the computer; the result is not checked and
            // the wait starts either way.
            ConfigurarDestino(esperar: true);
        }
        // RunContinuationsAsynchronously lets TrySetResult in the SDK callback return without
        // running this method's continuation inline on the SDK thread.
        var foto = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        _fotoPendente = foto;
        // Clears the previous skip so MensagemArquivoIgnorado reports only files from this wait.
        _ultimoArquivoIgnorado = null;
        _ignoradoEm = null;
        try
        {
            // Com o ajuste do flash a pré-imagem usa outra exposição; antes da foto,
            // a câmera volta para a exposição da foto.
            if (_exposicaoLiveViewAplicada)
            {
                AplicarExposicaoFoto();
            }
            // When the token is cancelled, the delay task ends first and
            // ThrowIfCancellationRequested then throws OperationCanceledException instead of the
            // timeout message.
            var limite = Task.Delay(TimeSpan.FromSeconds(60), cancelamento);
            if (await Task.WhenAny(foto.Task, limite) != foto.Task)
            {
                cancelamento.ThrowIfCancellationRequested();
                var motivo = MensagemArquivoIgnorado() ?? "Ninguém apertou o botão da câmera.";
                throw new FalhaCameraException(motivo);
            }
            // Rethrows if the SDK callbacks completed the photo with an exception, such as a
            // capture error from AoEventoEstado.
            var dados = await foto.Task;
            if (_avisoRecusa is not null)
            {
                _avisoRecusa = null;
                EstadoMudou?.Invoke();
            }
            return dados;
        }
        finally
        {
            // Clearing the slot makes the file callback cancel any later transfer; the frame timer
            // is reset and the live-view exposure goes back on while live view is wanted.
            _fotoPendente = null;
            _inicioEsperaQuadro = DateTime.UtcNow;
            if (_sessaoAberta && _liveViewPedido)
            {
                AplicarExposicaoLiveView();
            }
        }
    }

    /// <summary>Lê os ajustes editáveis que a câmera conectada aceita: cada valor atual e a lista do fabricante.</summary>
    public Task<List<AjusteCamera>> LerAjustesAsync()
    {
        // Runs on the camera thread; an empty list comes back if the camera does not answer within
        // 10 s.
        return ComLimiteOuPadrao(_dispatcher.InvokeAsync(LerAjustes).Task, [], "ler os ajustes");
    }

    private List<AjusteCamera> LerAjustes()
    {
        var ajustes = new List<AjusteCamera>();
        if (!_sessaoAberta)
        {
            return ajustes;
        }
        foreach (var propriedade in ValoresCanon.AjustesEditaveis)
        {
            // Each property is read as a 4-byte unsigned value; properties the camera will not
            // read are left out, so the list holds only the ones this model supports.
            if (Edsdk.EdsGetPropertyData(_camera, propriedade, 0, 4, out uint valor) != Edsdk.ErrOk)
            {
                continue;
            }
            var opcoes = new List<uint>();
            if (Edsdk.EdsGetPropertyDesc(_camera, propriedade, out var desc) == Edsdk.ErrOk && desc.PropDesc is not null)
            {
                // Math.Min keeps the loop inside the array even when NumElements is larger than
                // PropDesc.
                for (var i = 0; i < Math.Min(desc.NumElements, desc.PropDesc.Length); i++)
                {
                    opcoes.Add((uint)desc.PropDesc[i]);
                }
            }
            if (propriedade == Edsdk.PropColorTemperature && opcoes.Count == 0)
            {
                // Sem lista da câmera, a temperatura de cor vai de 2500 K a 10000 K.
                for (var valorTemperatura = 2500u; valorTemperatura <= 10000; valorTemperatura += 100)
                {
                    // Fallback grid from 2500 to 10000 in steps of 100, 76 values; a current value
                    // off the grid, e.g. 5250, is inserted and the list sorted, while 0 is never
                    // added.
                    opcoes.Add(valorTemperatura);
                }
                if (valor > 0 && !opcoes.Contains(valor))
                {
                    opcoes.Add(valor);
                    opcoes.Sort();
                }
            }
            if (_exposicaoLiveViewAplicada)
            {
                // Durante o live view o ISO e a velocidade ficam na exposição da pré-imagem
                // (para o flash acompanhar); o valor do ajuste é o da foto, guardado na config.
                if (propriedade == Edsdk.PropIsoSpeed && _config.FotoIso is uint isoFoto)
                {
                    // The camera holds the live-view exposure now, so the panel is shown the photo
                    // ISO and speed kept in the config instead of what the camera reports.
                    valor = isoFoto;
                }
                else if (propriedade == Edsdk.PropTv && _config.FotoTv is uint tvFoto)
                {
                    valor = tvFoto;
                }
            }
            ajustes.Add(new AjusteCamera(propriedade, valor, opcoes));
        }
        // O modo de disparo da câmera entra só para leitura, sem opções; com a chave
        // em vídeo, ele aparece como vídeo.
        if (Edsdk.EdsGetPropertyData(_camera, Edsdk.PropAeModeSelect, 0, 4, out var modo) == Edsdk.ErrOk
            || Edsdk.EdsGetPropertyData(_camera, Edsdk.PropAeMode, 0, 4, out modo) == Edsdk.ErrOk)
        {
            // AEModeSelect is tried first and AEMode is the fallback; with the switch in video the
            // reported mode is replaced by ModoAeVideo, whatever the camera returned.
            if (ChaveEmVideo())
            {
                modo = ModoAeVideo;
            }
            ajustes.Add(new AjusteCamera(Edsdk.PropAeMode, modo, []));
        }
        return ajustes;
    }

    /// <summary>Valor cru de uma propriedade da câmera; serve para conferir na tela quando a câmera recusa um ajuste.</summary>
    public string LerPropriedadeBruta(uint propriedade)
    {
        // Already on the camera thread: calling directly avoids waiting on an operation this same
        // thread would have to run.
        if (_dispatcher.CheckAccess())
        {
            return LerBruto();
        }
        try
        {
            var pedido = _dispatcher.InvokeAsync(LerBruto);
            // Waits up to 5 s and then tries to drop the queued read; any exception from the wait
            // or the read also yields "sem resposta".
            if (!pedido.Task.Wait(TimeSpan.FromSeconds(5)))
            {
                pedido.Abort();
                return "sem resposta";
            }
            return pedido.Task.Result;
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao ler uma propriedade da câmera.", ex);
            return "sem resposta";
        }

        string LerBruto()
        {
            if (!_sessaoAberta)
            {
                return "sem sessão";
            }
            var erro = Edsdk.EdsGetPropertyData(_camera, propriedade, 0, 4, out uint valor);
            // Returns the value as a decimal string, or the SDK error description when the read
            // fails.
            return erro == Edsdk.ErrOk ? valor.ToString() : Edsdk.DescreverErro(erro);
        }
    }

    /// <summary>Aplica e guarda um ajuste, para ele ser posto de volta na próxima conexão.</summary>
    public Task<bool> DefinirAjusteAsync(uint propriedade, uint valor)
    {
        // Returns false after 10 s without an answer, even if the camera applies the setting
        // afterwards.
        return ComLimiteOuPadrao(_dispatcher.InvokeAsync(() => DefinirAjuste(propriedade, valor)).Task, false, "mudar um ajuste");
    }

    private bool DefinirAjuste(uint propriedade, uint valor)
    {
        if (!_sessaoAberta)
        {
            return false;
        }
        // Durante o live view o ISO e a velocidade são os da pré-imagem (para o flash);
        // a câmera recebe estes valores antes da foto.
        var duranteLiveView = _exposicaoLiveViewAplicada
            && (propriedade == Edsdk.PropIsoSpeed || propriedade == Edsdk.PropTv);
        if (!duranteLiveView)
        {
            var erro = Edsdk.EdsSetPropertyData(_camera, propriedade, 0, 4, ref valor);
            if (erro != Edsdk.ErrOk)
            {
                Log.Aviso($"A câmera não aceitou {ValoresCanon.NomeAjuste(propriedade)} = {ValoresCanon.Descrever(propriedade, valor)}: {Edsdk.DescreverErro(erro)}.");
                return false;
            }
        }
        // Stored under the property ID as a decimal string; ReaplicarAjustesSalvos parses the key
        // back with uint.TryParse.
        _config.AjustesCamera[propriedade.ToString()] = valor;
        if (propriedade == Edsdk.PropIsoSpeed)
        {
            // Keeps the photo exposure that AplicarExposicaoFoto restores in step with the latest
            // value chosen in the panel.
            _config.FotoIso = valor;
        }
        else if (propriedade == Edsdk.PropTv)
        {
            _config.FotoTv = valor;
        }
        Log.Info($"Ajuste da câmera: {ValoresCanon.NomeAjuste(propriedade)} = {ValoresCanon.Descrever(propriedade, valor)}{(duranteLiveView ? " (vale para a foto)" : "")}.");
        return true;
    }

    /// <summary>Aplica os ajustes que foram guardados numa conexão anterior.</summary>
    private void ReaplicarAjustesSalvos()
    {
        var salvos = new List<(uint Propriedade, uint Valor)>();
        // ToList takes a snapshot of the saved settings; keys that do not parse as a number are
        // skipped.
        foreach (var (chave, valor) in _config.AjustesCamera.ToList())
        {
            if (uint.TryParse(chave, out var propriedade))
            {
                salvos.Add((propriedade, valor));
            }
        }
        // OrderBy is stable, so settings with the same rank keep their stored order, e.g. white
        // balance (0), then ISO and speed (1), then colour temperature (2). A refused value is
        // logged but stays in the config.
        foreach (var (propriedade, valor) in salvos.OrderBy(s => OrdemDeAplicacao(s.Propriedade)))
        {
            var valorAplicado = valor;
            var erro = Edsdk.EdsSetPropertyData(_camera, propriedade, 0, 4, ref valorAplicado);
            if (erro != Edsdk.ErrOk)
            {
                Log.Aviso($"Ajuste salvo não aplicado ({ValoresCanon.NomeAjuste(propriedade)}): {Edsdk.DescreverErro(erro)}.");
            }
        }
    }

    /// <summary>O balanço de branco vai antes dos outros ajustes e a temperatura de cor, depois.</summary>
    internal static int OrdemDeAplicacao(uint propriedade)
    {
        if (propriedade == Edsdk.PropColorTemperature)
        {
            return 2;
        }
        if (propriedade == Edsdk.PropWhiteBalance)
        {
            return 0;
        }
        return 1;
    }

    /// <summary>Lê a exposição atual direto da câmera; só vale quando ela não está no live view.</summary>
    public Task<(uint Iso, uint Tv)?> LerExposicaoAtualAsync()
    {
        // The null-forgiving operator only satisfies the nullable check; the default returned
        // after a timeout is null.
        return ComLimiteOuPadrao(_dispatcher.InvokeAsync(LerExposicaoAtual).Task, null, "ler a exposição")!;
    }

    private (uint Iso, uint Tv)? LerExposicaoAtual()
    {
        // Returns null during the live-view exposure, because the camera's ISO and speed then
        // belong to the preview and not to the photo.
        if (!_sessaoAberta || _exposicaoLiveViewAplicada)
        {
            return null;
        }
        if (Edsdk.EdsGetPropertyData(_camera, Edsdk.PropIsoSpeed, 0, 4, out uint iso) != Edsdk.ErrOk
            || Edsdk.EdsGetPropertyData(_camera, Edsdk.PropTv, 0, 4, out uint tv) != Edsdk.ErrOk)
        {
            return null;
        }
        return (iso, tv);
    }

    public void Dispose()
    {
        // Makes Dispose idempotent; the same flag also stops Vigiar and TentarConectar.
        if (_descartada)
        {
            return;
        }
        _descartada = true;
        try
        {
            // The watchdog stops first so it does not report a hang while shutdown keeps the
            // camera thread busy.
            _vigia?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao parar o vigia da câmera.", ex);
        }
        try
        {
            // Bounded to 5 s so shutdown goes on even if the camera thread does not get to the
            // work; failures are logged.
            _dispatcher.Invoke(() =>
            {
                _timerConexao?.Stop();
                _timerLiveView?.Stop();
                _timerManutencao?.Stop();
                // encerrarSdk: true makes Desconectar terminate the SDK even when no session is
                // open.
                Desconectar("Programa encerrado.", encerrarSdk: true);
            }, TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao encerrar a câmera.", ex);
        }
        // InvokeShutdown ends Dispatcher.Run on the camera thread; the join waits at most 3 s, and
        // the background thread cannot hold the process open after that.
        _dispatcher.InvokeShutdown();
        _thread.Join(TimeSpan.FromSeconds(3));
    }

    // ---------------------------------------------------------------- vigia

    /// <summary>Manda um sinal para a thread da câmera e marca a câmera como travada se ele não voltar a tempo.</summary>
    private void Vigiar()
    {
        // No pings after Dispose.
        if (_descartada)
        {
            return;
        }
        try
        {
            var agora = Environment.TickCount64;
            var enviadoEm = Interlocked.Read(ref _pingEnviadoEm);
            // Example: a ping sent at t is unanswered at t+5, t+10 and t+15 (15 is not over 15 000
            // ms), so the hang is flagged on the tick at t+20.
            if (enviadoEm == 0)
            {
                Interlocked.Exchange(ref _pingEnviadoEm, agora);
                // Send is the highest dispatcher priority, so the ping runs ahead of queued work
                // as soon as the thread is free; it cannot interrupt an SDK call already running,
                // which is what the watchdog detects.
                _dispatcher.BeginInvoke(DispatcherPriority.Send, AoResponderVigia);
            }
            else if (!_travada && agora - enviadoEm > VigiaTravadaMs)
            {
                _travada = true;
                Log.Erro($"A câmera travou: a Canon está sem responder há mais de {VigiaTravadaMs / 1000} s. As fotos vão falhar até ela voltar.");
                EstadoMudou?.Invoke();
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha no vigia da câmera.", ex);
        }
    }

    private void AoResponderVigia()
    {
        // Resetting to 0 lets the next tick send a fresh ping.
        Interlocked.Exchange(ref _pingEnviadoEm, 0);
        if (_travada)
        {
            _travada = false;
            Log.Info("Câmera voltou a responder.");
            EstadoMudou?.Invoke();
        }
    }

    // ---------------------------------------------------------------- conexão

    private void TentarConectar()
    {
        // Called every 2 s by the timer; returns at once while a session is open or after Dispose.
        if (_sessaoAberta || _descartada)
        {
            return;
        }
        try
        {
            if (!_sdkIniciado)
            {
                // The file check comes before EdsInitializeSDK so missing files produce a readable
                // warning; a load failure is still caught as DllNotFoundException below.
                if (!Edsdk.DllEncontrada(out var faltando))
                {
                    MudarAviso("Faltam os arquivos da Canon (EDSDK.dll e EdsImage.dll). Abra as configurações, aba Câmera, para resolver.", EstadoCamera.Erro);
                    return;
                }
                var erroInicio = Edsdk.EdsInitializeSDK();
                if (erroInicio != Edsdk.ErrOk)
                {
                    MudarAviso("Não foi possível iniciar o software da Canon (" + Edsdk.DescreverErro(erroInicio) + ").", EstadoCamera.Erro);
                    return;
                }
                _sdkIniciado = true;
                // Runs once per process because of its static flag.
                ConferirWebcamUtilityInstalado();
            }

            if (Edsdk.EdsGetCameraList(out var lista) != Edsdk.ErrOk)
            {
                return;
            }
            try
            {
                // The return code is not checked; quantidade keeps 0 when the call fails, which
                // leads to the not-found message.
                Edsdk.EdsGetChildCount(lista, out int quantidade);
                if (quantidade == 0)
                {
                    MudarAviso(MensagemCameraNaoEncontrada(), EstadoCamera.Desconectada);
                    return;
                }
                // Only the first camera in the list is used.
                if (Edsdk.EdsGetChildAtIndex(lista, 0, out var camera) != Edsdk.ErrOk)
                {
                    return;
                }
                AbrirSessao(camera);
            }
            finally
            {
                // The list is released in every case; the camera reference taken from it is
                // released either by AbrirSessao on failure or by Desconectar later.
                Edsdk.EdsRelease(lista);
            }
            // The restart requested by AbrirSessao runs only after the list is released, only
            // while still disconnected and with no photo waiting; the next tick initializes the
            // SDK again.
            if (_reiniciarSdk)
            {
                _reiniciarSdk = false;
                if (!_sessaoAberta && _fotoPendente is null && _sdkIniciado)
                {
                    try
                    {
                        Edsdk.EdsTerminateSDK();
                    }
                    catch (Exception ex)
                    {
                        Log.Aviso("Falha ao reiniciar o EDSDK.", ex);
                    }
                    _sdkIniciado = false;
                    Log.Info("SDK da Canon reiniciado depois de várias falhas ao abrir a câmera.");
                }
            }
        }
        catch (DllNotFoundException ex)
        {
            Log.Erro("EDSDK.dll não pôde ser carregado.", ex);
            MudarAviso("O arquivo EDSDK.dll da Canon não pôde ser carregado. Confira se é a versão de 64 bits e se o EdsImage.dll está junto.", EstadoCamera.Erro);
        }
        catch (Exception ex)
        {
            Log.Erro("Falha ao conectar na câmera.", ex);
            MudarAviso("Falha ao conectar na câmera. Tentando de novo…", EstadoCamera.Desconectada);
        }
    }

    private string MensagemCameraNaoEncontrada()
    {
        // A known blocking program is checked first and, when found, becomes the whole message.
        var programa = ProgramaUsandoCamera();
        if (programa is not null)
        {
            return $"Feche o {programa}: ele está aberto e prendendo a câmera.";
        }
        // Starts a background search at most every 90 s and reads the last result, so the first
        // calls usually see null and the camera name appears on a later tick.
        BuscarCanonNoWindows();
        var nomeNoWindows = _nomeNoWindows;
        if (!string.IsNullOrWhiteSpace(nomeNoWindows))
        {
            return $"A câmera {nomeNoWindows} aparece no Windows, mas não pôde ser usada. Feche outros programas de câmera e desligue o Wi-Fi dela. Se continuar, este modelo pode não ser compatível: fale com o suporte.";
        }
        return "Câmera Canon não encontrada. Confira se ela está ligada, com o cabo USB, com Wi-Fi e Bluetooth desligados, e feche outros programas que usam a câmera.";
    }

    private void AbrirSessao(IntPtr camera)
    {
        // The return code is ignored; an empty description later falls back to the name "Canon".
        Edsdk.EdsGetDeviceInfo(camera, out var infoDispositivo);

        // Registers the delegate fields, not new lambdas, so the callbacks kept by the SDK stay
        // valid while the object lives.
        Edsdk.EdsSetObjectEventHandler(camera, Edsdk.ObjectEventAll, _tratadorObjeto, IntPtr.Zero);
        Edsdk.EdsSetCameraStateEventHandler(camera, Edsdk.StateEventAll, _tratadorEstado, IntPtr.Zero);
        Edsdk.EdsSetPropertyEventHandler(camera, Edsdk.PropertyEventAll, _tratadorPropriedade, IntPtr.Zero);

        // Algumas câmeras levam um tempo para abrir a sessão logo após serem ligadas por USB.
        uint erroAbrir = Edsdk.ErrOk;
        var tentativas = new List<string>();
        // Up to 4 attempts 300 ms apart, at most 900 ms of sleeping on the camera thread;
        // device-not-found and disconnected errors end the loop at once.
        for (int tentativa = 1; tentativa <= 4; tentativa++)
        {
            erroAbrir = Edsdk.EdsOpenSession(camera);
            if (erroAbrir == Edsdk.ErrOk)
            {
                break;
            }
            tentativas.Add($"0x{erroAbrir:X}");
            if (erroAbrir is Edsdk.ErrDeviceNotFound or Edsdk.ErrCommDisconnected)
            {
                break;
            }
            if (tentativa < 4)
            {
                Thread.Sleep(300);
            }
        }
        if (erroAbrir != Edsdk.ErrOk)
        {
            // The reference is released on failure; the next tick gets a fresh one from a new
            // camera list.
            Edsdk.EdsRelease(camera);
            _falhasAbertura++;
            // Log throttling: failures 1, 2 and 3 are logged, then every 20th (20, 40, …).
            if (_falhasAbertura <= 3 || _falhasAbertura % 20 == 0)
            {
                Log.Aviso($"Não foi possível abrir a câmera ({string.Join(", ", tentativas)}): {Edsdk.DescreverErro(erroAbrir)}.");
            }
            var programaAberto = ProgramaUsandoCamera();
            var motivo = programaAberto is not null
                ? $"Feche o {programaAberto}: ele está aberto e prendendo a câmera."
                : "Não foi possível abrir a câmera: " + Edsdk.DescreverErro(erroAbrir) + ".";
            MudarAviso(motivo, EstadoCamera.Desconectada);
            // Depois de cinco recusas seguidas de abrir a sessão, o EDSDK é reiniciado.
            if (_falhasAbertura >= 5 && _fotoPendente is null)
            {
                // Counter reset so a restart is requested every 5 failures; while a photo is
                // pending the counter keeps growing and the request waits. TentarConectar consumes
                // the flag.
                _falhasAbertura = 0;
                _reiniciarSdk = true;
            }
            return;
        }
        // Per-connection state starts clean, including the host-only override set after a card
        // error.
        _falhasAbertura = 0;
        _nomeNoWindows = null;
        _camera = camera;
        _sessaoAberta = true;
        _evfAtivo = false;
        _falhasSeguidasLiveView = 0;
        _soComputadorNestaConexao = false;
        _religamentosSemQuadro = 0;
        _avisoLiveView = null;
        // The name shown and logged; PrecisaModoRemoto and ValoresCanon.SituacaoModelo use it
        // right after.
        Nome = string.IsNullOrWhiteSpace(infoDispositivo.DeviceDescription) ? "Canon" : NomesCameras.CanonComOutroNome(infoDispositivo.DeviceDescription);

        _modoRemotoAtivo = false;
        if (PrecisaModoRemoto(Nome))
        {
            try
            {
                // Only a successful command sets _modoRemotoAtivo, and only then does Desconectar
                // turn the mode off again.
                var erroRemoto = Edsdk.EdsSendCommand(camera, Edsdk.CmdSetRemoteShootingMode, Edsdk.RemoteShootingModeStart);
                _modoRemotoAtivo = erroRemoto == Edsdk.ErrOk;
                Log.Info(_modoRemotoAtivo ? "Modo de disparo remoto ligado." : "Modo remoto não usado por esta câmera: " + Edsdk.DescreverErro(erroRemoto) + ".");
            }
            catch (Exception ex)
            {
                Log.Aviso("Falha ao pedir o modo remoto da câmera.", ex);
            }
        }
        // Waits up to 3 s while the camera reports busy, so the destination is normally set before
        // the first photo.
        ConfigurarDestino(esperar: true);
        Edsdk.EdsSendCommand(camera, Edsdk.CmdExtendShutDownTimer, 0);

        // Saved settings go first; then the flag is set from the config so AplicarExposicaoFoto
        // writes the photo ISO and speed, putting the camera in the photo exposure whatever it
        // held before.
        ReaplicarAjustesSalvos();
        _exposicaoLiveViewAplicada = _config.AjusteLiveViewFlash;
        AplicarExposicaoFoto();

        _avisoConexao = null;
        Estado = EstadoCamera.Pronta;
        var caminhoSdk = Edsdk.CaminhoCarregado;
        Log.Info($"Câmera conectada: {Nome} ({ValoresCanon.SituacaoModelo(Nome).ToLowerInvariant()}). " +
            $"Arquivos da Canon: {caminhoSdk ?? "?"} (versão {Edsdk.VersaoDll(caminhoSdk) ?? "desconhecida"}).");
        if (Edsdk.CarregadoDeOutroPrograma)
        {
            Log.Aviso("Usando os arquivos da Canon de outro programa instalado. Instale a versão do IxtaLia.");
        }
        // Runs the checks immediately so warnings appear without waiting for the first 5 s tick.
        Manutencao();
        EstadoMudou?.Invoke();
    }

    private static bool PrecisaModoRemoto(string nome)
    {
        // Estas câmeras só aceitam o disparo pelo programa com o modo de disparo remoto ligado.
        return nome.Contains("PowerShot", StringComparison.OrdinalIgnoreCase)
            || nome.Contains("M6 Mark II", StringComparison.OrdinalIgnoreCase)
            || nome.Contains("M200", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Manda a câmera salvar as fotos no computador (e também no cartão, se configurado).</summary>
    private bool ConfigurarDestino(bool esperar, uint? destinoForcado = null)
    {
        if (!_sessaoAberta || _camera == IntPtr.Zero)
        {
            return false;
        }
        // destinoForcado lets the card-failure path force host only; otherwise both host and card
        // are used only when configured and no card error happened in this connection.
        var destino = destinoForcado
            ?? (_config.SalvarTambemNoCartao && !_soComputadorNestaConexao
                ? Edsdk.SaveToBoth : Edsdk.SaveToHost);
        var prazo = Environment.TickCount64 + 3000;
        uint erroDestino;
        uint erroCapacidade;
        while (true)
        {
            erroDestino = Edsdk.EdsSetPropertyData(_camera, Edsdk.PropSaveTo, 0, 4, ref destino);
            // The capacity is set only after the destination was accepted; when the destination
            // fails, its error is carried into erroCapacidade so both report it.
            erroCapacidade = erroDestino == Edsdk.ErrOk
                ? Edsdk.EdsSetCapacity(_camera, new Edsdk.EdsCapacity { NumberOfFreeClusters = int.MaxValue, BytesPerSector = 4096, Reset = 1 })
                : erroDestino;
            if (erroDestino == Edsdk.ErrOk && erroCapacidade == Edsdk.ErrOk)
            {
                break;
            }
            // Retries only on busy, only when esperar is true, and only until the 3 s deadline, in
            // 100 ms steps, about 30 tries at most.
            if (!(erroDestino == Edsdk.ErrDeviceBusy || erroCapacidade == Edsdk.ErrDeviceBusy) || !esperar || Environment.TickCount64 >= prazo)
            {
                break;
            }
            Thread.Sleep(100);
        }
        var sucesso = erroDestino == Edsdk.ErrOk && erroCapacidade == Edsdk.ErrOk;
        // Success also needs the host bit in the value read back, so a camera that keeps only the
        // card counts as a failure.
        if (sucesso && Edsdk.EdsGetPropertyData(_camera, Edsdk.PropSaveTo, 0, 4, out var confirmado) == Edsdk.ErrOk
            && (confirmado & Edsdk.SaveToHost) == 0)
        {
            sucesso = false;
        }
        var avisoAntes = _avisoDestino;
        if (sucesso)
        {
            _destinoConfirmado = true;
            // Success with the card turned off for this connection while the config wants the card
            // yields AvisoSemCartao instead of no warning.
            _avisoDestino = _soComputadorNestaConexao && _config.SalvarTambemNoCartao ? AvisoSemCartao : null;
        }
        else
        {
            _destinoConfirmado = false;
            _avisoDestino = AvisoSemDestino;
            // Waited calls always log; the non-waiting retry from Manutencao logs only when the
            // warning newly appears, not every 5 s.
            if (esperar || avisoAntes != AvisoSemDestino)
            {
                Log.Aviso("Câmera não aceitou salvar no computador: " + Edsdk.DescreverErro(erroDestino) + " / " + Edsdk.DescreverErro(erroCapacidade));
            }
        }
        // The event fires only when the destination warning actually changed.
        if (avisoAntes != _avisoDestino)
        {
            EstadoMudou?.Invoke();
        }
        return sucesso;
    }

    private void Desconectar(string motivo, bool encerrarSdk)
    {
        // Captured before the state is cleared, to decide below whether to terminate the SDK and
        // log.
        var estavaConectada = _sessaoAberta;
        // Any pending photo fails at once with the same reason.
        _fotoPendente?.TrySetException(new FalhaCameraException(motivo));
        if (_camera != IntPtr.Zero)
        {
            try
            {
                if (_sessaoAberta)
                {
                    // Puts back the photo exposure and removes the PC output from live view before
                    // closing, so the camera is not left on the preview ISO and speed.
                    AplicarExposicaoFoto();
                    DesativarEvf();
                    if (_modoRemotoAtivo)
                    {
                        Edsdk.EdsSendCommand(_camera, Edsdk.CmdSetRemoteShootingMode, Edsdk.RemoteShootingModeStop);
                    }
                    Edsdk.EdsCloseSession(_camera);
                }
            }
            catch (Exception ex)
            {
                Log.Aviso("Falha ao fechar a sessão da câmera.", ex);
            }
            // The reference is released even if closing the session threw.
            Edsdk.EdsRelease(_camera);
            _camera = IntPtr.Zero;
        }
        _sessaoAberta = false;
        _evfAtivo = false;
        _modoRemotoAtivo = false;
        _destinoConfirmado = false;
        _avisoDestino = null;
        _soComputadorNestaConexao = false;
        _avisoModo = null;
        _avisoDisparo = null;
        _avisoRecusa = null;
        _tentouSairDoVideo = false;
        _avisoQualidade = null;
        _avisoFoco = null;
        _religamentosSemQuadro = 0;
        _avisoLiveView = null;
        // The SDK is terminated when a live session ended or on shutdown; a failed attempt that
        // never opened a session keeps it running. TentarConectar initializes it again when
        // needed.
        if (_sdkIniciado && (encerrarSdk || estavaConectada))
        {
            try
            {
                Edsdk.EdsTerminateSDK();
            }
            catch (Exception ex)
            {
                Log.Aviso("Falha ao encerrar o EDSDK.", ex);
            }
            _sdkIniciado = false;
        }
        if (estavaConectada)
        {
            Log.Aviso("Câmera desconectada: " + motivo);
        }
        // MudarAviso raises EstadoMudou only if the text or the state changed.
        MudarAviso(motivo, EstadoCamera.Desconectada);
    }

    private void Manutencao()
    {
        if (!_sessaoAberta)
        {
            return;
        }
        if (_timerLiveView is not null)
        {
            // Reapplied every 5 s so a change to LiveViewRapido takes effect: 33 ms or 66 ms
            // between polls.
            _timerLiveView.Interval = TimeSpan.FromMilliseconds(_config.LiveViewRapido ? 33 : 66);
        }
        // The keep-alive also serves as a connection probe: a connection error here disconnects.
        var erroKeepAlive = Edsdk.EdsSendCommand(_camera, Edsdk.CmdExtendShutDownTimer, 0);
        if (Edsdk.ErroDeConexao(erroKeepAlive))
        {
            Desconectar("A câmera parou de responder.", encerrarSdk: false);
            return;
        }
        if (Edsdk.EdsGetPropertyData(_camera, Edsdk.PropBatteryLevel, 0, 4, out uint bateria) == Edsdk.ErrOk)
        {
            // Levels up to 20 warn, e.g. 15 gives "(15%)"; the all-ones value never warns.
            _avisoBateria = bateria != Edsdk.BateriaNaTomada && bateria <= 20 ? $"Bateria da câmera fraca ({bateria}%)." : null;
        }
        if (Edsdk.EdsGetPropertyData(_camera, Edsdk.PropLensStatus, 0, 4, out uint lente) == Edsdk.ErrOk)
        {
            // Status 0 warns; a failed read leaves the previous warning in place.
            _avisoLente = lente == 0 ? "A câmera está sem lente ou com a lente recolhida." : null;
        }
        // Destination retry and the mode, quality and drive checks are skipped while a capture
        // runs or a photo is awaited, so their property calls do not interleave with the shutter
        // or the download.
        if (!_capturando && _fotoPendente is null)
        {
            if (!_destinoConfirmado)
            {
                ConfigurarDestino(esperar: false);
            }
            ConferirModoVideo();
            ConferirQualidade();
            ConferirModoDisparo();
        }
        EstadoMudou?.Invoke();
    }

    /// <summary>
    /// True only when the 4-byte read succeeds; valor is meaningful only then.
    /// </summary>
    private bool LerUint(uint propriedade, out uint valor) => Edsdk.EdsGetPropertyData(_camera, propriedade, 0, 4, out valor) == Edsdk.ErrOk;

    private bool ChaveEmVideo()
    {
        // && binds tighter than ||, so either the AE selector in video or the fixed-movie flag at
        // 1 means video.
        return LerUint(Edsdk.PropAeModeSelect, out var modo) && modo == ModoAeVideo
            || LerUint(Edsdk.PropFixedMovie, out var videoFixo) && videoFixo == 1;
    }

    /// <summary>Pede a volta para foto quando a câmera fica no modo vídeo.</summary>
    private void ConferirModoVideo()
    {
        // The leave-video command is sent once per stay in video; the switch is then read again to
        // see whether it worked.
        if (ChaveEmVideo())
        {
            if (!_tentouSairDoVideo)
            {
                _tentouSairDoVideo = true;
                var erroVoltar = Edsdk.EdsSendCommand(_camera, Edsdk.CmdMovieSelectSwOff, 0);
                Log.Info("Câmera no modo vídeo: pedido para voltar a foto (" + Edsdk.DescreverErro(erroVoltar) + ").");
            }
            if (ChaveEmVideo())
            {
                _avisoModo = "A câmera está no modo vídeo. Mude a chave ou o seletor para foto (M).";
                return;
            }
        }
        // Reached when not in video, so the next stay in video may try the command again.
        _tentouSairDoVideo = false;
        _avisoModo = LerUint(Edsdk.PropAeModeSelect, out var modoFoto) && modoFoto == ModoAeFotoNoVideo
            ? "A câmera está em foto dentro do vídeo. Para a cabine, use M."
            : null;
    }

    private void ConferirQualidade()
    {
        // An unreadable quality, or uint.MaxValue, clears the warning rather than guessing.
        if (!LerUint(Edsdk.PropImageQuality, out var qualidade) || qualidade == uint.MaxValue)
        {
            _avisoQualidade = null;
            return;
        }
        // Sem JPEG, a foto em RAW ou HEIF não serve para a cabine.
        var (principal, segunda) = ValoresCanon.FormatosQualidade(qualidade);
        var temJpeg = principal == FormatoJpeg || segunda == FormatoJpeg;
        var temRaw = ValoresCanon.FormatoRaw(principal) || ValoresCanon.FormatoRaw(segunda);
        var temHeif = ValoresCanon.FormatoHeif(principal) || ValoresCanon.FormatoHeif(segunda);
        // HEIF is checked before RAW, so a HEIF plus RAW setting without JPEG shows the HEIF
        // message.
        if (!temJpeg && temHeif)
        {
            _avisoQualidade = "Desligue o HDR PQ no menu da câmera (a foto sai em HEIF).";
            return;
        }
        if (!temJpeg && temRaw)
        {
            _avisoQualidade = "A câmera está gravando em RAW. Mude a qualidade para JPEG (L).";
            return;
        }
        _avisoQualidade = null;
        // RAW+JPEG gets no on-screen warning, only one log line per instance.
        if (temJpeg && temRaw && !_registrouRawJpeg)
        {
            _registrouRawJpeg = true;
            Log.Aviso("A câmera grava RAW+JPEG; as fotos ficam mais lentas. Prefira só JPEG (L).");
        }
    }

    private void ConferirModoDisparo()
    {
        // First match wins: drive mode, then focus mode, then temperature.
        string? aviso = null;
        if (LerUint(Edsdk.PropDriveMode, out var modo))
        {
            if (ValoresCanon.ModoDisparoAutodisparador(modo))
            {
                aviso = "Desligue o autodisparador da câmera (use foto única).";
            }
            else if (ValoresCanon.ModoDisparoContinuo(modo))
            {
                aviso = "Mude o modo de disparo da câmera para foto única.";
            }
        }
        // Foco em AI Servo (1) ou AI Focus (2): o aviso ensina a pôr One Shot.
        if (aviso is null && _config.FocoAutomatico && LerUint(Edsdk.PropAFMode, out var modoAf)
            && modoAf is 1 or 2)
        {
            aviso = "Mude o foco da câmera para One Shot (foto a foto).";
        }
        // Only temperature status values from 1 to 15 warn.
        if (aviso is null && LerUint(Edsdk.PropTempStatus, out var temperatura) && temperatura is > 0 and < 16)
        {
            aviso = "A câmera está esquentando. Deixe-a descansar entre os eventos.";
        }
        _avisoDisparo = aviso;
    }

    private void MudarAviso(string aviso, EstadoCamera estado)
    {
        // Compares the stored _estado, not Estado, so the watchdog override does not count as a
        // change.
        var mudou = _avisoConexao != aviso || _estado != estado;
        _avisoConexao = aviso;
        Estado = estado;
        if (mudou)
        {
            EstadoMudou?.Invoke();
        }
    }

    /// <summary>Resumo não reversível de um identificador de programa, para o suporte reconhecer sem expor caminhos.</summary>
    private static string ResumoNome(string processo)
    {
        // Hashes the lowercased name with SHA-256 and keeps the first 32 hex digits in lowercase,
        // the form stored in OutrosProgramasDeCabine.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(processo.ToLowerInvariant())))[..32].ToLowerInvariant();
    }

    private static bool OutroProgramaDeCabineAberto()
    {
        // Every process object is disposed in the finally block, including after an early return;
        // a process that throws while being read is skipped.
        var processos = Process.GetProcesses();
        try
        {
            foreach (var processo in processos)
            {
                try
                {
                    if (OutrosProgramasDeCabine.Contains(ResumoNome(processo.ProcessName)))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }
        finally
        {
            foreach (var processo in processos)
            {
                processo.Dispose();
            }
        }
    }

    /// <summary>Nome do programa que está aberto e prende a câmera, se houver.</summary>
    private string? ProgramaUsandoCamera()
    {
        // A result, found or null, is reused for 10 s, so the not-found message every 2 s does not
        // scan processes each time.
        if (DateTime.UtcNow - _programaUsandoEm < TimeSpan.FromSeconds(10))
        {
            return _programaUsandoCache;
        }
        _programaUsandoEm = DateTime.UtcNow;
        string? achado = null;
        foreach (var (processo, nome) in ProgramasQuePrendem)
        {
            try
            {
                // Matches by process name without extension; the objects are disposed right after
                // counting.
                var abertos = Process.GetProcessesByName(processo);
                var algum = abertos.Length > 0;
                foreach (var aberto in abertos)
                {
                    aberto.Dispose();
                }
                if (algum)
                {
                    achado = nome;
                    break;
                }
            }
            catch
            {
            }
        }
        if (achado is null)
        {
            try
            {
                // Only checked when none of the listed programs was found.
                if (OutroProgramaDeCabineAberto())
                {
                    achado = "outro programa de cabine";
                }
            }
            catch
            {
            }
        }
        // Logs only when the result changes to a different program.
        if (achado is not null && achado != _programaUsandoCache)
        {
            Log.Aviso($"Programa aberto que pode prender a câmera: {achado}.");
        }
        _programaUsandoCache = achado;
        return achado;
    }

    private static void ConferirWebcamUtilityInstalado()
    {
        if (_conferiuWebcamUtility)
        {
            return;
        }
        _conferiuWebcamUtility = true;
        try
        {
            // Looks in both Program Files folders; any error is ignored.
            foreach (var raiz in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (!string.IsNullOrWhiteSpace(raiz) && Directory.Exists(Path.Combine(raiz, "Canon", "EOS Webcam Utility")))
                {
                    Log.Aviso("O EOS Webcam Utility da Canon está instalado neste computador. Ele pode prender a câmera; se a Canon não conectar, desinstale ou feche esse programa.");
                    return;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>Procura a câmera na lista de aparelhos do Windows, para o aviso dizer se ela aparece lá.</summary>
    private void BuscarCanonNoWindows()
    {
        // At most one search every 90 s, and none while one is running; Exchange sets the flag to
        // 1 and returns the old value.
        if (DateTime.UtcNow - _ultimaBuscaWindows < TimeSpan.FromSeconds(90)
            || Interlocked.Exchange(ref _buscandoNoWindows, 1) == 1)
        {
            return;
        }
        _ultimaBuscaWindows = DateTime.UtcNow;
        // Runs on the thread pool and keeps the first non-empty device name containing "Canon",
        // among enabled interfaces of the queried class.
        _ = Task.Run(async () =>
        {
            try
            {
                var aparelhos = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(@"System.Devices.InterfaceClassGuid:=""{6AC27878-A6FA-4155-BA85-F98F491D4F33}"" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True");
                _nomeNoWindows = aparelhos.Select(d => d.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n) && n.Contains("Canon", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Log.Aviso("Não foi possível procurar a câmera na lista do Windows.", ex);
            }
            finally
            {
                // The flag is cleared even after an error, so the next search can start.
                Interlocked.Exchange(ref _buscandoNoWindows, 0);
            }
        });
    }

    // Programas da Canon que abrem a câmera e impedem o EDSDK de conectar.
    private static readonly (string Processo, string Nome)[] ProgramasQuePrendem =
    [
        ("EOS Utility", "programa da Canon no computador"),
        ("EOS Utility 3", "programa da Canon no computador"),
        ("EOS Utility 2", "programa da Canon no computador"),
        ("EULauncher", "programa da Canon no computador"),
        ("EOS Webcam Utility", "programa de webcam da Canon"),
        ("EOSWebcamUtility", "programa de webcam da Canon"),
    ];

    /// <summary>Resumos dos nomes de processo de outros programas de cabine que prendem a câmera.</summary>
    private static readonly HashSet<string> OutrosProgramasDeCabine =
    [
        "08ec85bd24e75053955d7a6844058a93",
        "2f9571dc4a931fbbd00f46637b97a203",
    ];

    private int _falhasAbertura;
    private bool _reiniciarSdk;

    private void BuscarQuadroLiveView()
    {
        // Polling is paused during a capture and while no session is open.
        if (!_sessaoAberta || _capturando)
        {
            return;
        }
        if (!_liveViewPedido)
        {
            return;
        }
        // The tick that turns live view on does not download; frames start on the next tick.
        if (!_evfAtivo)
        {
            AtivarEvf();
            return;
        }

        IntPtr fluxo = IntPtr.Zero;
        IntPtr imagem = IntPtr.Zero;
        try
        {
            // A memory stream and a live-view image reference are created per frame and released
            // in the finally block.
            if (Edsdk.EdsCreateMemoryStream(0, out fluxo) != Edsdk.ErrOk ||
                Edsdk.EdsCreateEvfImageRef(fluxo, out imagem) != Edsdk.ErrOk)
            {
                return;
            }
            var erro = Edsdk.EdsDownloadEvfImage(_camera, imagem);
            // These two results feed only the 3 s stall check and do not count toward the
            // 60-failure restart.
            if (erro is Edsdk.ErrObjectNotReady or Edsdk.ErrDeviceBusy)
            {
                // "Ainda não está pronta" não é corrigível ligando o live view de novo.
                ConferirLiveViewSemQuadro(erro);
                return;
            }
            if (erro != Edsdk.ErrOk)
            {
                if (Edsdk.ErroDeConexao(erro))
                {
                    Desconectar("A câmera foi desconectada.", encerrarSdk: false);
                    return;
                }
                // A cada 60 falhas seguidas o live view é religado; um quadro bom zera a conta.
                if (++_falhasSeguidasLiveView % 60 == 0)
                {
                    Log.Aviso($"Live view com falhas seguidas ({Edsdk.DescreverErro(erro)}); religando.");
                    _evfAtivo = false;
                }
                ConferirLiveViewSemQuadro(erro);
                return;
            }
            // A frame downloaded without error resets the failure count.
            _falhasSeguidasLiveView = 0;

            Edsdk.EdsGetPointer(fluxo, out IntPtr dados);
            Edsdk.EdsGetLength(fluxo, out ulong tamanho);
            // Null, empty or over 20 000 000-byte frames are dropped without counting as a
            // failure.
            if (dados == IntPtr.Zero || tamanho == 0 || tamanho > 20_000_000)
            {
                return;
            }
            var jpeg = new byte[(int)tamanho];
            Marshal.Copy(dados, jpeg, 0, jpeg.Length);
            // A good frame resets the stall window and clears the restart count and hint.
            _inicioEsperaQuadro = DateTime.UtcNow;
            LimparAvisoLiveView();
            // Raised on the camera thread with a new array per frame.
            QuadroLiveView?.Invoke(jpeg);
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao ler quadro do live view.", ex);
        }
        finally
        {
            if (imagem != IntPtr.Zero)
            {
                Edsdk.EdsRelease(imagem);
            }
            if (fluxo != IntPtr.Zero)
            {
                Edsdk.EdsRelease(fluxo);
            }
        }
    }

    private void ConferirLiveViewSemQuadro(uint resultado)
    {
        // Acts only while live view is on and more than 3 s passed since the last frame,
        // activation or photo.
        if (!_evfAtivo || DateTime.UtcNow - _inicioEsperaQuadro <= TimeSpan.FromSeconds(3))
        {
            return;
        }
        _religamentosSemQuadro++;
        // Mais de 3 s sem quadro: o live view é religado.
        _evfAtivo = false;
        // Log throttling: restarts 1 to 5, then every 20th.
        if (_religamentosSemQuadro <= 5 || _religamentosSemQuadro % 20 == 0)
        {
            Log.Aviso($"Live view sem imagem há mais de 3 s ({Edsdk.DescreverErro(resultado)}); religando (vez {_religamentosSemQuadro}).");
        }
        // After 3 restarts without a frame the hint appears once; LimparAvisoLiveView removes it
        // on the next good frame.
        if (_religamentosSemQuadro >= 3 && _avisoLiveView is null)
        {
            _avisoLiveView = "A imagem ao vivo não chegou. No menu da câmera, ative \"Disparo com Live View\" e confira se o seletor está em M.";
            EstadoMudou?.Invoke();
        }
    }

    private void LimparAvisoLiveView()
    {
        _religamentosSemQuadro = 0;
        if (_avisoLiveView is not null)
        {
            _avisoLiveView = null;
            EstadoMudou?.Invoke();
        }
    }

    /// <summary>Saída do live view: o computador e, se configurado, também a tela da câmera.</summary>
    private uint SaidaComComputador()
    {
        if (!_config.MostrarLiveViewNaCamera)
        {
            // PC only unless the config also asks for the camera screen.
            return Edsdk.EvfOutputDevicePc;
        }
        uint saida = Edsdk.EvfOutputDeviceTft | Edsdk.EvfOutputDevicePc;
        if (LerUint(Edsdk.PropEvfOutputDevice, out var atual) && atual != uint.MaxValue)
        {
            // Keeps whatever other output bits the camera already had, adding screen and PC.
            saida |= atual;
        }
        return saida;
    }

    private void AtivarEvf()
    {
        // From the first restart without a frame, the camera's live-view mode is switched on when
        // it reads 0 or cannot be read.
        if (_religamentosSemQuadro >= 1 && (!LerUint(Edsdk.PropEvfMode, out var modoAtual) || modoAtual == 0))
        {
            uint ligar = 1;
            var erroModo = Edsdk.EdsSetPropertyData(_camera, Edsdk.PropEvfMode, 0, 4, ref ligar);
            Log.Info($"Live view sem imagem: ligando o modo live view da câmera ({Edsdk.DescreverErro(erroModo)}).");
        }
        var saida = SaidaComComputador();
        // Connection errors skip the second attempt below and lead to a disconnect.
        var erro = Edsdk.EdsSetPropertyData(_camera, Edsdk.PropEvfOutputDevice, 0, 4, ref saida);
        if (erro != Edsdk.ErrOk && !Edsdk.ErroDeConexao(erro))
        {
            // Se a câmera recusar, liga o modo live view dela e tenta mais uma vez.
            uint ligarModo = 1;
            Edsdk.EdsSetPropertyData(_camera, Edsdk.PropEvfMode, 0, 4, ref ligarModo);
            erro = Edsdk.EdsSetPropertyData(_camera, Edsdk.PropEvfOutputDevice, 0, 4, ref saida);
        }
        if (erro == Edsdk.ErrOk)
        {
            // On success the frame window restarts and the live-view exposure is applied.
            _evfAtivo = true;
            _inicioEsperaQuadro = DateTime.UtcNow;
            AplicarExposicaoLiveView();
        }
        else if (Edsdk.ErroDeConexao(erro))
        {
            Desconectar("A câmera foi desconectada.", encerrarSdk: false);
        }
    }

    private void DesativarEvf()
    {
        if (!_sessaoAberta || !_evfAtivo)
        {
            return;
        }
        uint saida = 0;
        if (LerUint(Edsdk.PropEvfOutputDevice, out var atual) && atual != uint.MaxValue)
        {
            // Clears only the PC bit, so output to the camera screen stays; when unreadable, 0 is
            // written.
            saida = atual & ~Edsdk.EvfOutputDevicePc;
        }
        Edsdk.EdsSetPropertyData(_camera, Edsdk.PropEvfOutputDevice, 0, 4, ref saida);
        _evfAtivo = false;
        // Live view off means the photo exposure goes back on.
        AplicarExposicaoFoto();
    }

    private void ConferirSaidaLiveView()
    {
        try
        {
            // Acts only when live view is expected on the PC but the camera cleared the PC bit;
            // clearing _evfAtivo makes the next live-view tick turn it on again.
            if (!_sessaoAberta || _capturando || !_liveViewPedido || !_evfAtivo || !LerUint(Edsdk.PropEvfOutputDevice, out var saidaAtual)
                || saidaAtual == uint.MaxValue || (saidaAtual & Edsdk.EvfOutputDevicePc) != 0)
            {
                return;
            }
            Log.Info("A câmera desligou o live view do computador; religando.");
            _evfAtivo = false;
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao conferir a saída do live view.", ex);
        }
    }

    // ------------------------------------------------ ajuste do flash durante o live view

    /// <summary>Ajuste do flash: durante o live view a câmera vai para o ISO e a velocidade escolhidos.</summary>
    private bool AjusteFlashAtivo => _config.AjusteLiveViewFlash && _config.FotoIso is not null && _config.FotoTv is not null;

    private void AplicarExposicaoLiveView()
    {
        // Skipped while a photo is awaited, so the button wait keeps the photo exposure; also
        // skipped when already applied or when the flash setting is incomplete.
        if (!AjusteFlashAtivo || _exposicaoLiveViewAplicada || _fotoPendente is not null)
        {
            return;
        }
        // The flag is set only when the camera accepted both the live-view ISO and speed.
        if (DefinirExposicao(_config.LiveViewIso, _config.LiveViewTv))
        {
            _exposicaoLiveViewAplicada = true;
        }
    }

    /// <summary>Volta para a exposição da foto; sem isso a câmera grava a foto mais escura.</summary>
    private bool AplicarExposicaoFoto()
    {
        if (!_exposicaoLiveViewAplicada)
        {
            return true;
        }
        // With no stored photo values there is nothing to restore; the flag is simply cleared.
        if (_config.FotoIso is null || _config.FotoTv is null)
        {
            _exposicaoLiveViewAplicada = false;
            return true;
        }
        // Logo depois de desligar o live view a câmera pode recusar a troca;
        // tenta algumas vezes antes de desistir.
        for (var tentativa = 0; tentativa < 3; tentativa++)
        {
            // Up to 3 attempts 80 ms apart, about 240 ms at most.
            if (DefinirExposicao(_config.FotoIso.Value, _config.FotoTv.Value))
            {
                _exposicaoLiveViewAplicada = false;
                return true;
            }
            Thread.Sleep(80);
        }
        Log.Erro("Não foi possível voltar a câmera para a exposição da foto.");
        // Cleared even after failure, so later captures do not retry the restore.
        _exposicaoLiveViewAplicada = false;
        if (!_avisouModoM)
        {
            _avisouModoM = true;
            Log.Aviso("Para o ajuste do flash, use o modo M na câmera.");
        }
        return false;
    }

    private bool DefinirExposicao(uint iso, uint tv)
    {
        // Both writes are attempted even if the first fails; both must succeed.
        var erroIso = Edsdk.EdsSetPropertyData(_camera, Edsdk.PropIsoSpeed, 0, 4, ref iso);
        var erroTv = Edsdk.EdsSetPropertyData(_camera, Edsdk.PropTv, 0, 4, ref tv);
        if (erroIso != Edsdk.ErrOk || erroTv != Edsdk.ErrOk)
        {
            Log.Aviso($"Câmera não aceitou a exposição (ISO: {Edsdk.DescreverErro(erroIso)}, velocidade: {Edsdk.DescreverErro(erroTv)}). Confira se ela está no modo M.");
            return false;
        }
        return true;
    }

    // ------------------------------------------------------------- captura e disparo

    /// <summary>Método que a câmera já cumpriu; as fotos seguintes começam por ele.</summary>
    private MetodoDisparo? _metodoQueFunciona;

    /// <summary>
    /// The order in which these are tried comes from MetodosEmOrdem, and the one that delivers a
    /// photo is remembered in _metodoQueFunciona.
    /// </summary>
    private enum MetodoDisparo
    {
        BotaoSemFoco,
        BotaoComFoco,
        ComandoFoto,
        /// <summary>Meio botão (foco) primeiro e depois o botão inteiro, em pedidos separados.</summary>
        MeioBotaoDepoisInteiro,
    }

    /// <summary>Formas de disparo em ordem, começando pela que a câmera cumpriu na foto anterior.</summary>
    private IEnumerable<MetodoDisparo> MetodosEmOrdem()
    {
        // The remembered method comes first, then the configured order without repeating it; e.g.
        // with autofocus off and ComandoFoto remembered: ComandoFoto, BotaoSemFoco, BotaoComFoco,
        // MeioBotaoDepoisInteiro.
        if (_metodoQueFunciona is { } atual)
        {
            yield return atual;
        }
        // Com o foco automático ligado, começa pelo botão com foco.
        MetodoDisparo[] ordem = _config.FocoAutomatico
            ? [MetodoDisparo.BotaoComFoco, MetodoDisparo.BotaoSemFoco, MetodoDisparo.ComandoFoto, MetodoDisparo.MeioBotaoDepoisInteiro]
            : [MetodoDisparo.BotaoSemFoco, MetodoDisparo.ComandoFoto, MetodoDisparo.BotaoComFoco, MetodoDisparo.MeioBotaoDepoisInteiro];
        foreach (var metodo in ordem)
        {
            if (metodo != _metodoQueFunciona)
            {
                yield return metodo;
            }
        }
    }

    /// <summary>
    /// Decides the shorter 8 s wait and the focus-failure handling in CapturarAsync.
    /// </summary>
    private static bool UsaFoco(MetodoDisparo metodo) => metodo is MetodoDisparo.BotaoComFoco or MetodoDisparo.MeioBotaoDepoisInteiro;

    /// <summary>Erros que a câmera devolve quando não conseguiu usar o cartão de memória.</summary>
    private static bool ProblemaNoCartao(uint? codigo) => codigo is Edsdk.ErrDeviceMemoryFull or (>= Edsdk.ErrTakePictureNoCardNg and <= Edsdk.ErrTakePictureCardProtectNg);

    /// <summary>
    /// Maps the last skipped file type to its message; no skip gives null.
    /// </summary>
    private string? MensagemArquivoIgnorado() => _ultimoArquivoIgnorado switch
    {
        "RAW" => "A câmera está gravando só em RAW. Mude a qualidade para JPEG (L).",
        "HEIF" => "Desligue o HDR PQ no menu da câmera (a foto sai em HEIF).",
        _ => null,
    };

    /// <summary>Manda a câmera tirar a foto, tentando as formas de disparo até uma funcionar.</summary>
    private async Task<byte[]> CapturarAsync(CancellationToken cancelamento)
    {
        if (!_sessaoAberta)
        {
            throw new FalhaCameraException(_avisoConexao ?? "Câmera desconectada.");
        }
        if (_fotoPendente is not null)
        {
            throw new FalhaCameraException("Já existe uma foto em andamento.");
        }
        // Set only after the preconditions pass, so a rejected call does not pause live view.
        _capturando = true;
        try
        {
            if (!_destinoConfirmado)
            {
                ConfigurarDestino(esperar: true);
            }
            if (_exposicaoLiveViewAplicada)
            {
                AplicarExposicaoFoto();
                // Gives the camera 120 ms after the exposure change before the shutter.
                await Task.Delay(120);
            }
            if (_config.AtrasarCaptura)
            {
                await Task.Delay(300, cancelamento);
            }

            var relogio = Stopwatch.StartNew();
            var focoFalhouNestaFoto = false;
            FalhaCameraException? ultimaFalha = null;
            // Built once, so a change to _metodoQueFunciona during this photo does not change its
            // order.
            var metodos = MetodosEmOrdem().ToList();
            for (var indice = 0; indice < metodos.Count; indice++)
            {
                var metodo = metodos[indice];
                cancelamento.ThrowIfCancellationRequested();
                // The total budget is checked before each method; once it is spent, the loop ends
                // and the last failure is thrown.
                var restanteTotal = TetoCaptura - relogio.Elapsed;
                if (restanteTotal <= TimeSpan.Zero)
                {
                    break;
                }
                var foto = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                _ultimoArquivoIgnorado = null;
                _ignoradoEm = null;
                // Each method gets its own completion source; between methods the slot is null, so
                // a file arriving then is cancelled by the callback.
                _fotoPendente = foto;
                try
                {
                    await DispararAsync(metodo, cancelamento);

                    // Example: 13 s already spent, BotaoSemFoco wants 15 s but only 7 s remain, so
                    // it waits 7 s; with 19 s spent, 1 s remains and the 2 s minimum applies,
                    // overrunning the ceiling by up to 2 s.
                    var espera = UsaFoco(metodo) ? TempoMaximoFotoComFoco : TempoMaximoFoto;
                    var restante = TetoCaptura - relogio.Elapsed;
                    if (restante < espera)
                    {
                        espera = restante > TimeSpan.FromSeconds(2) ? restante : TimeSpan.FromSeconds(2);
                    }
                    var prazo = relogio.Elapsed + espera;
                    while (!foto.Task.IsCompleted && relogio.Elapsed < prazo)
                    {
                        // After a RAW or HEIF file was skipped, waits at most 3 s more for the
                        // JPEG.
                        if (_ignoradoEm is { } quando && Environment.TickCount64 - quando > (long)EsperaDepoisDeIgnorado.TotalMilliseconds)
                        {
                            break;
                        }
                        // Wakes at least every 100 ms to recheck the deadline, the skip and
                        // cancellation.
                        await Task.WhenAny(foto.Task, Task.Delay(100, cancelamento));
                        cancelamento.ThrowIfCancellationRequested();
                    }
                    if (!foto.Task.IsCompleted)
                    {
                        cancelamento.ThrowIfCancellationRequested();
                        var motivoCurto = MensagemArquivoIgnorado();
                        // A skipped RAW or HEIF with no JPEG ends the whole capture: this
                        // exception is not marked as retryable and has no card code, so neither
                        // catch below takes it.
                        if (motivoCurto is not null)
                        {
                            _avisoQualidade = motivoCurto;
                            EstadoMudou?.Invoke();
                            throw new FalhaCameraException(motivoCurto);
                        }
                        // A plain timeout is retryable, so the loop moves on to the next method.
                        throw new FalhaCameraException("A câmera não enviou a foto a tempo.") { PodeTentarOutroDisparo = true };
                    }
                    var bytes = await foto.Task;
                    // A forma que deu certo passa a ser a primeira nas próximas fotos; se o foco
                    // falhou nesta foto, com foco automático só vale uma forma que usa o foco.
                    if (!focoFalhouNestaFoto || !_config.FocoAutomatico || UsaFoco(metodo))
                    {
                        // Example: with autofocus on, if BotaoComFoco failed to focus and
                        // BotaoSemFoco then delivered, BotaoSemFoco is not remembered.
                        if (_metodoQueFunciona != metodo)
                        {
                            _metodoQueFunciona = metodo;
                            Log.Info($"Disparo funcionando com: {metodo}.");
                        }
                    }
                    // The focus warning clears only when a focusing method delivers a photo.
                    if (UsaFoco(metodo) && _avisoFoco is not null)
                    {
                        _avisoFoco = null;
                        EstadoMudou?.Invoke();
                    }
                    if (_avisoRecusa is not null)
                    {
                        _avisoRecusa = null;
                        EstadoMudou?.Invoke();
                    }
                    return bytes;
                }
                catch (FalhaCameraException ex) when (_sessaoAberta && ProblemaNoCartao(ex.CodigoErro) && _config.SalvarTambemNoCartao && !_soComputadorNestaConexao)
                {
                    // Problema no cartão (132 ou 36102 a 36104): nesta conexão as fotos vão só
                    // para o computador e a mesma forma de disparo é tentada de novo.
                    _soComputadorNestaConexao = true;
                    // From here on, this connection saves only to the computer; the warning set
                    // just after overrides what ConfigurarDestino chose.
                    Log.Aviso($"A câmera recusou o cartão ({Edsdk.DescreverErro(ex.CodigoErro.GetValueOrDefault())}): nesta conexão as fotos vão só para o computador.");
                    ConfigurarDestino(esperar: true, destinoForcado: Edsdk.SaveToHost);
                    _avisoDestino = _destinoConfirmado ? AvisoSemCartao : AvisoSemDestino;
                    EstadoMudou?.Invoke();
                    // Repeats the same method; it can happen once per connection because
                    // _soComputadorNestaConexao is now true.
                    indice--;
                    await Task.Delay(300, cancelamento);
                }
                catch (FalhaCameraException ex) when (_sessaoAberta && ex.PodeTentarOutroDisparo)
                {
                    ultimaFalha = ex;
                    // For a focusing method, a timeout (no code) or the AF failure code counts as
                    // a focus failure, which shapes which method is remembered later.
                    if (UsaFoco(metodo) && (ex.CodigoErro is null || ex.CodigoErro == Edsdk.ErrTakePictureAfNg))
                    {
                        focoFalhouNestaFoto = true;
                        if (_config.FocoAutomatico && _avisoFoco is null)
                        {
                            _avisoFoco = "O foco automático falhou e a foto saiu sem foco. Use foco manual (MF) na lente.";
                            Log.Aviso(_avisoFoco);
                            EstadoMudou?.Invoke();
                        }
                    }
                    // "Ocupada" e "flash carregando" são passageiros e não viram recado na tela.
                    else if (ex.CodigoErro is { } codigo && codigo is not (Edsdk.ErrDeviceBusy or Edsdk.ErrTakePictureStroboChargeNg))
                    {
                        var recado = "A câmera recusou a foto: " + Edsdk.DescreverErro(codigo) + ".";
                        if (_avisoRecusa != recado)
                        {
                            _avisoRecusa = recado;
                            EstadoMudou?.Invoke();
                        }
                    }
                    // During the 300 ms pause _fotoPendente still points at this photo, so a file
                    // that arrives late can still complete it and is used.
                    Log.Aviso($"Disparo por {metodo} recusado ({ex.Message}); tentando outra forma.");
                    await Task.Delay(300, cancelamento);
                    if (foto.Task.IsCompletedSuccessfully)
                    {
                        Log.Info("A foto chegou logo depois do tempo-limite; usando essa foto.");
                        return foto.Task.Result;
                    }
                }
                finally
                {
                    _fotoPendente = null;
                }
            }
            // Carries the last retryable failure; the generic message is used only when none
            // happened, e.g. when the ceiling ran out before any method failed.
            throw ultimaFalha ?? new FalhaCameraException("A câmera não aceitou nenhuma forma de disparo.");
        }
        finally
        {
            // Runs however the capture ends: frees the slot, resumes live view, restarts the frame
            // window and reapplies the live-view exposure when wanted.
            _fotoPendente = null;
            _capturando = false;
            _inicioEsperaQuadro = DateTime.UtcNow;
            if (_sessaoAberta && _liveViewPedido)
            {
                AplicarExposicaoLiveView();
            }
        }
    }

    private async Task DispararAsync(MetodoDisparo metodo, CancellationToken cancelamento)
    {
        // Busy and flash-charging results are repeated every 100 ms for up to 3 s; any other error
        // stops at once.
        var inicio = Environment.TickCount64;
        uint resultado;
        // "Câmera ocupada" e "flash carregando" costumam passar num instante;
        // o pedido é repetido por até 3 s antes de virar erro.
        while (true)
        {
            switch (metodo)
            {
                case MetodoDisparo.ComandoFoto:
                    resultado = Edsdk.EdsSendCommand(_camera, Edsdk.CmdTakePicture, 0);
                    break;
                case MetodoDisparo.MeioBotaoDepoisInteiro:
                    // Half press, 250 ms, full press, 80 ms; the release at the end is always
                    // sent, even when the half press failed.
                    resultado = Edsdk.EdsSendCommand(_camera, Edsdk.CmdPressShutterButton, Edsdk.ShutterHalfway);
                    if (resultado == Edsdk.ErrOk)
                    {
                        await Task.Delay(250);
                        resultado = Edsdk.EdsSendCommand(_camera, Edsdk.CmdPressShutterButton, Edsdk.ShutterCompletely);
                        await Task.Delay(80);
                    }
                    Edsdk.EdsSendCommand(_camera, Edsdk.CmdPressShutterButton, Edsdk.ShutterOff);
                    break;
                default:
                    // BotaoComFoco sends the full press with autofocus, the other default case the
                    // full press without it; the button is released right after.
                    var botao = metodo == MetodoDisparo.BotaoComFoco ? Edsdk.ShutterCompletely : Edsdk.ShutterCompletelyNonAf;
                    resultado = Edsdk.EdsSendCommand(_camera, Edsdk.CmdPressShutterButton, botao);
                    Edsdk.EdsSendCommand(_camera, Edsdk.CmdPressShutterButton, Edsdk.ShutterOff);
                    break;
            }
            if (resultado == Edsdk.ErrOk)
            {
                return;
            }
            if (resultado is not (Edsdk.ErrDeviceBusy or Edsdk.ErrTakePictureStroboChargeNg)
                || Environment.TickCount64 - inicio >= 3000)
            {
                break;
            }
            await Task.Delay(100, cancelamento);
        }
        if (Edsdk.ErroDeConexao(resultado))
        {
            Desconectar("A câmera foi desconectada.", encerrarSdk: false);
            // A connection error disconnects and is not retryable, so the capture loop stops.
            throw new FalhaCameraException("A câmera foi desconectada.") { CodigoErro = resultado };
        }
        // Any other error is retryable and carries its code, which CapturarAsync checks for card
        // and focus problems.
        throw new FalhaCameraException("A câmera não disparou: " + Edsdk.DescreverErro(resultado) + ".")
        {
            PodeTentarOutroDisparo = true,
            CodigoErro = resultado,
        };
    }

    // ------------------------------------------------------------- eventos do SDK

    private uint AoEventoObjeto(uint evento, IntPtr item, IntPtr contexto)
    {
        // Roda numa thread do EDSDK: nenhuma exceção pode escapar daqui.
        try
        {
            // Only transfer requests matter; every other object event is acknowledged and ignored.
            if (evento != Edsdk.ObjectEventDirItemRequestTransfer)
            {
                return Edsdk.ErrOk;
            }
            // Read once into a local because the camera thread may clear the field at any moment.
            var foto = _fotoPendente;
            if (foto is null)
            {
                // With no photo waiting, the transfer is cancelled so the camera is not left with
                // a pending download.
                Edsdk.EdsDownloadCancel(item);
                return Edsdk.ErrOk;
            }
            if (Edsdk.EdsGetDirectoryItemInfo(item, out var info) == Edsdk.ErrOk)
            {
                // RAW and HEIF files are cancelled but the pending photo stays open, waiting for
                // the JPEG of the same shot.
                string? extensao = Path.GetExtension(info.FileName ?? "").ToUpperInvariant();
                string? ignorado = extensao switch
                {
                    ".CR2" or ".CR3" or ".CRW" => "RAW",
                    ".HIF" or ".HEIF" or ".HEIC" => "HEIF",
                    _ => null,
                };
                if (ignorado is not null)
                {
                    Edsdk.EdsDownloadCancel(item);
                    _ultimoArquivoIgnorado = ignorado;
                    _ignoradoEm = Environment.TickCount64;
                    Log.Info($"Arquivo {ignorado} da câmera ignorado ({info.FileName}); esperando o JPEG.");
                    return Edsdk.ErrOk;
                }
            }
            try
            {
                // Baixar runs on the SDK callback thread; its failure completes the photo with an
                // exception instead of leaving it to time out.
                foto.TrySetResult(Baixar(item));
            }
            catch (Exception ex)
            {
                foto.TrySetException(ex is FalhaCameraException falha ? falha : new FalhaCameraException("Falha ao receber a foto da câmera.", ex));
            }
        }
        catch (Exception ex)
        {
            Log.Erro("Falha no evento de arquivo da câmera.", ex);
        }
        finally
        {
            if (item != IntPtr.Zero)
            {
                // The item is released in every case, including after a cancel or a skip.
                Edsdk.EdsRelease(item);
            }
        }
        return Edsdk.ErrOk;
    }

    /// <summary>Copia a foto do item da câmera para a memória e devolve os bytes JPEG.</summary>
    private static byte[] Baixar(IntPtr item)
    {
        // Repeats the info read because it is also called with an item whose info was not read
        // yet.
        var erro = Edsdk.EdsGetDirectoryItemInfo(item, out var info);
        if (erro != Edsdk.ErrOk)
        {
            Edsdk.EdsDownloadCancel(item);
            throw new FalhaCameraException("Falha ao ler a foto: " + Edsdk.DescreverErro(erro) + ".");
        }
        // Arquivo RAW não serve para a cabine.
        string? extensao = Path.GetExtension(info.FileName ?? "").ToUpperInvariant();
        if (extensao is ".CR2" or ".CR3" or ".CRW")
        {
            Edsdk.EdsDownloadCancel(item);
            throw new FalhaCameraException("A câmera está gravando em RAW. Mude a qualidade da imagem para JPEG.");
        }
        erro = Edsdk.EdsCreateMemoryStream(0, out var fluxo);
        if (erro != Edsdk.ErrOk)
        {
            Edsdk.EdsDownloadCancel(item);
            throw new FalhaCameraException("Falha ao preparar a transferência: " + Edsdk.DescreverErro(erro) + ".");
        }
        try
        {
            // Downloads info.Size bytes into the memory stream and then marks the transfer
            // complete.
            erro = Edsdk.EdsDownload(item, info.Size, fluxo);
            if (erro != Edsdk.ErrOk)
            {
                Edsdk.EdsDownloadCancel(item);
                throw new FalhaCameraException("Falha ao transferir a foto: " + Edsdk.DescreverErro(erro) + ".");
            }
            Edsdk.EdsDownloadComplete(item);
            Edsdk.EdsGetPointer(fluxo, out IntPtr dados);
            Edsdk.EdsGetLength(fluxo, out ulong tamanho);
            // Sizes above int.MaxValue are rejected because the byte array length is an int.
            if (dados == IntPtr.Zero || tamanho == 0 || tamanho > int.MaxValue)
            {
                throw new FalhaCameraException("A câmera enviou uma foto vazia.");
            }
            var bytes = new byte[(int)tamanho];
            Marshal.Copy(dados, bytes, 0, bytes.Length);
            // A JPEG starts with the bytes FF D8; anything else is rejected.
            if (bytes.Length < 2 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            {
                throw new FalhaCameraException("A câmera enviou um arquivo que não é JPEG.");
            }
            return bytes;
        }
        finally
        {
            // The stream is released after the bytes were copied out.
            Edsdk.EdsRelease(fluxo);
        }
    }

    private uint AoEventoEstado(uint evento, uint parametro, IntPtr contexto)
    {
        try
        {
            switch (evento)
            {
                case Edsdk.StateEventShutdown:
                    // Disconnection is sent to the camera thread, since this callback runs on an
                    // SDK thread.
                    _dispatcher.BeginInvoke(() => Desconectar("A câmera foi desligada ou desconectada.", encerrarSdk: false));
                    break;
                case Edsdk.StateEventWillSoonShutDown:
                    if (_sessaoAberta)
                    {
                        // Extends the camera's auto power-off directly from the callback while a
                        // session is open.
                        Edsdk.EdsSendCommand(_camera, Edsdk.CmdExtendShutDownTimer, 0);
                    }
                    break;
                case Edsdk.StateEventCaptureError:
                case Edsdk.StateEventInternalError:
                    Log.Aviso($"Câmera informou erro (evento 0x{evento:X}, parâmetro 0x{parametro:X}).");
                    // Fails the pending photo as retryable with the event parameter as its code,
                    // so card codes reach ProblemaNoCartao in CapturarAsync.
                    _fotoPendente?.TrySetException(new FalhaCameraException(
                        "A câmera informou um erro ao fotografar: " + Edsdk.DescreverErro(parametro) + ".")
                        { PodeTentarOutroDisparo = true, CodigoErro = parametro });
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Erro("Falha no evento de estado da câmera.", ex);
        }
        return Edsdk.ErrOk;
    }

    private uint AoEventoPropriedade(uint evento, uint propriedade, uint parametro, IntPtr contexto)
    {
        try
        {
            // Only changes to the live-view output are acted on, and the check runs on the camera
            // thread.
            if (propriedade == Edsdk.PropEvfOutputDevice)
            {
                _dispatcher.BeginInvoke(ConferirSaidaLiveView);
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha no evento de propriedade da câmera.", ex);
        }
        return Edsdk.ErrOk;
    }
}
