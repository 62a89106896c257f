/*
 * Simulates a camera so the booth can be tested without one. After Iniciar, a
 * System.Threading.Timer calls GerarQuadro every 40 ms, and while live view is on it raises
 * QuadroLiveView with a JPEG. That JPEG shows either the next photo from the folder named by
 * CABINE_FOTOS_SIMULADAS or a drawn test frame. TirarFotoAsync waits 400 ms, then returns the next
 * sorted JPEG from that folder or a 3000×2000 drawing. The shared counter _fotosTiradas ties the
 * two together, so the preview shows exactly the photo the next shot will return. Dispose stops
 * the timer and frees the cached preview bitmap.
 */
using System.IO;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.App.Camera;

/// <summary>
/// Câmera de teste: gera, no computador, imagens no lugar das fotos (em 3:2) e do ao vivo, para o
/// sistema ser testado sem câmera — fotos seguidas, montagem automática e web.
/// </summary>
public sealed class CameraSimulada : ICamera
{
    private const int LarguraLiveView = 960, AlturaLiveView = 640;   // 1,5:1 — como a gravação ao vivo

    /// <summary>
    /// _trava guards the frame counter, which the timer thread and photo calls share. _travaFoto
    /// guards the cached preview bitmap and its path, which Dispose also frees.
    /// </summary>
    private readonly object _trava = new(), _travaFoto = new();
    private System.Threading.Timer? _timer;
    private bool _liveView, _descartada;
    private int _quadro;
    private int _fotosTiradas = 0;                       // quantas fotos foram tiradas (escolhe a próxima)
    /// <summary>
    /// Works as a non-blocking flag. Timer callbacks can overlap on the thread pool, and a callback
    /// that finds it at 1 drops its frame instead of waiting.
    /// </summary>
    private int _gerando;                                // 1 enquanto um quadro está sendo gerado
    // Cache da pré-visualização: a foto da pasta redimensionada para o tamanho do ao vivo e cortada no
    // proporcional — calculado UMA vez e guardado aqui; a partir daí cada quadro só faz a cópia e a
    // codificação. Recalcula quando a foto muda.
    private SKBitmap? _quadroFoto;
    private string? _fotoLiveView;

    public string Nome => "Câmera de teste (simulada)";
    public EstadoCamera Estado { get; private set; }
    public string Aviso => "Câmera de teste: não use em evento.";
    public event Action? EstadoMudou;
    public event Action<byte[]>? QuadroLiveView;

    public void Iniciar()
    {
        Estado = EstadoCamera.Pronta;
        EstadoMudou?.Invoke();
        // A due time of 0 fires the first tick at once. Frames appear only after LigarLiveView
        // sets the flag, because GerarQuadro checks it on every tick.
        _timer = new System.Threading.Timer(_ => GerarQuadro(), null, 0, 40);   // ~25 quadros/s
    }

    public void LigarLiveView() { _liveView = true; }
    public void DesligarLiveView() { _liveView = false; }

    public async Task<byte[]> TirarFotoAsync(CancellationToken cancelamento)
    {
        await Task.Delay(400, cancelamento);                 // simula o tempo de disparo/descarga
        // Com CABINE_FOTOS_SIMULADAS apontando para uma pasta com fotos, entrega uma delas — assim o
        // agrupador e as montagens saem com conteúdo de verdade na simulação. Sem a pasta, gera a
        // imagem de teste de sempre.
        int quadro;
        // The photo reuses the current live-view frame number, so the drawn face sits where the
        // preview last showed it.
        lock (_trava) quadro = _quadro;

        var pasta = Environment.GetEnvironmentVariable("CABINE_FOTOS_SIMULADAS");
        if (!string.IsNullOrWhiteSpace(pasta) && Directory.Exists(pasta))
        {
            // The folder is listed and sorted again on every shot, so files added to it join the
            // rotation at once, and Order keeps the sequence stable between calls.
            var arquivos = Directory.GetFiles(pasta, "*.jpg").Order().ToArray();
            if (arquivos.Length > 0)
            {
                // The value before the increment picks the file, and the mask keeps the index
                // non-negative after the counter wraps. With three files, the first shot uses
                // index 0, and the fourth gets 4 - 1 = 3, 3 % 3 = 0, starting over.
                var i = ((Interlocked.Increment(ref _fotosTiradas) - 1) & int.MaxValue) % arquivos.Length;
                return await File.ReadAllBytesAsync(arquivos[i], cancelamento);
            }
        }

        // Foto em alta, em 3:2 como a DSLR.
        using var bruta = Desenhar(3000, 2000, quadro, tirada: true);
        return Imagens.ParaJpeg(bruta, 92, 300);
    }

    public Task<byte[]> AguardarFotoDoBotaoAsync(CancellationToken cancelamento) => TirarFotoAsync(cancelamento);
    public bool TemBotaoDeDisparo => false;
    // A simulada demora 400 ms para "tirar": dá ao agendador a folga que qualquer câmera tem para entregar.
    public int? AtrasoFixoDisparoMs => 400;

    public void Dispose()
    {
        // Set first so that a tick already running, or a cache rebuild waiting on the lock,
        // returns without building anything new.
        _descartada = true;
        _timer?.Dispose();
        lock (_travaFoto)
        {
            _quadroFoto?.Dispose();
            _quadroFoto = null;
            _fotoLiveView = null;
        }
    }

    /// <summary>
    /// O quadro do ao vivo simulado: a foto da pasta de teste, se houver; senão, o desenho de teste.
    /// </summary>
    private void GerarQuadro()
    {
        if (_descartada || !_liveView) return;
        if (Interlocked.Exchange(ref _gerando, 1) == 1) return;    // o anterior ainda está gerando: pula
        try
        {
            int quadro;
            // The counter advances only here, under the lock shared with TirarFotoAsync, so it
            // counts frames actually produced and not skipped ticks.
            lock (_trava) quadro = ++_quadro;

            // Both sources return a new bitmap owned by this method. That is why the cache hands
            // out a copy: disposing it here leaves the cached bitmap intact.
            using var painel = QuadroDaPasta() ?? Desenhar(LarguraLiveView, AlturaLiveView, quadro, tirada: false);
            using var img = SKImage.FromBitmap(painel);
            using var jpg = img.Encode(SKEncodedImageFormat.Jpeg, 75);
            QuadroLiveView?.Invoke(jpg.ToArray());
        }
        catch (Exception ex) { Log.Aviso("Câmera simulada: falha ao gerar quadro.", ex); }
        finally { Interlocked.Exchange(ref _gerando, 0); }
    }

    /// <summary>
    /// O quadro do ao vivo tirado da pasta CABINE_FOTOS_SIMULADAS — a mesma foto que a próxima foto
    /// tirada vai entregar. Preenche a área toda sem deformar (corta o excesso, centrado).
    /// A foto é pesada: o trabalho caro (decodificar + cortar) fica em cache e só roda de novo
    /// quando a foto muda; cada quadro entrega uma cópia do que já está pronto. Null se algo falhar — chamador cai nos desenhos.
    /// </summary>
    private SKBitmap? QuadroDaPasta()
    {
        var pasta = Environment.GetEnvironmentVariable("CABINE_FOTOS_SIMULADAS");
        if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) return null;
        var arquivos = Directory.GetFiles(pasta, "*.jpg").Order().ToArray();
        if (arquivos.Length == 0) return null;
        // Reads the counter without the -1 used in TirarFotoAsync. After two shots it is 2, the
        // same index the third shot computes as 3 - 1, so the preview shows the upcoming photo.
        var proxima = arquivos[(Volatile.Read(in _fotosTiradas) & int.MaxValue) % arquivos.Length];

        lock (_travaFoto)    // o trabalho caro acontece UMA vez por foto
        {
            if (_descartada) return null;   // a câmera foi descartada: não abre nada novo
            if (proxima != _fotoLiveView || _quadroFoto is null)    // a próxima mudou: recalcula aqui
            {
                using var foto = SKBitmap.Decode(proxima);
                if (foto is null) return null;
                // The larger ratio makes the photo cover the whole frame. For 4000×4000, max(0.24,
                // 0.16) = 0.24, so the source crop is 4000 wide and about 2667 tall, starting
                // about 667 from the top.
                var escala = Math.Max((float)LarguraLiveView / foto.Width, (float)AlturaLiveView / foto.Height);
                var corte = SKRect.Create((foto.Width - LarguraLiveView / escala) / 2f, (foto.Height - AlturaLiveView / escala) / 2f,
                    LarguraLiveView / escala, AlturaLiveView / escala);
                var pronto = new SKBitmap(LarguraLiveView, AlturaLiveView);
                using var canvas = new SKCanvas(pronto);
                using var imagem = SKImage.FromBitmap(foto);
                canvas.DrawImage(imagem, corte, SKRect.Create(0, 0, LarguraLiveView, AlturaLiveView),
                    new SKSamplingOptions(SKCubicResampler.Mitchell));
                // The old bitmap is disposed only after the new one is in place, still under the
                // lock, so no reader sees a freed cache.
                var antigo = _quadroFoto;
                _quadroFoto = pronto;
                _fotoLiveView = proxima;
                antigo?.Dispose();
            }
            return _quadroFoto.Copy();
        }
    }

    /// <summary>
    /// Desenho do teste: fundo em degradê, faixas vermelha (esquerda) e azul (direita) que marcam
    /// os lados da câmera, e um "rosto" que anda de um lado para o outro.
    /// </summary>
    private static SKBitmap Desenhar(int largura, int altura, int quadro, bool tirada)
    {
        var bmp = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        using (var fundo = new SKPaint())
        {
            fundo.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(largura, altura),
                new[] { new SKColor(40, 44, 60), new SKColor(90, 70, 50) }, SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, largura, altura, fundo);
        }

        // Sizes scale from the 960-pixel live-view width, so at 3000 wide the 34-pixel font
        // becomes about 106.
        var escala = largura / 960f;
        using var faixaEsq = new SKPaint { Color = new SKColor(220, 50, 50), IsAntialias = true };
        using var faixaDir = new SKPaint { Color = new SKColor(50, 90, 220), IsAntialias = true };
        // uma faixa de cada lado
        canvas.DrawRect(0, 0, largura * 0.12f, altura, faixaEsq);
        canvas.DrawRect(largura * 0.88f, 0, largura * 0.12f, altura, faixaDir);

        // o rosto anda de um lado para o outro
        var x = largura / 2f + (float)Math.Sin(quadro / 15.0) * largura * 0.2f;   // anda devagar
        using var rosto = new SKPaint { Color = new SKColor(240, 200, 160), IsAntialias = true };
        // The x above swings up to 20% of the width around the center following Sin(quadro / 15),
        // a cycle of about 94 frames, a little under 4 s at one frame per 40 ms. The radius is 18%
        // of the height.
        canvas.DrawCircle(x, altura * 0.45f, altura * 0.18f, rosto);

        using var fonte = new SKFont(SKTypeface.Default, 34 * escala);
        using var branco = new SKPaint { Color = SKColors.White, IsAntialias = true };
        canvas.DrawText("ESQUERDA DA CÂMERA", largura * 0.14f, altura * 0.12f, SKTextAlign.Left, fonte, branco);
        canvas.DrawText("DIREITA DA CÂMERA", largura * 0.86f, altura * 0.92f, SKTextAlign.Right, fonte, branco);
        if (tirada)
            canvas.DrawText($"FOTO {DateTime.Now:HH:mm:ss}", largura / 2f, altura * 0.85f,
                SKTextAlign.Center, fonte, branco);
        canvas.Flush();
        return bmp;
    }
}
