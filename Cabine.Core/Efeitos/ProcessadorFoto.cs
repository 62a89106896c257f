/*
 * Aplica à foto os efeitos do evento, nesta ordem: o fundo (tela verde pela cor; troca, desfoque
 * ou preto e branco pelo recorte de pessoas da IA), a pele suave e o efeito artístico. Devolve
 * sempre um bitmap novo, do mesmo tamanho, que quem chamou descarta. Sem a IA, ou sem a imagem do
 * novo fundo, o fundo fica como veio e os demais efeitos seguem.
 * Os pixels são trabalhados em RGBA 8 bits, opacos.
 */
using SkiaSharp;

namespace Cabine.Core.Efeitos;

/// <summary>Aplica os efeitos a uma foto.</summary>
public static class ProcessadorFoto
{
    /// <summary>
    /// A foto com os efeitos. <paramref name="ia"/> é o recorte de pessoas; sem ele, os efeitos
    /// de fundo que dependem da IA ficam de fora.
    /// </summary>
    public static SKBitmap Processar(SKBitmap foto, OpcoesEfeitos efeitos, SegmentadorPessoas? ia)
    {
        var resultado = CopiaRgba(foto);
        try
        {
            AplicarFundo(ref resultado, efeitos, ia);
            if (efeitos.PeleSuave) SuavizarPele(resultado);
            EfeitosArtisticos.Aplicar(resultado, EfeitosArtisticos.Valido(efeitos.Artistico));
            return resultado;
        }
        catch
        {
            resultado.Dispose();
            throw;
        }
    }

    private static void AplicarFundo(ref SKBitmap foto, OpcoesEfeitos efeitos, SegmentadorPessoas? ia)
    {
        var imagem = efeitos.ImagemFundo is { } caminho && File.Exists(caminho) ? caminho : null;
        SKBitmap? novo = null;
        switch (efeitos.Fundo)
        {
            case ModoFundo.TelaVerde when imagem is not null:
            {
                var ajustes = efeitos.TelaVerde ?? ChromaKey.Padrao;
                using var fundo = AbrirFundo(imagem, foto.Width, foto.Height);
                novo = ChromaKey.Aplicar(foto, fundo, ajustes, ajustes.LimparComIa ? ia : null, out _);
                break;
            }
            case ModoFundo.Imagem when imagem is not null && ia is not null:
            {
                using var fundo = AbrirFundo(imagem, foto.Width, foto.Height);
                novo = PessoasSobre(foto, fundo, ia);
                break;
            }
            case ModoFundo.Desfocar when ia is not null:
            {
                using var fundo = Desfocado(foto, Math.Max(foto.Width, foto.Height) / 90f);
                novo = PessoasSobre(foto, fundo, ia);
                break;
            }
            case ModoFundo.PretoEBranco when ia is not null:
            {
                using var fundo = CopiaRgba(foto);
                var px = fundo.GetPixelSpan();
                for (int i = 0; i < px.Length; i += 4) px[i] = px[i + 1] = px[i + 2] = Luz(px[i], px[i + 1], px[i + 2]);
                novo = PessoasSobre(foto, fundo, ia);
                break;
            }
        }
        if (novo is null) return;
        foto.Dispose();
        foto = novo;
    }

    /// <summary>As pessoas da foto (pela máscara da IA) em cima do fundo, que tem o tamanho da foto.</summary>
    private static SKBitmap PessoasSobre(SKBitmap foto, SKBitmap fundo, SegmentadorPessoas ia)
    {
        var mascara = ia.Mascara(foto);
        var resultado = CopiaRgba(fundo);
        var f = foto.GetPixelSpan();
        var r = resultado.GetPixelSpan();
        for (int j = 0, i = 0; j < mascara.Length; j++, i += 4)
        {
            int a = mascara[j];
            for (int c = 0; c < 3; c++) r[i + c] = (byte)((f[i + c] * a + r[i + c] * (255 - a) + 127) / 255);
        }
        return resultado;
    }

    /// <summary>
    /// Suaviza a pele: mistura cada pixel com cor de pele com a versão desfocada, menos onde o
    /// pixel difere muito dela (olhos, boca, contornos ficam nítidos).
    /// </summary>
    private static void SuavizarPele(SKBitmap foto)
    {
        using var borrado = Desfocado(foto, Math.Max(1.5f, Math.Min(foto.Width, foto.Height) / 250f));
        var px = foto.GetPixelSpan();
        var b = borrado.GetPixelSpan();
        for (int i = 0; i < px.Length; i += 4)
        {
            int r = px[i], g = px[i + 1], bl = px[i + 2];
            // Skin test in YCbCr (the usual Cb 77–127, Cr 133–173 box).
            double cb = 128 - 0.168736 * r - 0.331264 * g + 0.5 * bl;
            double cr = 128 + 0.5 * r - 0.418688 * g - 0.081312 * bl;
            if (cb < 77 || cb > 127 || cr < 133 || cr > 173) continue;
            int dif = Math.Max(Math.Abs(r - b[i]), Math.Max(Math.Abs(g - b[i + 1]), Math.Abs(bl - b[i + 2])));
            double peso = 0.8 * Math.Clamp(1 - dif / 60.0, 0, 1);
            for (int c = 0; c < 3; c++) px[i + c] = (byte)Math.Round(px[i + c] + (b[i + c] - px[i + c]) * peso);
        }
    }

    /// <summary>Luminância (0–255) de um pixel.</summary>
    internal static byte Luz(int r, int g, int b) => (byte)((r * 299 + g * 587 + b * 114 + 500) / 1000);

    /// <summary>Cópia em RGBA 8 bits opaca, no tamanho dado (ou no da origem), esticada para caber.</summary>
    internal static SKBitmap CopiaRgba(SKBitmap origem, int largura = 0, int altura = 0)
    {
        var copia = new SKBitmap(new SKImageInfo(largura > 0 ? largura : origem.Width, altura > 0 ? altura : origem.Height,
            SKColorType.Rgba8888, SKAlphaType.Premul));
        using var tela = new SKCanvas(copia);
        tela.Clear(SKColors.Black);
        using var imagem = SKImage.FromBitmap(origem);
        tela.DrawImage(imagem, new SKRect(0, 0, copia.Width, copia.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        return copia;
    }

    /// <summary>A foto desfocada (gaussiano com o raio dado), bordas sem escurecer.</summary>
    internal static SKBitmap Desfocado(SKBitmap origem, float sigma)
    {
        var copia = new SKBitmap(new SKImageInfo(origem.Width, origem.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var tela = new SKCanvas(copia);
        using var pincel = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) };
        tela.DrawBitmap(origem, 0, 0, pincel);
        return copia;
    }

    /// <summary>A imagem do novo fundo, na versão da orientação da foto, cobrindo o tamanho dado (corta as sobras, centralizada).</summary>
    internal static SKBitmap AbrirFundo(string caminho, int largura, int altura)
    {
        using var imagem = SKBitmap.Decode(BibliotecaFundos.VersaoParaFoto(caminho, largura, altura)) ?? throw new InvalidDataException("Imagem de fundo ilegível: " + caminho);
        var escala = Math.Max((float)largura / imagem.Width, (float)altura / imagem.Height);
        float l = largura / escala, a = altura / escala;
        var corte = SKRect.Create((imagem.Width - l) / 2, (imagem.Height - a) / 2, l, a);
        var fundo = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var tela = new SKCanvas(fundo);
        tela.Clear(SKColors.Black);
        using var origem = SKImage.FromBitmap(imagem);
        tela.DrawImage(origem, corte, new SKRect(0, 0, largura, altura), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        return fundo;
    }
}
