/*
 * A single background thread owns the USB camera connection. While no device is open, it searches
 * for one of the brand every few seconds and opens the first candidate that accepts cable control.
 * Once a device is open, each pass of the loop serves one thing, in this order: a queued photo, a
 * queued panel action, a poll for the camera-button photo, the live preview, then a periodic
 * liveness check. Other threads only enqueue work or set flags and then signal _acordar, and
 * results come back through TaskCompletionSource objects that callers await with time limits.
 * Connection-type exceptions close the device, fail all pending work and send the loop back to
 * searching.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using Cabine.Core.Camera;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Camera;

/// <summary>Base das câmeras controladas pelo cabo USB (PTP): o comando e a imagem ao vivo.</summary>
/// <remarks>
/// Tudo o que fala com a câmera roda numa thread só, em modo multithread (MTA).
/// Quem pede uma foto põe um item na fila (TirarFotoAsync) e espera a resposta; quem faz é a
/// thread da câmera. Os <see cref="Pedido"/> entram numa fila sem tamanho definido e viram
/// uma foto ou uma falha, e quem pediu vira a resposta com <c>await</c>, sem travar nada.
/// A foto do botão da câmera não passa pela fila: <c>AguardarFotoDoBotaoAsync</c> guarda a
/// espera em <c>_esperaBotao</c> e a própria thread lê o botão até a foto chegar.
/// </remarks>
public abstract class CameraPtp : ICamera
{
    /// <summary>De quanto em quanto tempo procuro uma câmera ligada.</summary>
    private static readonly TimeSpan IntervaloProcura = TimeSpan.FromSeconds(3);

    /// <summary>Confere se a câmera ainda responde. Ler uma propriedade é barato e não mexe nela.</summary>
    private static readonly TimeSpan IntervaloConferida = TimeSpan.FromSeconds(3);

    /// <summary>Intervalo da imagem ao vivo: 55 ms é ~18 quadros por segundo.</summary>
    private static readonly TimeSpan IntervaloQuadro = TimeSpan.FromMilliseconds(55);

    /// <summary>De quanto em quanto tempo leio o botão de disparar à distância enquanto espero a foto.</summary>
    private static readonly TimeSpan IntervaloBotao = TimeSpan.FromMilliseconds(150);

    /// <summary>Quanto espero a câmera responder a um disparo pelo cabo.</summary>
    private static readonly TimeSpan LimiteFoto = TimeSpan.FromSeconds(40);

    /// <summary>
    /// Quanto espero a foto do botão: o cliente tem o tempo que quiser entre um disparo e o
    /// outro, por isso é maior que o <see cref="LimiteFoto"/>.
    /// </summary>
    private static readonly TimeSpan LimiteFotoDoBotao = TimeSpan.FromSeconds(60);

    /// <summary>Quanto as telas podem esperar uma leitura ou uma mudança no painel da câmera. Passou disso, ficam com o que estava na tela.</summary>
    private static readonly TimeSpan LimitePainel = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Photo requests are taken only by the camera thread, and are failed in bulk whenever there is
    /// no device or the camera closes.
    /// </summary>
    private readonly ConcurrentQueue<Pedido> _pedidos = new();
    /// <summary>
    /// Panel actions receive the open device, or null when there is none. Rodar runs them with null
    /// while disconnected and again after the loop ends, so awaiting callers never hang.
    /// </summary>
    private readonly ConcurrentQueue<Action<DispositivoPtp?>> _tarefas = new();
    /// <summary>
    /// One Set releases the next WaitOne and then resets itself. Every public entry point sets it,
    /// so the thread reacts at once instead of sleeping out its 150–500 ms waits.
    /// </summary>
    private readonly AutoResetEvent _acordar = new(false);
    /// <summary>
    /// This is set once by Iniciar, and being non-null makes later calls to Iniciar do nothing,
    /// even after Dispose.
    /// </summary>
    private Thread? _thread;
    /// <summary>
    /// The loop copies this into a local once per pass, and Fechar swaps it to null atomically, so
    /// the next pass sees the camera as gone.
    /// </summary>
    private DispositivoPtp? _dispositivo;
    /// <summary>
    /// This is volatile because Dispose sets it from another thread and the loop reads it on every
    /// pass.
    /// </summary>
    private volatile bool _descartada;
    /// <summary>
    /// MinValue makes the first pass search immediately instead of waiting three seconds.
    /// </summary>
    private DateTime _ultimaProcura = DateTime.MinValue;
    /// <summary>
    /// This is the requested preview state, written by any thread. The loop compares it with
    /// _liveViewLigado, the actual state that only the camera thread touches, and reconciles the
    /// two when they differ.
    /// </summary>
    private volatile bool _liveViewPedido;
    private bool _liveViewLigado;
    /// <summary>
    /// Callers swap this field in and the camera thread clears it, which is why every change goes
    /// through Interlocked.
    /// </summary>
    private TaskCompletionSource<byte[]>? _esperaBotao;
    /// <summary>
    /// This remembers the wait that already had DescartarFotosAntigas called, so old photos are
    /// discarded once per wait and not on every poll.
    /// </summary>
    private TaskCompletionSource<byte[]>? _esperaVista;
    private DateTime _ultimoBotao;
    private DateTime _ultimaConferida;
    /// <summary>
    /// The last search message written to the log, so the same notice is not logged again every
    /// three seconds.
    /// </summary>
    private string? _ultimoAvisoProcura;

    /// <summary>
    /// Estado keeps the enum's default value until the first call to Mudar, while Aviso starts with
    /// a searching message so screens have text before the thread runs.
    /// </summary>
    protected CameraPtp(ConfigCabine config, string marca)
    {
        Config = config;
        Marca = marca;
        Nome = "Câmera " + marca;
        Aviso = "Procurando a câmera " + marca + "…";
    }

    protected ConfigCabine Config { get; }

    /// <summary>O nome da marca, só para mensagem e diagnóstico.</summary>
    protected string Marca { get; }

    public string Nome { get; private set; }
    public EstadoCamera Estado { get; private set; }
    public string Aviso { get; private set; }

    /// <summary>O modelo lido da câmera na hora em que conectou, ou <c>null</c> se ainda não conectou.</summary>
    public string? Modelo { get; private set; }
    public event Action? EstadoMudou;
    public event Action<byte[]>? QuadroLiveView;

    /// <summary>Se o aparelho USB listado é desta marca.</summary>
    protected abstract bool EhDaMarca(DispositivoUsb dispositivo);

    /// <summary>Se a câmera aceita o controle pelo cabo, pelo que ela contou de si.</summary>
    protected abstract bool Aceita(InfoPtp info);

    /// <summary>O aviso quando a câmera está ligada mas não aceita o controle pelo cabo.</summary>
    protected abstract string AvisoModoErrado { get; }

    /// <summary>Deixa a câmera pronta para ser controlada logo depois de aberta.</summary>
    protected abstract void Preparar(DispositivoPtp d, InfoPtp info);

    protected abstract void LigarAoVivo(DispositivoPtp d);

    protected abstract void DesligarAoVivo(DispositivoPtp d);

    /// <summary>Um quadro da imagem ao vivo, ou <c>null</c> se ainda não tem.</summary>
    protected abstract byte[]? QuadroAoVivo(DispositivoPtp d);

    /// <summary>Dispara pelo cabo e devolve o JPEG.</summary>
    protected abstract byte[] Disparar(DispositivoPtp d, CancellationToken cancelamento);

    /// <summary>A foto tirada pelo botão da câmera, ou <c>null</c> se ninguém apertou ainda.</summary>
    protected abstract byte[]? FotoDoBotao(DispositivoPtp d);

    public abstract bool EhSony { get; }

    protected abstract IReadOnlyList<DescricaoAjuste> LerAjustes(DispositivoPtp d);

    protected abstract bool MudarAjuste(DispositivoPtp d, ushort codigo, long valor);

    /// <summary>
    /// Lê os itens do painel de controles da câmera (ISO, disparador, balanço de branco).
    /// Sem câmera conectada, volta a lista vazia.
    /// </summary>
    public Task<IReadOnlyList<DescricaoAjuste>> LerAjustesAsync() =>
        NaCamera(d => d is null
            ? (IReadOnlyList<DescricaoAjuste>)Array.Empty<DescricaoAjuste>()
            : LerAjustes(d));

    /// <summary>
    /// Muda um dos itens do painel pelo cabo USB. <paramref name="codigo"/> e
    /// <paramref name="valor"/> vêm da lista que <see cref="LerAjustesAsync"/> devolveu. Sem
    /// câmera conectada ou se a câmera recusar, volta false.
    /// </summary>
    public Task<bool> DefinirAjusteAsync(ushort codigo, long valor) =>
        NaCamera(d => d is not null && MudarAjuste(d, codigo, valor));

    /// <summary>
    /// O item que pede para ler ou mudar um ajuste durante uma sessão: chega na fila da
    /// thread da câmera, lê ou muda quando chega a vez, e o resultado volta pelo
    /// TaskCompletionSource, como o disparo. A fila de pedidos de foto tem prioridade:
    /// <c>Rodar</c> olha primeiro <c>_pedidos</c>, depois <c>_tarefas</c> e só por fim o
    /// botão de disparar à distância.
    /// </summary>
    private Task<T> NaCamera<T>(Func<DispositivoPtp?, T> acao)
    {
        // After Dispose the thread no longer serves _tarefas, so the action runs right away with
        // null and gives its no-camera value, such as an empty list or false.
        if (_descartada)
        {
            return Task.FromResult(acao(null));
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running on the camera thread
        // inside TrySetResult.
        var resultado = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _tarefas.Enqueue(d =>
        {
            try
            {
                resultado.TrySetResult(acao(d));
            }
            catch (Exception ex)
            {
                resultado.TrySetException(ex);
                // The caller already holds the failure before the rethrow. The rethrow then
                // reaches Rodar's connection handler, which closes the device. With a null device
                // there is no connection to drop, so the exception is not rethrown.
                if (d is not null && EhFalhaDeConexao(ex))
                {
                    throw; // a thread derruba a conexão e procura de novo.
                }
                // Camera refusals are expected and already carry a message. Any other exception is
                // logged and swallowed here so the loop keeps the connection.
                if (ex is not FalhaCameraException)
                {
                    Log.Aviso("Câmera " + Marca + ": falha ao ler ou mudar um ajuste.", ex);
                }
            }
        });
        _acordar.Set();

        return ComLimitePainel(resultado.Task, acao);
    }

    /// <summary>
    /// A tela espera essa tarefa: se a câmera não devolver o que foi pedido em 30 segundos,
    /// vira o valor da falha e a tela fica com o que estava na tela.
    /// </summary>
    private async Task<T> ComLimitePainel<T>(Task<T> tarefa, Func<DispositivoPtp?, T> acao)
    {
        try
        {
            // The time limit does not cancel the queued action: it still runs later on the camera
            // thread, and its result lands in a TaskCompletionSource that nobody awaits.
            return await tarefa.WaitAsync(LimitePainel);
        }
        catch (TimeoutException)
        {
            Log.Aviso("Câmera " + Marca + " sem resposta no painel.");
            // This runs on the caller's thread and gives the same value as the no-camera case: an
            // empty list for LerAjustesAsync, false for DefinirAjusteAsync.
            return acao(null); // a falha, e a tela fica com o que estava na tela
        }
    }

    /// <summary>As exceções que contam como queda da conexão com a câmera.</summary>
    private static bool EhFalhaDeConexao(Exception ex) =>
        ex is COMException or InvalidCastException or IOException or UnauthorizedAccessException;

    /// <summary>
    /// Chamado uma vez a cada nova espera da foto do botão, antes de começar a ler o botão.
    /// Por padrão não faz nada.
    /// </summary>
    protected virtual void DescartarFotosAntigas(DispositivoPtp d)
    {
    }

    /// <summary>Se a imagem ao vivo conta como desligada depois de uma foto.</summary>
    protected virtual bool FotoDesligaAoVivo => true;

    /// <summary>
    /// Confere de tempos em tempos se a câmera segue atrás do cabo com uma leitura barata das
    /// informações do aparelho. Resposta vazia conta como queda da conexão.
    /// </summary>
    protected virtual void Conferir(DispositivoPtp d)
    {
        // This runs from Rodar when the loop is idle. The COMException falls into the connection
        // handler, which closes the device and starts a new search.
        var resposta = d.Ler(PtpOperacao.GetDeviceInfo);
        if (resposta.Dados.Length == 0)
        {
            throw new COMException("A câmera parou de responder.");
        }
    }

    public void Iniciar()
    {
        if (_thread is not null)
        {
            return;
        }

        _thread = new Thread(Rodar) { IsBackground = true, Name = "Câmera " + Marca };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    public void LigarLiveView()
    {
        // This only sets the flag. The camera thread turns the preview on or off on its next pass,
        // so the change is not immediate.
        _liveViewPedido = true;
        _acordar.Set();
    }

    public void DesligarLiveView()
    {
        _liveViewPedido = false;
        _acordar.Set();
    }

    public Task<byte[]> TirarFotoAsync(CancellationToken cancelamento)
    {
        // After Dispose, Estado can still be Pronta with Aviso null, because Fechar(null) never
        // calls Mudar. In that case the fallback message is the one used.
        if (_descartada || Estado != EstadoCamera.Pronta)
        {
            return Task.FromException<byte[]>(new FalhaCameraException(Aviso ?? "A câmera " + Marca + " não está pronta."));
        }

        var pedido = new Pedido(cancelamento);
        _pedidos.Enqueue(pedido);
        _acordar.Set();
        // A timeout or cancellation here leaves the Pedido in the queue. Fotografar later finds
        // the cancelled token or the age limit exceeded and skips the shot.
        return EsperarAsync(pedido.Resultado.Task, LimiteFoto, cancelamento, "A câmera " + Marca + " não respondeu.");
    }

    public Task<byte[]> AguardarFotoDoBotaoAsync(CancellationToken cancelamento)
    {
        if (_descartada || Estado != EstadoCamera.Pronta)
        {
            return Task.FromException<byte[]>(new FalhaCameraException(Aviso ?? "A câmera " + Marca + " não está pronta."));
        }

        var espera = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Swapping in the new wait cancels any earlier one, so only the latest caller receives the
        // next button photo.
        Interlocked.Exchange(ref _esperaBotao, espera)?.TrySetCanceled();
        var registro = cancelamento.Register(() => espera.TrySetCanceled(cancelamento));
        // Once the wait ends in any way, the token registration is disposed so it does not outlive
        // the wait.
        espera.Task.ContinueWith(_ => registro.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        _acordar.Set();
        // Passing espera lets a timeout clear it from _esperaBotao, so the thread stops polling
        // the button for it.
        return EsperarAsync(espera.Task, LimiteFotoDoBotao, cancelamento, "Ninguém apertou o botão da câmera.", espera);
    }

    private async Task<byte[]> EsperarAsync(Task<byte[]> tarefa, TimeSpan limite, CancellationToken cancelamento, string mensagem, TaskCompletionSource<byte[]>? espera = null)
    {
        try
        {
            // Only a timeout is translated into FalhaCameraException. Cancellation and failures
            // set on the task reach the caller unchanged.
            return await tarefa.WaitAsync(limite, cancelamento);
        }
        catch (TimeoutException)
        {
            if (espera is not null)
            {
                // The field is cleared only if it still holds this wait, so a newer wait stored in
                // the meantime is kept.
                Interlocked.CompareExchange(ref _esperaBotao, null, espera);
                espera.TrySetCanceled();
            }
            Log.Aviso($"Câmera {Marca}: sem foto em {limite.TotalSeconds:0} s ({mensagem}).");
            throw new FalhaCameraException(mensagem);
        }
    }

    private void Rodar()
    {
        while (!_descartada)
        {
            // Each pass handles at most one item and then continues, so queued photos are checked
            // again before anything else.
            var d = _dispositivo;
            if (d is null)
            {
                // While disconnected, queued photos fail at once with the current notice, and
                // panel actions run with null.
                FalharPedidos(Aviso ?? "A câmera " + Marca + " não está conectada.");
                while (_tarefas.TryDequeue(out var pendente))
                {
                    pendente(null);
                }

                // A search runs at most every three seconds. The 500 ms wait in between keeps the
                // loop responsive to _acordar and to Dispose.
                if (DateTime.UtcNow - _ultimaProcura >= IntervaloProcura)
                {
                    _ultimaProcura = DateTime.UtcNow;
                    Procurar();
                }
                _acordar.WaitOne(500);
                continue;
            }

            try
            {
                if (_pedidos.TryDequeue(out var pedido))
                {
                    Fotografar(d, pedido);
                    continue;
                }

                // Os ajustes do painel passam na frente da leitura do botão e do quadro do
                // live view, e o mais antigo vem primeiro (FIFO).
                if (_tarefas.TryDequeue(out var tarefa))
                {
                    // Connection failures thrown by the action are rethrown by the wrapper built
                    // in NaCamera and land in the catch below.
                    tarefa(d);
                    continue;
                }

                var espera = Volatile.Read(ref _esperaBotao);
                if (espera is not null && !espera.Task.IsCompleted && !ReferenceEquals(espera, _esperaVista))
                {
                    _esperaVista = espera; // descarto as fotos antigas uma vez antes de ler o botão
                    DescartarFotosAntigas(d);
                }
                // The button is polled at most every 150 ms. A photo or a camera-side failure
                // completes the wait and clears the field only if it still holds this wait.
                if (espera is not null && !espera.Task.IsCompleted && DateTime.UtcNow - _ultimoBotao >= IntervaloBotao)
                {
                    _ultimoBotao = DateTime.UtcNow;
                    byte[]? foto;
                    try
                    {
                        foto = FotoDoBotao(d);
                    }
                    catch (FalhaCameraException ex)
                    {
                        // A camera-side failure ends just this wait, and the connection stays
                        // open.
                        Interlocked.CompareExchange(ref _esperaBotao, null, espera);
                        espera.TrySetException(ex);
                        continue;
                    }
                    if (foto is not null)
                    {
                        Interlocked.CompareExchange(ref _esperaBotao, null, espera);
                        espera.TrySetResult(foto);
                        continue;
                    }
                }

                // If LigarAoVivo or DesligarAoVivo throws, _liveViewLigado is not updated, and
                // Fechar resets it anyway when the connection drops.
                if (_liveViewPedido != _liveViewLigado)
                {
                    if (_liveViewPedido)
                    {
                        LigarAoVivo(d);
                    }
                    else
                    {
                        DesligarAoVivo(d);
                    }
                    _liveViewLigado = _liveViewPedido;
                }

                if (_liveViewLigado)
                {
                    // Frames are paced to IntervaloQuadro. For example, if a frame takes 20 ms the
                    // wait is 35 ms, and if it takes 70 ms falta is -15 ms and the wait is the 5
                    // ms minimum.
                    var comeco = DateTime.UtcNow;
                    var quadro = QuadroAoVivo(d);
                    if (quadro is not null)
                    {
                        AvisarQuadro(quadro);
                    }
                    var falta = IntervaloQuadro - (DateTime.UtcNow - comeco);
                    // Signalling _acordar cuts this wait short, so a photo request doesn't wait
                    // out the frame interval. Because of the continue, Conferir never runs while
                    // the preview is on.
                    _acordar.WaitOne(falta > TimeSpan.Zero ? falta : TimeSpan.FromMilliseconds(5));
                    continue;
                }

                if (DateTime.UtcNow - _ultimaConferida >= IntervaloConferida)
                {
                    _ultimaConferida = DateTime.UtcNow;
                    Conferir(d);
                }

                // While a button wait is pending, the sleep is 150 ms to match IntervaloBotao, and
                // 400 ms otherwise.
                _acordar.WaitOne(espera?.Task.IsCompleted == false ? 150 : 400);
            }
            catch (Exception ex) when (EhFalhaDeConexao(ex))
            {
                // a câmera foi desconectada (cabo ou desligada) ou perdeu o acesso.
                Log.Aviso("Câmera " + Marca + ": a conexão caiu.", ex);
                // Fechar fails pending photos and the button wait with this notice. The next pass
                // finds _dispositivo null and starts searching again.
                Fechar("A câmera " + Marca + " foi desconectada. Confira o cabo e se ela está ligada. Procurando de novo…");
            }
            catch (FalhaCameraException ex)
            {
                // erro da câmera que não derruba a conexão: tenta de novo depois.
                Log.Aviso("Câmera " + Marca + ": " + ex.Message);
                // The device stays open, and the 500 ms pause keeps a repeating camera error from
                // spinning the loop.
                _acordar.WaitOne(500);
            }
            catch (Exception ex)
            {
                // Any other exception is treated like a lost connection: the device is closed and
                // searched for again.
                Log.Erro("Câmera " + Marca + ": erro inesperado.", ex);
                Fechar("A câmera " + Marca + " deu um erro. Procurando de novo…");
            }
        }

        // This is reached only after Dispose. A null notice closes the device and fails pending
        // work without calling Mudar, so Estado keeps its last value.
        Fechar(null);
        while (_tarefas.TryDequeue(out var restante))
        {
            restante(null);
        }
    }

    private void AvisarQuadro(byte[] quadro)
    {
        try
        {
            // Handlers run on the camera thread, and their exceptions are logged so they cannot
            // reach Rodar's catch and close the camera.
            QuadroLiveView?.Invoke(quadro);
        }
        catch (Exception ex)
        {
            Log.Aviso("Câmera " + Marca + ": falha ao mostrar a imagem ao vivo.", ex);
        }
    }

    private void Fotografar(DispositivoPtp d, Pedido pedido)
    {
        // A request whose caller already gave up is dropped before firing, so no photo is taken
        // that nobody receives.
        if (pedido.Cancelamento.IsCancellationRequested)
        {
            pedido.Resultado.TrySetCanceled(pedido.Cancelamento);
            return;
        }
        // TickCount64 is a steady millisecond counter. A request created at 1,000,000 and checked
        // at 1,041,000 is 41,000 ms old, which is over the 40,000 limit, so it fails without
        // firing.
        if (Environment.TickCount64 - pedido.CriadoEm > (long)LimiteFoto.TotalMilliseconds)
        {
            pedido.Resultado.TrySetException(new FalhaCameraException("A câmera " + Marca + " não respondeu."));
            return;
        }

        try
        {
            var jpeg = Disparar(d, pedido.Cancelamento);
            pedido.Resultado.TrySetResult(jpeg);
        }
        catch (FalhaCameraException ex)
        {
            pedido.Resultado.TrySetException(ex);
        }
        catch (OperationCanceledException)
        {
            // This catches cancellation raised inside Disparar, for example by Esperar.
            pedido.Resultado.TrySetCanceled(pedido.Cancelamento);
        }
        catch (Exception ex)
        {
            // The caller gets a FalhaCameraException. The rethrow lets Rodar decide between a lost
            // connection and an unexpected error, and both paths close the device.
            pedido.Resultado.TrySetException(new FalhaCameraException("A câmera " + Marca + " não conseguiu tirar a foto.", ex));
            throw;
        }
        finally
        {
            // After any shot attempt the loop treats the preview as off. If _liveViewPedido is
            // still true, the next pass calls LigarAoVivo again.
            if (FotoDesligaAoVivo)
            {
                _liveViewLigado = false;
            }
        }
    }

    private void Procurar()
    {
        string aviso;
        try
        {
            var candidatos = DispositivoPtp.Listar().Where(EhDaMarca).ToList();
            if (candidatos.Count == 0)
            {
                Mudar(EstadoCamera.Desconectada, "Procurando a câmera " + Marca + ": ligue a câmera e o cabo USB no computador.");
                return;
            }

            // This notice stays if every candidate is rejected by Aceita. A candidate that throws
            // replaces it with its own message, and the last one wins.
            aviso = AvisoModoErrado;
            foreach (var cand in candidatos)
            {
                DispositivoPtp? dispositivo = null;
                try
                {
                    dispositivo = new DispositivoPtp(cand.Id);
                    // The device information is read before Aceita, because the decision rests on
                    // what the camera reports about itself.
                    var info = InfoPtp.Ler(dispositivo.Ler(PtpOperacao.GetDeviceInfo).Dados);
                    if (!Aceita(info))
                    {
                        Log.Info($"Câmera {Marca}: \"{cand.Nome}\" não aceita o controle pelo cabo (extensão 0x{info.Extensao:X}, {info.Modelo}).");
                        dispositivo.Dispose();
                        continue;
                    }

                    Preparar(dispositivo, info);

                    // The device is published only after Preparar succeeds. If Preparar throws,
                    // the catches below dispose the device and move on to the next candidate.
                    _dispositivo = dispositivo;
                    _liveViewLigado = false;
                    // A blank model from the camera falls back to the name from the USB listing.
                    Modelo = string.IsNullOrWhiteSpace(info.Modelo) ? cand.Nome : info.Modelo;
                    // a tela mostra o nome que o cliente reconhece.
                    Nome = NomesCameras.Comercial(Marca, Modelo);
                    // Clearing this lets the next search notice be logged after a later
                    // disconnect, even if its text matches the previous one.
                    _ultimoAvisoProcura = null;
                    Log.Info($"Câmera {Marca} conectada: {Modelo} (versão {info.Versao}).");
                    Mudar(EstadoCamera.Pronta, null);
                    return;
                }
                catch (FalhaCameraException ex)
                {
                    aviso = ex.Message;
                    dispositivo?.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Aviso($"Câmera {Marca}: não deu para abrir \"{cand.Nome}\".", ex);
                    aviso = "A câmera " + Marca + " está ligada, mas não respondeu. Feche os programas do fabricante e desligue e ligue a câmera.";
                    dispositivo?.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Câmera " + Marca + ": falha ao procurar.", ex);
            aviso = "Procurando a câmera " + Marca + "…";
        }

        // A notice is logged only when it changes, and Mudar likewise skips an unchanged state, so
        // a repeated search does not flood the log or the screens.
        if (aviso != _ultimoAvisoProcura)
        {
            _ultimoAvisoProcura = aviso;
            Log.Info("Câmera " + Marca + ": " + aviso);
        }
        Mudar(EstadoCamera.Desconectada, aviso);
    }

    private void Fechar(string? aviso)
    {
        // The swap means the loop sees null on its next pass, even if closing below fails.
        var dispositivo = Interlocked.Exchange(ref _dispositivo, null);
        if (dispositivo is not null)
        {
            if (_liveViewLigado)
            {
                try
                {
                    // Turning the preview off is best effort, because the device may already be
                    // gone.
                    DesligarAoVivo(dispositivo);
                }
                catch
                {
                    // a câmera pode ter caído ainda há pouco
                }
            }
            try
            {
                dispositivo.Dispose();
            }
            catch (Exception ex)
            {
                Log.Aviso("Câmera " + Marca + ": falha ao fechar.", ex);
            }
        }
        _liveViewLigado = false;
        FalharPedidos(aviso ?? "A câmera " + Marca + " foi fechada.");
        var espera = Interlocked.Exchange(ref _esperaBotao, null);
        espera?.TrySetException(new FalhaCameraException(aviso ?? "A câmera " + Marca + " foi fechada."));
        // A null notice comes only from the end of Rodar after Dispose, and in that case Estado is
        // left unchanged.
        if (aviso is not null)
        {
            Mudar(EstadoCamera.Desconectada, aviso);
        }
    }

    private void FalharPedidos(string motivo)
    {
        while (_pedidos.TryDequeue(out var pedido))
        {
            pedido.Resultado.TrySetException(new FalhaCameraException(motivo));
        }
    }

    private void Mudar(EstadoCamera estado, string? aviso)
    {
        // An unchanged state raises no event, so a search that repeats every three seconds does
        // not notify the screens again.
        if (Estado == estado && Aviso == aviso)
        {
            return;
        }
        Estado = estado;
        Aviso = aviso;
        try
        {
            // The event is raised on the camera thread, so its handlers run there, and their
            // exceptions are only logged.
            EstadoMudou?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao avisar a mudança da câmera.", ex);
        }
    }

    /// <summary>Espera <paramref name="ms"/> milissegundos; se cancelado antes, lança <see cref="OperationCanceledException"/>.</summary>
    protected static void Esperar(int ms, CancellationToken cancelamento = default)
    {
        // WaitOne returns true only when the token is cancelled. With the default token it never
        // is, so this is a plain sleep of ms milliseconds.
        if (cancelamento.WaitHandle.WaitOne(ms))
        {
            throw new OperationCanceledException(cancelamento);
        }
    }

    public void Dispose()
    {
        // The flag is set first, then the thread is woken so it notices the flag, and the button
        // wait is cancelled so its caller is not left waiting up to 60 seconds.
        _descartada = true;
        _acordar.Set();
        Interlocked.Exchange(ref _esperaBotao, null)?.TrySetCanceled();
        // If the thread is inside a long Disparar, the join can time out. Dispose then returns
        // while the background thread is still running.
        if (_thread is not null && !_thread.Join(TimeSpan.FromSeconds(3)))
        {
            Log.Aviso("Câmera " + Marca + ": a thread demorou para fechar.");
        }
        GC.SuppressFinalize(this);
    }

    private sealed record Pedido(CancellationToken Cancelamento)
    {
        public TaskCompletionSource<byte[]> Resultado { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// This is captured on the caller's thread when the request is created, and Fotografar
        /// compares it with LimiteFoto before firing.
        /// </summary>
        public long CriadoEm { get; } = Environment.TickCount64;
    }
}
