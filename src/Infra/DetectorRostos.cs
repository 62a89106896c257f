/*
 * Finds faces in a JPEG with the Windows FaceDetector and returns boxes as 0–1 fractions, largest
 * first. A semaphore lets only one image through at a time, and the detector is created on first
 * use. If the platform has no support, or a read fails while desligarAoFalhar is true, the
 * instance marks itself unavailable. From then on it returns an empty list without waiting.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using Windows.Storage.Streams;
using Cabine.Core.Infra;

namespace Cabine.App.Infra;

/// <summary>
/// Acha os rostos na imagem.
/// Usa o detector que o Windows traz (Windows.Media.FaceAnalysis).
/// Quando o detector não funciona neste computador, o resultado é
/// "rosto não achado".
/// </summary>
internal sealed class DetectorRostos
{
    private readonly bool _desligarAoFalhar;
    private FaceDetector? _detector;
    private bool _indisponivel;
    private bool _falhaAnotada;
    private readonly SemaphoreSlim _umPorVez = new(1, 1);

    /// <param name="desligarAoFalhar">
    /// True: qualquer exceção ao ler uma imagem desliga o detector.
    /// False: uma exceção na imagem é registrada e a imagem segue sem os rostos; só
    /// quem não carrega o detector de jeito nenhum desliga.
    /// </param>
    public DetectorRostos(bool desligarAoFalhar = true) => _desligarAoFalhar = desligarAoFalhar;

    /// <summary>
    /// True quando este computador não tem como achar rosto. Não quer dizer que
    /// a imagem não tem rosto.
    /// </summary>
    public bool Indisponivel => _indisponivel;

    /// <summary>
    /// Os rostos da imagem, do maior para o menor. Vazio quando ela não tem rosto
    /// ou quando o detector deste computador não funciona.
    /// </summary>
    public async Task<IReadOnlyList<RostoEncontrado>> DetectarAsync(byte[] jpeg)
    {
        // This check runs outside the semaphore, so calls already queued before the flag was set
        // still go through the lock and try to detect.
        if (_indisponivel) return Array.Empty<RostoEncontrado>();
        await _umPorVez.WaitAsync();
        try
        {
            if (_detector == null)
            {
                if (!FaceDetector.IsSupported)
                {
                    _indisponivel = true;
                    Log.Aviso("Detector de rostos do Windows indisponível neste computador.");
                    return Array.Empty<RostoEncontrado>();
                }
                // An exception from CreateAsync is not caught by the inner block; it reaches the
                // caller after finally releases the semaphore.
                _detector = await FaceDetector.CreateAsync();
            }

            try
            {
                using var fluxo = new InMemoryRandomAccessStream();
                await fluxo.WriteAsync(jpeg.AsBuffer());
                fluxo.Seek(0);

                var decoder = await BitmapDecoder.CreateAsync(fluxo);
                // The sizes come from the decoder so the pixel face boxes of this image can be
                // divided into fractions.
                var largura = decoder.PixelWidth;
                var altura = decoder.PixelHeight;
                using var imagem = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

                // O detector só aceita Gray8 e NV12.
                using var bitmap = SoftwareBitmap.Convert(imagem, BitmapPixelFormat.Gray8);
                var rostos = await _detector.DetectFacesAsync(bitmap);
                // For example, a FaceBox at X 480 with Width 240 in a 1920-pixel-wide image gives
                // X 0.25 and Largura 0.125.
                return rostos.Select(r => new RostoEncontrado(
                    (double)r.FaceBox.X / largura,
                    (double)r.FaceBox.Y / altura,
                    (double)r.FaceBox.Width / largura,
                    (double)r.FaceBox.Height / altura))
                    // O maior primeiro.
                    .OrderByDescending(r => r.Largura * r.Altura)
                    .ToList();
            }
            catch (Exception ex)
            {
                // With desligarAoFalhar false, only the first failed image is logged; later
                // failures return empty without a log entry.
                if (_desligarAoFalhar || _detector == null)
                {
                    _indisponivel = true;
                    Log.Aviso("Detector de rostos falhou; segue sem ele.", ex);
                }
                else if (!_falhaAnotada)
                {
                    _falhaAnotada = true;
                    Log.Aviso("Detector de rostos não leu uma imagem; ela segue sem os rostos.", ex);
                }
                return Array.Empty<RostoEncontrado>();
            }
        }
        finally { _umPorVez.Release(); }
    }
}
