/*
 * A lista dos efeitos artísticos que a cabine oferece, o nome de cada um para a tela e a
 * aplicação na foto. Desenho: lápis em tons de cinza (o cinza "esquivado" pelo próprio negativo
 * desfocado). Quadrinhos: cores em poucos níveis e contorno escuro onde a luz muda de repente.
 */
using SkiaSharp;

namespace Cabine.Core.Efeitos;

/// <summary>Os efeitos artísticos disponíveis.</summary>
public static class EfeitosArtisticos
{
    /// <summary>Todos os efeitos, com <see cref="EfeitoArtistico.Nenhum"/> primeiro.</summary>
    public static IReadOnlyList<EfeitoArtistico> Disponiveis { get; } = Enum.GetValues<EfeitoArtistico>();

    /// <summary>O nome do efeito como aparece para o cliente.</summary>
    public static string Nome(EfeitoArtistico efeito) => efeito switch
    {
        EfeitoArtistico.Desenho => "Desenho a lápis",
        EfeitoArtistico.Quadrinhos => "Quadrinhos",
        _ => "Sem efeito",
    };

    /// <summary>O efeito, ou Nenhum quando o valor gravado não é um efeito conhecido.</summary>
    public static EfeitoArtistico Valido(EfeitoArtistico efeito) =>
        Disponiveis.Contains(efeito) ? efeito : EfeitoArtistico.Nenhum;

    /// <summary>Aplica o efeito nos pixels da foto (RGBA, como a do ProcessadorFoto).</summary>
    internal static void Aplicar(SKBitmap foto, EfeitoArtistico efeito)
    {
        switch (efeito)
        {
            case EfeitoArtistico.Desenho: Desenho(foto); break;
            case EfeitoArtistico.Quadrinhos: Quadrinhos(foto); break;
        }
    }

    private static void Desenho(SKBitmap foto)
    {
        var px = foto.GetPixelSpan();
        // The negative of the grey image, blurred, then "colour dodge" over the grey: flat areas
        // go white and only the edges stay as pencil strokes.
        using var negativo = new SKBitmap(foto.Info);
        var neg = negativo.GetPixelSpan();
        for (int i = 0; i < px.Length; i += 4)
        {
            byte cinza = ProcessadorFoto.Luz(px[i], px[i + 1], px[i + 2]);
            px[i] = px[i + 1] = px[i + 2] = cinza;
            neg[i] = neg[i + 1] = neg[i + 2] = (byte)(255 - cinza);
            neg[i + 3] = 255;
        }
        using var borrado = ProcessadorFoto.Desfocado(negativo, Math.Max(2f, Math.Min(foto.Width, foto.Height) / 120f));
        var b = borrado.GetPixelSpan();
        for (int i = 0; i < px.Length; i += 4)
        {
            int cinza = px[i];
            int v = b[i] >= 255 ? 255 : Math.Min(255, cinza * 255 / (255 - b[i]));
            px[i] = px[i + 1] = px[i + 2] = (byte)v;
        }
    }

    private static void Quadrinhos(SKBitmap foto)
    {
        int w = foto.Width, h = foto.Height;
        using var liso = ProcessadorFoto.Desfocado(foto, Math.Max(1f, Math.Min(w, h) / 400f));
        var l = liso.GetPixelSpan();
        var px = foto.GetPixelSpan();
        var luz = new byte[w * h];
        for (int i = 0, j = 0; j < luz.Length; i += 4, j++) luz[j] = ProcessadorFoto.Luz(l[i], l[i + 1], l[i + 2]);
        const int niveis = 5;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int j = y * w + x, i = j * 4;
                // Sobel on the smoothed light: a strong change of light is an outline.
                int x0 = Math.Max(x - 1, 0), x1 = Math.Min(x + 1, w - 1), y0 = Math.Max(y - 1, 0), y1 = Math.Min(y + 1, h - 1);
                int gx = luz[y0 * w + x1] + 2 * luz[y * w + x1] + luz[y1 * w + x1]
                       - luz[y0 * w + x0] - 2 * luz[y * w + x0] - luz[y1 * w + x0];
                int gy = luz[y1 * w + x0] + 2 * luz[y1 * w + x] + luz[y1 * w + x1]
                       - luz[y0 * w + x0] - 2 * luz[y0 * w + x] - luz[y0 * w + x1];
                if (gx * gx + gy * gy > 160 * 160)
                {
                    px[i] = px[i + 1] = px[i + 2] = 25;
                    continue;
                }
                for (int c = 0; c < 3; c++)
                    px[i + c] = (byte)(Math.Round(l[i + c] * (niveis - 1) / 255.0) * 255 / (niveis - 1));
            }
        }
    }
}
