/*
 * Tela verde: tira da foto a cor da tela e põe a imagem do novo fundo no lugar. A comparação é
 * feita no plano de cor (Cb/Cr, sem a luz), então a sombra na tela conta como tela. Para cada pixel:
 * o quanto a cor dele aponta para a cor da tela (t = 1 é a própria cor, 0 é cinza, negativo é a
 * cor oposta). A sensibilidade decide a partir de qual t o pixel sai por inteiro; a suavidade, a
 * largura da transição. O reflexo verde tira dos pixels que ficam a parte da cor que aponta para a
 * tela. Com a IA, o que não é pessoa sai também (suportes, bordas da tela, amassados).
 */
using SkiaSharp;

namespace Cabine.Core.Efeitos;

/// <summary>O chroma key da tela verde.</summary>
public static class ChromaKey
{
    /// <summary>Ajustes usados quando o efeito não traz os seus.</summary>
    internal static readonly OpcoesTelaVerde Padrao = new(CorTelaVerde.Verde, null, 50, 30, true, false);

    private static readonly SKColor Verde = new(0, 177, 64);
    private static readonly SKColor Azul = new(0, 71, 187);
    /// <summary>Fundo da prévia quando o evento ainda não tem a imagem do novo fundo.</summary>
    private static readonly SKColor FundoNeutro = new(128, 128, 128);

    /// <summary>
    /// A cor serve de tela? Falso para cor fraca (escura) ou cinza, e para texto que não é cor.
    /// </summary>
    public static bool CorDeTela(string? cor) =>
        SKColor.TryParse(cor, out var c)
        && Math.Max(c.Red, Math.Max(c.Green, c.Blue)) >= 60
        && Math.Max(c.Red, Math.Max(c.Green, c.Blue)) - Math.Min(c.Red, Math.Min(c.Green, c.Blue)) >= 40;

    /// <summary>
    /// A cor ("#RRGGBB") no ponto da foto dado em frações (0–1) da largura e da altura; média de
    /// uma pequena área, para um pixel de ruído não decidir.
    /// </summary>
    public static string CorDoPonto(SKBitmap foto, double x, double y)
    {
        int cx = (int)Math.Round(Math.Clamp(x, 0, 1) * (foto.Width - 1));
        int cy = (int)Math.Round(Math.Clamp(y, 0, 1) * (foto.Height - 1));
        int r = 0, g = 0, b = 0, n = 0;
        for (int py = Math.Max(0, cy - 2); py <= Math.Min(foto.Height - 1, cy + 2); py++)
            for (int px = Math.Max(0, cx - 2); px <= Math.Min(foto.Width - 1, cx + 2); px++)
            {
                var c = foto.GetPixel(px, py);
                r += c.Red; g += c.Green; b += c.Blue; n++;
            }
        return $"#{r / n:X2}{g / n:X2}{b / n:X2}";
    }

    /// <summary>
    /// Prévia da tela verde na foto já reduzida: com a imagem do fundo, ou um cinza neutro sem
    /// ela. <paramref name="nenhumaCor"/> diz que a cor da tela não apareceu na foto.
    /// </summary>
    public static SKBitmap Previa(SKBitmap foto, string? imagemFundo, OpcoesTelaVerde ajustes, SegmentadorPessoas? ia,
        out bool nenhumaCor)
    {
        SKBitmap fundo;
        if (imagemFundo is not null && File.Exists(imagemFundo))
        {
            fundo = ProcessadorFoto.AbrirFundo(imagemFundo, foto.Width, foto.Height);
        }
        else
        {
            fundo = new SKBitmap(new SKImageInfo(foto.Width, foto.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
            fundo.Erase(FundoNeutro);
        }
        using (fundo)
        using (var rgba = ProcessadorFoto.CopiaRgba(foto))
            return Aplicar(rgba, fundo, ajustes, ia, out nenhumaCor);
    }

    /// <summary>
    /// A foto (RGBA) com a tela trocada pelo fundo (RGBA, mesmo tamanho). Com <paramref name="ia"/>,
    /// só as pessoas ficam.
    /// </summary>
    internal static SKBitmap Aplicar(SKBitmap foto, SKBitmap fundo, OpcoesTelaVerde ajustes, SegmentadorPessoas? ia,
        out bool nenhumaCor)
    {
        var chave = CorDaChave(ajustes);
        var (kb, kr) = Croma(chave.Red, chave.Green, chave.Blue);
        double tamanho = Math.Max(1, Math.Sqrt(kb * kb + kr * kr));
        double ub = kb / tamanho, ur = kr / tamanho;
        // Sensitivity 0 removes only the key colour itself; 100 removes anything leaning towards it.
        double alto = 1 - 0.009 * Math.Clamp(ajustes.Sensibilidade, 0, 100);
        double baixo = alto - (0.05 + 0.003 * Math.Clamp(ajustes.Suavidade, 0, 100));
        var mascara = ia?.Mascara(foto);

        var resultado = ProcessadorFoto.CopiaRgba(fundo);
        var f = foto.GetPixelSpan();
        var r = resultado.GetPixelSpan();
        long tela = 0;
        for (int i = 0, j = 0; i < f.Length; i += 4, j++)
        {
            int pr = f[i], pg = f[i + 1], pb = f[i + 2];
            var (cb, cr) = Croma(pr, pg, pb);
            double p = cb * ub + cr * ur;
            double q = Math.Abs(cb * ur - cr * ub);
            double t = (p - q) / tamanho;
            if (t >= alto) tela++;
            double alfa = Math.Clamp((alto - t) / (alto - baixo), 0, 1);
            if (mascara is not null) alfa *= mascara[j] / 255.0;
            if (alfa <= 0) continue;
            if (ajustes.TirarReflexo && p > 0)
            {
                // Removes the part of the colour that points at the screen colour, keeping the light.
                double y = 0.299 * pr + 0.587 * pg + 0.114 * pb;
                double nb = cb - p * ub, nr = cr - p * ur;
                pr = Byte(y + 1.402 * nr);
                pg = Byte(y - 0.344136 * nb - 0.714136 * nr);
                pb = Byte(y + 1.772 * nb);
            }
            r[i] = (byte)Math.Round(pr * alfa + r[i] * (1 - alfa));
            r[i + 1] = (byte)Math.Round(pg * alfa + r[i + 1] * (1 - alfa));
            r[i + 2] = (byte)Math.Round(pb * alfa + r[i + 2] * (1 - alfa));
        }
        // Less than 1% of the photo in the screen colour: the screen is not in this photo.
        nenhumaCor = tela < f.Length / 4 / 100;
        return resultado;
    }

    private static SKColor CorDaChave(OpcoesTelaVerde ajustes) => ajustes.Cor switch
    {
        CorTelaVerde.Azul => Azul,
        CorTelaVerde.ChavePersonalizada when SKColor.TryParse(ajustes.CorEscolhida, out var c) => c,
        _ => Verde,
    };

    private static (double Cb, double Cr) Croma(int r, int g, int b) =>
        (-0.168736 * r - 0.331264 * g + 0.5 * b, 0.5 * r - 0.418688 * g - 0.081312 * b);

    private static int Byte(double v) => (int)Math.Clamp(Math.Round(v), 0, 255);
}
