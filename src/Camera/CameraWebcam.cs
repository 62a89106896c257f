/*
 * Keeps one webcam open through Windows MediaCapture, stores its latest frame as BGRA and encodes
 * JPEGs from it for preview and photos. A 3 s timer (Vigiar) closes a capture whose raw frames
 * stopped, switches a fallback back to the configured device when allowed, and otherwise calls
 * ConectarAsync, which tries candidates through TentarAbrirAsync. AoChegarQuadro copies pixels
 * only while live view is on or a photo is pending; TirarFotoAsync raises that count and waits for
 * a new frame. Buffers are shared under _trava, counters use Interlocked, and a one-slot semaphore
 * serializes connection attempts; nothing connects before Iniciar.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using WinWmc = Windows.Media.Capture;

namespace Cabine.App.Camera;

/// <summary>
/// Webcam USB como câmera da cabine.
/// <para>
/// Usa a API de câmeras do Windows (MediaCapture/MediaFrameReader).
/// </para>
/// <para>
/// É mantida <b>aberta</b> enquanto o app está aberto: a pré-visualização aparece
/// quando o live view está ligado, e a foto é uma cópia grande do quadro mais
/// recente — sem reconectar nem perder tempo.
/// </para>
/// </summary>
public sealed class CameraWebcam : ICamera, IDisposable
{
    /// <summary>
    /// Width cap for preview JPEGs: a 1920-wide frame becomes a 1280-wide preview, while a narrower
    /// frame keeps its own width, because AoChegarQuadro passes Math.Min of the two.
    /// </summary>
    private const int LarguraLiveView = 1280;

    /// <summary>
    /// Set to the device name on each successful open and never cleared on disconnect, so it can
    /// name a webcam that is no longer connected.
    /// </summary>
    public string Nome { get; private set; } = "Webcam";
    /// <summary>
    /// Status text paired with Estado and changed only through MudarEstado; a successful open on
    /// the configured device passes no text, so it can become null, which TirarFotoAsync covers
    /// with its own default message.
    /// </summary>
    public string Aviso { get; private set; } = "Procurando a webcam…";
    /// <summary>
    /// Width x height of the format chosen in TentarAbrirAsync, such as "1280x720"; null when the
    /// device offered no format to select.
    /// </summary>
    public string? Resolucao { get; private set; }
    public EstadoCamera Estado { get; private set; }

    /// <summary>
    /// Raised from MudarEstado only when state or text really changes; it runs on whichever thread
    /// made the change, including the timer thread and the capture's Failed handler.
    /// </summary>
    public event Action? EstadoMudou;
    /// <summary>
    /// Receives a fresh JPEG array per preview, at most one every 38 ms, raised from the
    /// frame-reader event.
    /// </summary>
    public event Action<byte[]>? QuadroLiveView;

    /// <summary>Fica pronta assim que o vigia abre a webcam — não depende do botão do obturador.</summary>
    public bool TemBotaoDeDisparo => false;

    /// <summary>Webcam não tem espelho: sem atraso fixo no disparo.</summary>
    public int? AtrasoFixoDisparoMs => 0;

    private readonly ConfigCabine _config;

    /// <summary>
    /// A non-null _captura is what Vigiar and ConectarAsync treat as connected; both fields are
    /// swapped with Interlocked so that, between Fechar calls from different threads, only one gets
    /// the objects to dispose.
    /// </summary>
    private MediaCapture? _captura;
    private MediaFrameReader? _leitor;
    /// <summary>
    /// Created once in Iniciar; its callback runs on the thread pool every 3 s and can overlap a
    /// slow earlier tick, which is why the connection code takes the semaphore without waiting.
    /// </summary>
    private System.Threading.Timer? _vigia;

    /// <summary>Último quadro convertido, em BGRA — pronto para virar foto a qualquer momento.</summary>
    private byte[]? _quadro;
    /// <summary>
    /// Spare buffer the size of the last frame, handed to the next conversion so steady streaming
    /// does not allocate an array per frame; read and written only under _trava.
    /// </summary>
    private byte[]? _reserva;
    /// <summary>
    /// Dimensions of the pixels in _quadro; zero together with a null _quadro after Fechar or a new
    /// open.
    /// </summary>
    private int _largura;
    private int _altura;

    /// <summary>Quantos quadros a webcam já entregou desde que abriu.</summary>
    private long _numeroQuadro;

    /// <summary>Quantos quadros a webcam produziu já convertidos; esperar isto mudar é o que aguarda uma foto fresca.</summary>
    private long _quadrosConvertidos;

    /// <summary>Quando chegou o último quadro bruto, mesmo sem live view. É o que mostra se a webcam travou.</summary>
    private long _ultimoQuadroTicks;

    /// <summary>Quando os dados do último quadro utilizável foram guardados; a foto rejeita dado velho em vez de devolver cena congelada.</summary>
    private long _quadroConvertidoTicks;

    /// <summary>
    /// 0/1 flag set by Interlocked.Exchange in AoChegarQuadro, so an event arriving while the
    /// previous frame is still being converted is dropped rather than run in parallel.
    /// </summary>
    private int _ocupado;

    /// <summary>Quadro mais velho que isto não vira foto: seria uma cena congelada.</summary>
    private static readonly TimeSpan QuadroVelhoNaFoto = TimeSpan.FromSeconds(2.5);

    /// <summary>Tolera a câmara reduzir o FPS em iluminação baixa, sem ignorar a tela travada.</summary>
    private static readonly TimeSpan QuadroVelhoNoVigia = TimeSpan.FromSeconds(8);

    /// <summary>Uma conexão por vez.</summary>
    private readonly SemaphoreSlim _conexao = new(1, 1);

    /// <summary>Incrementado ao pedir uma foto; enquanto for positivo a webcam também converte quadro sem pré-visualizar.</summary>
    private int _fotoPedida;
    /// <summary>
    /// Time the last preview was sent; touched only inside AoChegarQuadro, where _ocupado keeps two
    /// calls from running at once.
    /// </summary>
    private DateTime _ultimoLiveView;
    /// <summary>
    /// Read on the frame thread without a lock; volatile makes a toggle from another thread visible
    /// to the next frame.
    /// </summary>
    private volatile bool _liveView;
    /// <summary>
    /// Set once by Dispose and checked between the awaits of the connection code, so an open that
    /// finishes late releases its device instead of keeping it.
    /// </summary>
    private volatile bool _descartada;
    /// <summary>
    /// Guards _quadro, _reserva, _largura and _altura together, so a reader never sees a frame with
    /// the wrong size.
    /// </summary>
    private readonly object _trava = new();

    /// <summary>
    /// ID do aparelho em uso. As reconexões ficam nele em vez de pegar outra webcam.
    /// </summary>
    private volatile string? _fixadaId;

    /// <summary>
    /// Nome do aparelho em uso: o Windows pode publicar o mesmo aparelho com outro
    /// ID depois de religar a porta, e então ele é achado pelo nome.
    /// </summary>
    private volatile string? _fixadaNome;

    /// <summary>A escolhida não está ligada e a cabine está usando outra webcam no lugar.</summary>
    private volatile bool _usandoReserva;

    /// <summary>
    /// Trocar a webcam em silêncio mostraria outra cena na tela do cliente. Por isso a
    /// volta para a escolhida só acontece quando a cabine liga este valor, com a
    /// sessão encerrada.
    /// </summary>
    private volatile bool _podeTrocarDeWebcam;

    /// <summary>
    /// Set by the booth; Vigiar and VoltarParaEscolhidaAsync both read it again right before
    /// switching, since it can change between the watcher's check and the switch.
    /// </summary>
    public bool PodeTrocarDeWebcam { get => _podeTrocarDeWebcam; set => _podeTrocarDeWebcam = value; }

    /// <summary>
    /// Webcams virtuais: nunca são a câmera de verdade, mesmo quando a escolhida não
    /// está conectada. Assim o fallback não escolhe uma delas.
    /// </summary>
    private static readonly string[] Virtuais =
    [
        "virtual", "snap camera", "obs", "animaze", "xsplit", "manycam", "nvidia broadcast",
        "eos webcam utility", "youcam", "droidcam", "iriun", "elgato virtual", "newtek"
    ];

    /// <summary>Softwares de captura por nome curto só valem em fronteira de palavra.</summary>
    private static readonly Regex VirtuaisPalavra = new("\\b(camo|ndi)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Câmeras infravermelhas (visão noturna) não são o que o cliente quer na tela.
    /// As webcams embutidas no notebook vêm assim de fábrica, e essa diferença não
    /// aparece como "virtual" nem em nenhuma propriedade: é preciso olhar o nome.
    /// </summary>
    private static readonly Regex Infravermelha = new(@"\bIR\b|infrared|infravermelh", RegexOptions.CultureInvariant);

    /// <summary>
    /// Only stores the configuration reference; its webcam settings are read at every connection
    /// attempt, and nothing connects until Iniciar starts the watcher.
    /// </summary>
    public CameraWebcam(ConfigCabine config)
    {
        _config = config;
    }

    /// <summary>Nomes das câmeras conectadas, reais antes das virtuais.</summary>
    public static async Task<List<string>> ListarAsync()
    {
        // Booleans sort false before true, so real devices come first and, among equals, names
        // containing the brand string come first through ThenByDescending; unlike
        // ListarDispositivosAsync, infrared devices are not pushed down and repeated names stay as
        // they are.
        var dispositivos = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        return dispositivos
            .Select(d => d.Name)
            .OrderBy(EhVirtual)              // reais antes das virtuais
            .ThenByDescending(n => n.Contains("Logitech", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Mesmo critério de <see cref="ListarAsync"/>, mas cada aparelho vira uma entrada
    /// distinta, pelo ID, e nomes repetidos ganham um número no rótulo — duas entradas
    /// com o mesmo nome seriam indistinguíveis na hora de escolher.
    /// </summary>
    public static async Task<List<WebcamDisponivel>> ListarDispositivosAsync()
    {
        var dispositivos = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        var ordenados = dispositivos
            .OrderBy(d => EhVirtual(d.Name))        // reais antes das virtuais
            .ThenBy(d => EhInfravermelha(d.Name))   // câmeras coloridas antes das de visão noturna
            .ThenByDescending(d => d.Name.Contains("Logitech", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Names that occur more than once get a running counter in sorted order: two devices named
        // "Cam" become "Cam (1)" and "Cam (2)", while a unique name keeps its plain label.
        var repetidos = ordenados.GroupBy(d => d.Name).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        var contagem = new Dictionary<string, int>();
        var resultado = new List<WebcamDisponivel>();
        foreach (var d in ordenados)
        {
            var rotulo = d.Name;
            if (repetidos.Contains(d.Name))
            {
                contagem[d.Name] = contagem.GetValueOrDefault(d.Name) + 1;
                rotulo = $"{d.Name} ({contagem[d.Name]})";
            }
            // The entry keys on the device ID, so a configuration saved from it can point at one
            // of two devices with the same name.
            resultado.Add(new WebcamDisponivel(d.Id, d.Name, rotulo, EhVirtual(d.Name), EhInfravermelha(d.Name)));
        }
        return resultado;
    }

    /// <summary>
    /// Case-insensitive substring match against the list, plus the two short names only as whole
    /// words, so a longer word that merely contains those letters is not marked virtual.
    /// </summary>
    private static bool EhVirtual(string nome)
        => Virtuais.Any(v => nome.Contains(v, StringComparison.OrdinalIgnoreCase)) || VirtuaisPalavra.IsMatch(nome);

    /// <summary>
    /// The regex has no IgnoreCase, so the standalone token "IR" matches only in capitals; the
    /// Contains call adds a case-insensitive check for "infrared".
    /// </summary>
    private static bool EhInfravermelha(string nome)
        => Infravermelha.IsMatch(nome) || nome.Contains("infrared", StringComparison.OrdinalIgnoreCase);

    /// <summary>Inicia conexão e vigia — pode rodar no arranque, bem antes da primeira foto.</summary>
    public void Iniciar()
    {
        // Não espera conectar: a cabine abre na hora, e a pré-visualização aparece assim que a webcam responder.
        _vigia ??= new System.Threading.Timer(_ => Vigiar(), null, 0, 3000);
    }

    /// <summary>Liga a conversão de quadros para a pré-visualização.</summary>
    public void LigarLiveView() => _liveView = true;

    /// <summary>Desliga o processamento de quadros para preservar CPU com cabine ociosa.</summary>
    public void DesligarLiveView() => _liveView = false;

    // O teste de "travou" olha os quadros brutos, não os convertidos para a tela.
    private TimeSpan IdadeDoUltimoQuadro()
    {
        // Zero only before any device has been opened, reported as infinite age; TentarAbrirAsync
        // stamps the field on each open, so a new capture gets the full grace period before being
        // called frozen.
        var ultimo = Interlocked.Read(ref _ultimoQuadroTicks);
        return ultimo == 0 ? TimeSpan.MaxValue : DateTime.UtcNow - new DateTime(ultimo, DateTimeKind.Utc);
    }

    public async Task<byte[]> TirarFotoAsync(CancellationToken cancelamento)
    {
        // Refuses at once unless the watcher reported the camera ready; the exception message is
        // the current status text.
        if (Estado != EstadoCamera.Pronta)
            throw new FalhaCameraException(Aviso ?? "A webcam não está pronta.");

        // While the counter is positive, AoChegarQuadro converts frames even with live view off;
        // the finally block lowers it again, so cancellation or an exception cannot leave
        // conversion switched on.
        Interlocked.Increment(ref _fotoPedida);
        try
        {
            // Polls every 10 ms for up to 2 s until at least one frame is converted after the
            // request, so the photo shows the scene after the trigger; cancellation throws out of
            // Task.Delay and still passes through the finally.
            var antesConvertidos = Interlocked.Read(ref _quadrosConvertidos);
            var antesNumero = Interlocked.Read(ref _numeroQuadro);
            var limite = DateTime.UtcNow.AddSeconds(2);
            while (Interlocked.Read(ref _quadrosConvertidos) == antesConvertidos && DateTime.UtcNow < limite)
                await Task.Delay(10, cancelamento);

            // Declared frozen only when nothing was converted, no raw frame arrived during the
            // wait, and the last raw frame is over 2.5 s old; raw frames that arrive without being
            // converted fall through to the age check below.
            if (Interlocked.Read(ref _quadrosConvertidos) == antesConvertidos
                && Interlocked.Read(ref _numeroQuadro) == antesNumero
                && IdadeDoUltimoQuadro() > QuadroVelhoNaFoto)
            {
                Log.Aviso("Webcam parou de enviar imagem.");
                PararPorTravamento();
                throw new FalhaCameraException("A webcam parou de enviar imagem. Tentando de novo…");
            }

            byte[] pixels;
            int largura, altura;
            lock (_trava)
            {
                // Checks the age of the stored pixels themselves: a frame stored 3 s ago exceeds
                // the 2.5 s limit and throws instead of returning a frozen scene.
                var idade = DateTime.UtcNow - new DateTime(Interlocked.Read(ref _quadroConvertidoTicks), DateTimeKind.Utc);
                if (_quadro is null || idade > QuadroVelhoNaFoto)
                    throw new FalhaCameraException("A webcam não enviou imagem.");
                // Cloned under the lock because AoChegarQuadro later reuses the replaced array as
                // its spare and overwrites it.
                pixels = (byte[])_quadro.Clone();
                largura = _largura;
                altura = _altura;
            }
            // Passing the frame width as output width makes ParaJpeg skip scaling, so the photo
            // keeps the full stream resolution at quality 95; encoding runs on the thread pool.
            return await Task.Run(() => ParaJpeg(pixels, largura, altura, largura, 95), cancelamento);
        }
        finally
        {
            Interlocked.Decrement(ref _fotoPedida);
        }
    }

    /// <summary>
    /// With no physical shutter (TemBotaoDeDisparo is false), waiting for the button just takes the
    /// photo immediately.
    /// </summary>
    public Task<byte[]> AguardarFotoDoBotaoAsync(CancellationToken cancelamento) => TirarFotoAsync(cancelamento);

    private void Vigiar()
    {
        try
        {
            // Runs every 3 s on the thread pool; after Dispose a tick already queued does nothing.
            if (_descartada) return;
            // Uses raw-frame age with the longer 8 s limit, so a camera slowing down in dim light
            // is not treated as frozen.
            if (Estado == EstadoCamera.Pronta && _captura is not null
                && IdadeDoUltimoQuadro() > QuadroVelhoNoVigia)
            {
                Log.Aviso($"Webcam sem imagem há mais de {QuadroVelhoNoVigia.TotalSeconds:0} s; reconectando.");
                PararPorTravamento();
            }
            // Switching back from a fallback needs the booth's permission, a ready open capture,
            // no live preview and no pending photo; when it goes ahead, this tick skips the plain
            // connect step.
            if (_usandoReserva && _podeTrocarDeWebcam && Estado == EstadoCamera.Pronta && _captura is not null
                && !_liveView && Volatile.Read(ref _fotoPedida) == 0)
            {
                _ = VoltarParaEscolhidaAsync();
                return;
            }
            // Not awaited: ConectarAsync returns at once when a capture is open or another attempt
            // holds the semaphore, and after PararPorTravamento above it reconnects in this same
            // tick.
            _ = ConectarAsync();
        }
        catch (Exception ex) { Log.Aviso("Falha no vigia da webcam.", ex); }
    }

    /// <summary>Fecha a webcam travada; o vigia reconecta.</summary>
    private void PararPorTravamento()
    {
        // Closing first leaves _captura null before the state changes, which is what lets the next
        // ConectarAsync proceed.
        Fechar();
        MudarEstado(EstadoCamera.Desconectada, "A webcam parou de enviar imagem. Tentando de novo…");
    }

    /// <summary>Só avisa quando o estado ou a mensagem mudam.</summary>
    private void MudarEstado(EstadoCamera estado, string aviso)
    {
        // Skips the event when nothing changed, so the 3 s retry loop repeating the same message
        // does not notify subscribers each time.
        if (Estado == estado && Aviso == aviso) return;
        Estado = estado;
        Aviso = aviso;
        EstadoMudou?.Invoke();
    }

    /// <summary>Ajusta a webcam à frequência da rede elétrica.</summary>
    private void AjustarControles(MediaCapture captura)
    {
        try
        {
            var controle = captura.VideoDeviceController;

            // Lâmpadas piscam na frequência da rede; ajustar evita faixas na imagem.
            // 0 deixa a webcam no automático.
            var frequencia = _config.WebcamFrequenciaRede switch
            {
                0 => PowerlineFrequency.Auto,
                50 => PowerlineFrequency.FiftyHertz,
                _ => PowerlineFrequency.SixtyHertz
            };

            // The current value is read only for the log line; any setting other than 0 or 50,
            // including unexpected numbers, is sent as 60 Hz by the switch above.
            var antes = controle.TryGetPowerlineFrequency(out var antiga) ? antiga.ToString() : "desconhecida";
            if (controle.TrySetPowerlineFrequency(frequencia))
                Log.Info($"Webcam: frequência da luz {frequencia} (antes: {antes}).");
            else
                Log.Aviso($"Webcam não aceitou ajuste de frequência ({frequencia}; atual: {antes}).");
        }
        catch (Exception ex)
        {
            // A failure here is only logged; the webcam still opens with whatever frequency it
            // already had.
            Log.Aviso("Webcam: não foi possível ajustar a frequência da luz.", ex);
        }
    }

    /// <summary>
    /// Endereçamos pelo ID: a cabine promete usar a webcam escolhida, não "qualquer uma".
    /// Sem isso, duas webcams iguais dariam pane sem culpado.
    /// </summary>
    private List<DeviceInformation> Candidatas(IReadOnlyList<DeviceInformation> dispositivos, out DeviceInformation? escolhida)
    {
        // The configured ID wins; the name is a fallback used only when the ID is blank or absent
        // now, taking the first device with exactly that name.
        var id = _config.WebcamId;
        var nome = _config.WebcamNome;

        escolhida = null;
        if (!string.IsNullOrWhiteSpace(id))
            escolhida = dispositivos.FirstOrDefault(d => d.Id == id);
        if (escolhida is null && !string.IsNullOrWhiteSpace(nome))
            escolhida = dispositivos.FirstOrDefault(d => d.Name == nome);

        // The configured device goes first even if its name looks virtual or infrared, since only
        // the others are filtered; then come the real colour devices, brand-named ones ahead,
        // skipping the configured one by ID.
        var lista = new List<DeviceInformation>();
        if (escolhida is not null) lista.Add(escolhida);

        // Tenta as outras antes de desistir, na ordem de preferência de sempre.
        foreach (var d in dispositivos.Where(d => !EhVirtual(d.Name) && !EhInfravermelha(d.Name))
                     .OrderByDescending(d => d.Name.Contains("Logitech", StringComparison.OrdinalIgnoreCase)))
            if (!lista.Any(c => c.Id == d.Id)) lista.Add(d);

        return lista;
    }

    /// <summary>Webcam ocupada por outro programa — não adianta tentar de novo em segundos.</summary>
    private static bool EhOcupada(Exception ex)
        => (uint)ex.HResult is 0x80070020 or 0x800705AA or 0xC00D3704 or 0xC00DABE1;

    /// <summary>
    /// One full connection attempt that always ends by reporting an outcome through MudarEstado;
    /// the semaphore taken below is released in the finally, including on every early return.
    /// </summary>
    private async Task ConectarAsync()
    {
        // Nunca duas ao mesmo tempo: WaitAsync(0) descarta a segunda em vez de esperar.
        if (_descartada || _captura is not null || !await _conexao.WaitAsync(0)) return;
        try
        {
            // Volatile pins are copied once so the whole attempt works on one consistent pair even
            // if another thread changes them meanwhile.
            var fixadaId = _fixadaId;
            var fixadaNome = _fixadaNome;

            var dispositivos = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);

            var nomeEscolhido = _config.WebcamNome;
            // True when the configuration names any device, by ID or by name, even one that is not
            // plugged in now.
            var escolheu = !string.IsNullOrWhiteSpace(nomeEscolhido) || !string.IsNullOrWhiteSpace(_config.WebcamId);
            var candidatas = Candidatas(dispositivos, out var escolhida);

            // Depois de suspensão, o Windows pode publicar o mesmo aparelho com outro
            // endereço. Só aceitamos a escolhida e o mesmo aparelho (pelo ID ou pelo
            // nome); outra webcam nunca entra no lugar.
            if (fixadaId is not null)
            {
                // Once a device is pinned, the list holds only the configured device and the
                // pinned one, found by ID or else by name; if neither is present the list is empty
                // and the message names the pinned device.
                var mesmoAparelho = dispositivos.FirstOrDefault(d => d.Id == fixadaId)
                    ?? dispositivos.FirstOrDefault(d => d.Name == fixadaNome);
                candidatas = [];
                if (escolhida is not null) candidatas.Add(escolhida);
                if (mesmoAparelho is not null && !candidatas.Any(c => c.Id == mesmoAparelho.Id))
                    candidatas.Add(mesmoAparelho);

                if (candidatas.Count == 0)
                {
                    MudarEstado(EstadoCamera.Desconectada,
                        $"A webcam {fixadaNome} foi desconectada. Ligue o cabo USB de novo.");
                    return;
                }
            }

            if (candidatas.Count == 0)
            {
                MudarEstado(EstadoCamera.Desconectada, escolheu
                    ? $"A webcam \"{nomeEscolhido}\" não está conectada."
                    : "Nenhuma webcam encontrada. Conecte a webcam na porta USB.");
                return;
            }

            string? aviso = null;
            // A plain failure moves on to the next candidate; a privacy block or a busy device
            // ends the attempt at once with its own message, and the watcher retries on a later
            // tick.
            foreach (var dispositivo in candidatas)
            {
                if (_descartada) return;
                switch (await TentarAbrirAsync(dispositivo))
                {
                    case ResultadoAbertura.Aberta:
                    {
                        // Fixa o aparelho aberto, salvo quando é uma reserva: aí a fixada
                        // anterior continua valendo.
                        if (_fixadaId is null || dispositivo == escolhida)
                        {
                            _fixadaId = dispositivo.Id;
                            _fixadaNome = dispositivo.Name;
                        }

                        // Reserva: a cabine tinha uma webcam escolhida e abriu outra.
                        string? avisoPronta = null;
                        var reserva = escolheu && dispositivo != escolhida;
                        if (reserva)
                        {
                            avisoPronta = escolhida is null
                                ? $"Usando a webcam {dispositivo.Name}; a escolhida não está ligada."
                                : $"Usando a webcam {dispositivo.Name}; a escolhida não abriu.";
                            Log.Aviso(avisoPronta);
                        }
                        // Marked for switching back only when the configured device was absent; if
                        // it was present but failed to open, the watcher does not keep trying to
                        // return to it.
                        _usandoReserva = reserva && escolhida is null;
                        MudarEstado(EstadoCamera.Pronta, avisoPronta);
                        return;
                    }
                    case ResultadoAbertura.Bloqueada:
                        MudarEstado(EstadoCamera.Erro,
                            """
                            O Windows bloqueou a câmera. Em Configurações > Privacidade e segurança > Câmera, ligue o acesso à câmera e o acesso dos aplicativos da área de trabalho. A cabine tenta de novo sozinha.
                            """);
                        return;
                    case ResultadoAbertura.Ocupada:
                        MudarEstado(EstadoCamera.Desconectada, $"A webcam {dispositivo.Name} está ocupada. Feche Zoom, Teams ou OBS.");
                        return;
                    default:
                        aviso = $"A webcam {dispositivo.Name} não abriu. Desconecte e conecte o cabo USB.";
                        break;
                }
            }
            // Reached only when every candidate returned NaoAbriu; the message names the last one
            // that failed.
            MudarEstado(EstadoCamera.Desconectada, aviso ?? "Nenhuma webcam pôde ser aberta. Tentando de novo…");
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível procurar a webcam.", ex);
            MudarEstado(EstadoCamera.Desconectada, "Não foi possível procurar a webcam. Tentando de novo…");
        }
        finally
        {
            _conexao.Release();
        }
    }

    /// <summary>
    /// Enquanto está na reserva, volta para a escolhida assim que ela reaparece:
    /// fecha a captura emprestada e reconecta.
    /// Só roda com a sessão encerrada (o vigia confere), então nunca troca webcam
    /// no meio da tela do cliente.
    /// </summary>
    private async Task VoltarParaEscolhidaAsync()
    {
        // Takes the same semaphore as ConectarAsync without waiting, so it never runs beside a
        // connection attempt.
        if (_descartada || !await _conexao.WaitAsync(0)) return;
        var voltar = false;
        try
        {
            DeviceInformationCollection dispositivos;
            try { dispositivos = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture); }
            catch (Exception ex) { Log.Aviso("Não foi possível procurar a webcam escolhida.", ex); return; }

            // Only the out value is used here: whether the configured device is present now.
            Candidatas(dispositivos, out var escolhida);
            // Só volta sem live view nem foto pedida.
            voltar = escolhida is not null && _usandoReserva && _podeTrocarDeWebcam && !_descartada
                && !_liveView && Volatile.Read(ref _fotoPedida) == 0;
            if (voltar)
            {
                Log.Info($"A webcam escolhida ({escolhida!.Name}) foi ligada; voltando para ela.");
                _usandoReserva = false;
                // The fallback is closed first; ConectarAsync then puts the configured device at
                // the head of its list.
                Fechar();
                MudarEstado(EstadoCamera.Desconectada, "Voltando para a webcam escolhida…");
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível procurar a webcam escolhida.", ex);
        }
        finally
        {
            _conexao.Release();
        }
        // Called after the semaphore is released, since ConectarAsync takes it too and would
        // otherwise return without connecting.
        if (voltar) await ConectarAsync();
    }

    /// <summary>
    /// NaoAbriu lets ConectarAsync try the next candidate; Ocupada and Bloqueada end the attempt.
    /// </summary>
    private enum ResultadoAbertura { Aberta, Ocupada, Bloqueada, NaoAbriu }

    /// <summary>
    /// Abre e confere de verdade: só conta como aberta quando o leitor começa a
    /// enviar imagem.
    /// </summary>
    private async Task<ResultadoAbertura> TentarAbrirAsync(DeviceInformation dispositivo)
    {
        // The locals stay owned here until the Interlocked swaps publish them; every failing path
        // disposes them directly or through Descartar.
        MediaCapture? captura = null;
        MediaFrameReader? leitor = null;
        try
        {
            captura = new MediaCapture();
            // CPU memory preference keeps frames available as SoftwareBitmap for AoChegarQuadro to
            // copy; exclusive control is why a busy device can report ExclusiveControlNotAvailable
            // below.
            await captura.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = dispositivo.Id,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl
            });

            // Câmeras com sensor infravermelho (visão noturna) expõem o fluxo IR
            // separado do colorido; tirar foto do fluxo errado dá uma mancha escura.
            var fonte = captura.FrameSources.Values.FirstOrDefault(
                    f => f.Info.SourceKind == MediaFrameSourceKind.Color && f.Info.MediaStreamType == WinWmc.MediaStreamType.VideoPreview)
                ?? captura.FrameSources.Values.FirstOrDefault(f => f.Info.SourceKind == MediaFrameSourceKind.Color);
            // With no colour source at all the device is released and reported as a plain failure,
            // so ConectarAsync tries the next candidate.
            if (fonte is null)
            {
                Log.Aviso($"Webcam {dispositivo.Name} sem imagem colorida (infravermelha?); tentando outra.");
                captura.Dispose();
                return ResultadoAbertura.NaoAbriu;
            }

            // Without a usable format the device keeps its current one, and Resolucao stays null.
            var formato = EscolherFormato(fonte.SupportedFormats);
            if (formato is not null)
                await fonte.SetFormatAsync(formato);
            AjustarControles(captura);

            // Frames come in BGRA8; Realtime mode delivers the most recent frame and drops older
            // ones when handling falls behind.
            leitor = await captura.CreateFrameReaderAsync(fonte, MediaEncodingSubtypes.Bgra8);
            leitor.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            leitor.FrameArrived += AoChegarQuadro;

            // Se a webcam cair depois de aberta, fecha e deixa o vigia reconectar.
            var esta = captura;
            captura.Failed += (_, e) =>
            {
                if (_captura != esta) return;
                Log.Aviso($"Webcam falhou: {e.Message}");
                Fechar();
                MudarEstado(EstadoCamera.Desconectada, "A webcam foi desconectada. Tentando de novo…");
            };

            var status = await leitor.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success)
            {
                leitor.FrameArrived -= AoChegarQuadro;
                leitor.Dispose();
                captura.Dispose();
                Log.Aviso($"Webcam {dispositivo.Name} não começou a enviar imagem ({status}).");
                return status == MediaFrameReaderStartStatus.ExclusiveControlNotAvailable
                    ? ResultadoAbertura.Ocupada
                    : ResultadoAbertura.NaoAbriu;
            }

            // Dispose may have run during the awaits above; the new device is released before
            // anything is published.
            if (_descartada)
            {
                Descartar(leitor, captura);
                return ResultadoAbertura.NaoAbriu;
            }

            // Começa sem quadro antigo: a foto só sai de quadros desta captura.
            lock (_trava)
            {
                _quadro = null;
                _reserva = null;
                _largura = _altura = 0;
            }
            // Stamps raw-frame time now so the 8 s and 2.5 s checks count from this open, not from
            // the last frame of the previous capture; the reader is published before the capture,
            // and only the capture marks the class as connected.
            Interlocked.Exchange(ref _ultimoQuadroTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _leitor, leitor);
            Interlocked.Exchange(ref _captura, captura);

            // Closes the window where Dispose ran Fechar just before the swaps and found nothing
            // to close.
            if (_descartada)
            {
                Fechar();
                return ResultadoAbertura.NaoAbriu;
            }

            Nome = dispositivo.Name;
            Resolucao = formato is null ? null : $"{formato.VideoFormat.Width}x{formato.VideoFormat.Height}";
            Log.Info($"Webcam conectada: {dispositivo.Name}{(Resolucao is null ? "" : $" ({Resolucao})")}.");

            // Not awaited; the delayed lock gives up on its own if this capture is no longer
            // current.
            if (_config.WebcamTravarFocoELuz)
                _ = TravarFocoELuzAsync(captura); // ~3 s de auto-ajuste aberto primeiro

            return ResultadoAbertura.Aberta;
        }
        catch (UnauthorizedAccessException)
        {
            Descartar(leitor, captura);
            return ResultadoAbertura.Bloqueada;
        }
        catch (Exception ex)
        {
            Descartar(leitor, captura);
            var ocupada = EhOcupada(ex);
            Log.Aviso($"Não foi possível abrir a webcam {dispositivo.Name}{(ocupada ? " (ocupada por outro programa)" : "")}.", ex);
            return ocupada ? ResultadoAbertura.Ocupada : ResultadoAbertura.NaoAbriu;
        }
    }

    /// <summary>
    /// For captures that were never published: unlike Fechar, it leaves the shared fields and frame
    /// buffers untouched.
    /// </summary>
    private void Descartar(MediaFrameReader? leitor, MediaCapture? captura)
    {
        try
        {
            if (leitor is not null)
            {
                leitor.FrameArrived -= AoChegarQuadro;
                leitor.Dispose();
            }
            captura?.Dispose();
        }
        catch (Exception ex) { Log.Aviso("Falha ao fechar a webcam que não abriu.", ex); }
    }

    /// <summary>Escolhe o formato de vídeo conforme a resolução configurada.</summary>
    private MediaFrameFormat? EscolherFormato(IReadOnlyList<MediaFrameFormat> formatos)
    {
        // Caps in pixels: 720 x 1280 = 921 600 for Hd and 1080 x 1920 = 2 073 600 for FullHd; any
        // other setting imposes no cap.
        var limite = _config.ResolucaoWebcam switch
        {
            ResolucaoWebcam.Hd => 720L * 1280,     // ~921 mil pixels
            ResolucaoWebcam.FullHd => 1080L * 1920,    // ~2,07 milhões
            _ => (long?)null                         // sem limite de tamanho
        };

        // A zero denominator yields 0 fps, so such formats never pass the 23.9 threshold.
        double Taxa(MediaFrameFormat f) =>
            f.FrameRate.Denominator == 0 ? 0 : (double)f.FrameRate.Numerator / f.FrameRate.Denominator;
        long Pixels(MediaFrameFormat f) => (long)f.VideoFormat.Width * f.VideoFormat.Height;

        // Só formatos com pelo menos ~24 fps; dentro do limite, o maior. Se nenhum
        // couber, o menor dos rápidos; por último, o maior de todos.
        var compativeis = formatos.Where(f => Taxa(f) >= 23.9).ToList();
        // No cap makes every fast format count as within the limit.
        var dentro = compativeis.Where(f => !limite.HasValue || Pixels(f) <= limite.Value);
        // Example with Hd: 1920x1080@30, 1280x720@30 and 640x480@30 give 1280x720; with only
        // 1920x1080@30 and 1280x720@15, nothing fast fits, so the smallest fast one, 1920x1080@30,
        // wins; with nothing at 23.9 fps or more, the largest of all; null only for an empty list.
        return dentro.OrderByDescending(Pixels).ThenByDescending(Taxa).FirstOrDefault()
            ?? compativeis.OrderBy(Pixels).ThenByDescending(Taxa).FirstOrDefault()
            ?? formatos.OrderByDescending(Pixels).FirstOrDefault();
    }

    /// <summary>
    /// Depois de ~3 s de ajuste automático, trava foco, exposição e balanço de branco
    /// nos valores atuais, para a imagem não mudar ao longo da sessão.
    /// </summary>
    private async Task TravarFocoELuzAsync(MediaCapture captura)
    {
        try
        {
            // Waits 3 s so the automatic controls settle first; leaves everything alone if the
            // webcam was closed or replaced in the meantime.
            await Task.Delay(3000);
            if (_descartada || !ReferenceEquals(_captura, captura)) return;

            var controle = captura.VideoDeviceController;
            // Each control is locked on its own, so one the device does not support does not stop
            // the others.
            Travar(controle.Focus, "foco");
            Travar(controle.Exposure, "luz (exposição)");
            Travar(controle.WhiteBalance, "cor (balanço de branco)");
        }
        catch (Exception ex) { Log.Aviso("Webcam: não foi possível travar foco e luz.", ex); }
    }

    /// <summary>Desliga o automático do controle e fixa o valor que ele tem agora.</summary>
    private static void Travar(MediaDeviceControl controle, string nome)
    {
        try
        {
            // Skips controls the device lacks or whose value cannot be read, so nothing is ever
            // set to an unknown value.
            if (!controle.Capabilities.Supported || !controle.TryGetValue(out double valor))
                return;

            // Turning auto off and writing back the value just read freezes the current look; a
            // refused write is logged, not retried.
            controle.TrySetAuto(false);
            var aceitou = controle.TrySetValue(valor);
            Log.Info($"Webcam: {nome} travado{(aceitou ? "" : " (a webcam não aceitou)")}.");
        }
        catch (Exception ex)
        {
            Log.Aviso("Webcam: não foi possível travar " + nome + ".", ex);
        }
    }

    private void AoChegarQuadro(MediaFrameReader leitor, MediaFrameArrivedEventArgs _)
    {
        // Arrival time and count are updated for every frame before any filtering, so the stall
        // checks work with live view off.
        Interlocked.Exchange(ref _ultimoQuadroTicks, DateTime.UtcNow.Ticks);
        Interlocked.Increment(ref _numeroQuadro);

        // Só converte quando há live view ou foto pedida.
        bool precisaConverter = _liveView || Volatile.Read(ref _fotoPedida) > 0;
        if (!precisaConverter) return; // é a maioria dos quadros: nem encosta neles

        // Drops this event if the previous one is still converting; the frame is not queued.
        if (Interlocked.Exchange(ref _ocupado, 1) == 1) return;
        try
        {
            // The chain yields null when no frame or bitmap is available, and the method exits
            // without storing anything.
            using var refQuadro = leitor.TryAcquireLatestFrame();
            var bitmap = refQuadro?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null) return;

            // No conversion when the bitmap is already BGRA8 with non-straight alpha; otherwise a
            // premultiplied copy is made and disposed at the end of the method.
            using var convertido = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8 && bitmap.BitmapAlphaMode != BitmapAlphaMode.Straight
                ? null
                : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var correto = convertido ?? bitmap;
            var w = correto.PixelWidth;
            var h = correto.PixelHeight;
            // Four bytes per pixel: 1280 x 720 needs 3 686 400 bytes.
            var tamanho = w * h * 4;

            byte[] pixels;
            lock (_trava)
            {
                // Reuses the spare only when its size matches, so a resolution change allocates a
                // new array; the spare is taken out of the field so nothing else writes into it
                // while it is filled outside the lock.
                pixels = _reserva is { Length: var r } && r == tamanho ? _reserva : new byte[tamanho];
                _reserva = null;
            }
            // Filled outside the lock, so TirarFotoAsync never waits on the copy.
            correto.CopyToBuffer(pixels.AsBuffer());

            lock (_trava)
            {
                // The new frame replaces the old one in a single locked step, and the old array
                // becomes the next spare if sizes match; TirarFotoAsync clones under the same
                // lock, so it never sees an array mid-fill.
                var antes = _quadro;
                _quadro = pixels;
                _largura = w;
                _altura = h;
                _reserva = antes is { Length: var t } && t == tamanho ? antes : null;
            }
            // The timestamp is written before the counter TirarFotoAsync waits on, so a waiting
            // photo sees the fresh age.
            Interlocked.Exchange(ref _quadroConvertidoTicks, DateTime.UtcNow.Ticks);
            Interlocked.Increment(ref _quadrosConvertidos);

            // With only a photo pending the frame is stored but no preview is encoded.
            if (!_liveView)
            {
                return;
            }

            // At most one preview per 38 ms, about 26 per second; nothing is encoded when nobody
            // listens.
            if ((DateTime.UtcNow - _ultimoLiveView).TotalMilliseconds < 38 || QuadroLiveView is null)
                return;
            _ultimoLiveView = DateTime.UtcNow;

            // Reduz no mesmo quadro de onde saiu a foto, para tela e foto mostrarem a mesma cena.
            QuadroLiveView?.Invoke(ParaJpeg(pixels, w, h, Math.Min(w, LarguraLiveView), 78));
        }
        catch (Exception ex)
        {
            // A failing frame is only logged, and the finally always clears _ocupado, so one bad
            // frame cannot stop later conversions.
            Log.Aviso("Webcam: falha ao ler um quadro.", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _ocupado, 0);
        }
    }

    /// <summary>
    /// Converte os pixels BGRA em JPEG, reduzindo para a largura pedida.
    /// </summary>
    private static byte[] ParaJpeg(byte[] bgra, int largura, int altura, int larguraSaida, int qualidade)
    {
        // Builds a premultiplied BGRA bitmap of the source size and copies at most width x height
        // x 4 bytes into it, so a longer buffer is cut short.
        using var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(largura, altura,
            SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        Marshal.Copy(bgra, 0, bitmap.GetPixels(), Math.Min(bgra.Length, largura * altura * 4));
        bitmap.NotifyPixelsChanged();
        // An output width at least the source width means no scaling: photos pass the frame width,
        // previews pass Math.Min of width and 1280.
        if (larguraSaida >= largura) return Imagens.ParaJpeg(bitmap, qualidade, 300);
        // For a 1920x1080 preview the argument is Math.Max(1280, 1280 x 1080 / 1920 = 720) = 1280.
        using var reduzido = Imagens.Reduzir(bitmap, Math.Max(larguraSaida, larguraSaida * altura / largura));
        return Imagens.ParaJpeg(reduzido!, qualidade, 300);
    }

    private void Fechar()
    {
        // Takes reader and capture atomically, so when two threads close at once only one disposes
        // them; clearing the frame makes any photo request fail until a new capture delivers
        // frames.
        var leitor = Interlocked.Exchange(ref _leitor, null);
        var captura = Interlocked.Exchange(ref _captura, null);
        lock (_trava) { _quadro = null; _reserva = null; _largura = _altura = 0; }

        try
        {
            if (leitor is not null)
            {
                leitor.FrameArrived -= AoChegarQuadro;
                leitor.StopAsync().AsTask();
                leitor.Dispose();
            }
            captura?.Dispose();
        }
        catch (Exception ex) { Log.Aviso("Falha ao fechar a webcam.", ex); }
    }

    /// <summary>
    /// Sets the flag first so connection code still in flight sees it at its next check, then stops
    /// the watcher and closes the device.
    /// </summary>
    public void Dispose()
    {
        _descartada = true;
        _vigia?.Dispose();
        Fechar();
    }
}
