/*
 * Turns image bytes or a file into a frozen WPF BitmapSource for the screen, optionally decoded
 * down to a maximum width. Abrir tries the Windows decoder first. Only when that throws and the
 * bytes carry the RIFF/WEBP header does it decode with SkiaSharp, re-encode as PNG through
 * Imagens.ParaPng and load that PNG the same way. Every failure is logged as a warning and ends as
 * null, so callers only need to check for null.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Cabine.Core.Layout;
using Cabine.Core.Infra;
using SkiaSharp;

namespace Cabine.App.Infra;

/// <summary>
/// Abre imagens para a tela.
/// O WebP, que o Windows não abre, passa pelo SkiaSharp e volta como PNG.
/// </summary>
internal static class Decodificador
{
    public static BitmapSource? Abrir(byte[] dados, int larguraMaxima = 0)
    {
        try
        {
            var imagem = new BitmapImage();
            using (var memoria = new MemoryStream(dados))
            {
                imagem.BeginInit();
                // OnLoad reads the whole stream during EndInit, which is why the image still works
                // after the MemoryStream is disposed.
                imagem.CacheOption = BitmapCacheOption.OnLoad;
                imagem.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // Zero or a negative value keeps the natural size. DecodePixelWidth alone keeps
                // the aspect ratio, so a 4000x3000 photo with 800 decodes to 800x600.
                if (larguraMaxima > 0) imagem.DecodePixelWidth = larguraMaxima;
                imagem.StreamSource = memoria;
                imagem.EndInit();
                // Freezing lets the image be used on a thread other than the one that built it, as
                // ExibidorLiveView needs.
                imagem.Freeze();
                return imagem;
            }
        }
        catch (Exception ex)
        {
            // WebP: o WIC do Windows não abre. Passa pelo decodificador que já usamos
            // para gravar, volta em PNG e o resto do caminho é o de sempre.
            if (EhWebp(dados))
            {
                var webp = AbrirWebp(dados, larguraMaxima);
                if (webp != null) return webp;
            }
            Log.Aviso("Não foi possível abrir uma imagem para a tela.", ex);
            return null;
        }
    }

    /// <summary>
    /// Checks bytes 0–3 for "RIFF" and bytes 8–11 for "WEBP", skipping the size field in bytes 4–7;
    /// the array must hold at least 13 bytes.
    /// </summary>
    private static bool EhWebp(byte[] b) =>
        b.Length > 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' &&
        b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P';

    private static BitmapSource? AbrirWebp(byte[] dados, int larguraMaxima)
    {
        try
        {
            using var bitmap = SKBitmap.Decode(dados);
            if (bitmap == null) return null;
            var png = Imagens.ParaPng(bitmap);
            var imagem = new BitmapImage();
            using var m = new MemoryStream(png);
            imagem.BeginInit();
            imagem.CacheOption = BitmapCacheOption.OnLoad;
            if (larguraMaxima > 0) imagem.DecodePixelWidth = larguraMaxima;
            imagem.StreamSource = m;
            imagem.EndInit();
            imagem.Freeze();
            return imagem;
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível abrir uma imagem WebP.", ex);
            return null;
        }
    }

    public static BitmapSource? AbrirArquivo(string caminho, int larguraMaxima = 0)
    {
        // A missing file gives null without a log entry; only read errors are logged here.
        try { return File.Exists(caminho) ? Abrir(File.ReadAllBytes(caminho), larguraMaxima) : null; }
        catch (Exception ex)
        {
            Log.Aviso($"Não foi possível abrir {caminho}.", ex);
            return null;
        }
    }
}
