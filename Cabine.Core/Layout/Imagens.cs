/*
 * Opens, turns, shrinks and encodes the booth's images with SkiaSharp. Photos from the camera are
 * turned by the camera's rotation only (the screen shows them the same way, without their EXIF
 * orientation), and decoded already reduced when they are much larger than needed. JPEGs leave
 * with the sheet's physical density (dpi) written in their JFIF header, so the printer and other
 * programs read the right size. Every method returns a new bitmap that the caller disposes.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Abrir, girar, reduzir e gravar imagens.</summary>
public static class Imagens
{
    /// <summary>
    /// Abre a foto (JPEG, PNG…), gira <paramref name="rotacaoGraus"/> graus no sentido do relógio
    /// (a orientação EXIF fica de fora, como na tela) e reduz para o lado maior caber em <paramref name="maxLado"/>.
    /// Dados que não são imagem lançam <see cref="InvalidDataException"/>.
    /// </summary>
    public static SKBitmap AbrirFoto(byte[] foto, int maxLado, int rotacaoGraus)
    {
        using var codec = SKCodec.Create(new SKMemoryStream(foto))
            ?? throw new InvalidDataException("A foto não é uma imagem que dê para abrir.");
        var info = codec.Info;
        // Decodificar já reduzido (JPEG em 1/2, 1/4, 1/8) quando a foto é bem maior que o pedido.
        int maior = Math.Max(info.Width, info.Height);
        if (maxLado > 0 && maior > maxLado)
        {
            var reduzido = codec.GetScaledDimensions((float)maxLado / maior);
            if (reduzido.Width > 0 && reduzido.Height > 0 && Math.Max(reduzido.Width, reduzido.Height) >= maxLado)
                info = info.WithSize(reduzido.Width, reduzido.Height);
        }
        info = info.WithColorType(SKColorType.Rgba8888).WithAlphaType(SKAlphaType.Premul);
        var bitmap = new SKBitmap(info);
        var resultado = codec.GetPixels(info, bitmap.GetPixels());
        if (resultado is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            bitmap.Dispose();
            throw new InvalidDataException("A foto não pôde ser lida (" + resultado + ").");
        }

        var girado = Girar(bitmap, rotacaoGraus);
        bitmap.Dispose();
        if (maxLado <= 0 || Math.Max(girado.Width, girado.Height) <= maxLado) return girado;
        var final = Reduzir(girado, maxLado);
        girado.Dispose();
        return final;
    }

    /// <summary>Abre a imagem do arquivo; nulo se ele não existe ou não é uma imagem.</summary>
    public static SKBitmap? AbrirArquivo(string caminho)
    {
        try
        {
            if (!File.Exists(caminho)) return null;
            using var codec = SKCodec.Create(caminho);
            if (codec == null) return null;
            var info = codec.Info.WithColorType(SKColorType.Rgba8888).WithAlphaType(SKAlphaType.Premul);
            var bitmap = new SKBitmap(info);
            var resultado = codec.GetPixels(info, bitmap.GetPixels());
            if (resultado is SKCodecResult.Success or SKCodecResult.IncompleteInput) return bitmap;
            bitmap.Dispose();
            return null;
        }
        catch (Exception ex)
        {
            Infra.Log.Aviso("Não foi possível abrir a imagem " + caminho + ".", ex);
            return null;
        }
    }

    /// <summary>
    /// Miniatura (JPEG) de um arquivo com o lado maior em <paramref name="lado"/>: a própria imagem,
    /// ou a imagem de mesmo nome ao lado de um vídeo; sem imagem, um quadro escuro com o sinal de
    /// tocar. Nulo se o arquivo não existe.
    /// </summary>
    public static byte[]? CarregarMiniatura(string caminho, int lado)
    {
        if (!File.Exists(caminho)) return null;
        var candidatos = new[] { caminho }.Concat(new[] { ".jpg", ".jpeg", ".png", ".webp" }
            .Select(extensao => Path.ChangeExtension(caminho, extensao)));
        foreach (var candidato in candidatos)
        {
            using var imagem = File.Exists(candidato) ? AbrirArquivoSemAviso(candidato) : null;
            if (imagem == null) continue;
            using var menor = Reduzir(imagem, lado);
            return ParaJpeg(menor, 85, 96);
        }

        // Vídeo sem imagem ao lado: um quadro 16:9 com o triângulo de tocar.
        int largura = Math.Max(1, lado), altura = Math.Max(1, lado * 9 / 16);
        using var quadro = new SKBitmap(largura, altura);
        using (var canvas = new SKCanvas(quadro))
        {
            canvas.Clear(new SKColor(0x1B, 0x23, 0x50));
            float r = altura * 0.25f, cx = largura / 2f, cy = altura / 2f;
            using var caminhoTocar = new SKPath();
            caminhoTocar.MoveTo(cx - r * 0.6f, cy - r);
            caminhoTocar.LineTo(cx + r, cy);
            caminhoTocar.LineTo(cx - r * 0.6f, cy + r);
            caminhoTocar.Close();
            using var tinta = new SKPaint { Color = SKColors.White, IsAntialias = true };
            canvas.DrawPath(caminhoTocar, tinta);
        }
        return ParaJpeg(quadro, 85, 96);
    }

    /// <summary>A imagem em JPEG, com a densidade <paramref name="dpi"/> gravada no cabeçalho.</summary>
    public static byte[] ParaJpeg(this SKBitmap bitmap, int qualidade, int dpi)
    {
        // O JPEG não tem transparência: o que for transparente sai branco, não preto.
        using var opaco = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(opaco))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(bitmap, 0, 0);
        }
        using var dados = opaco.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(qualidade, 1, 100));
        return ComDensidade(dados.ToArray(), dpi);
    }

    /// <summary>A imagem em PNG, com a transparência.</summary>
    public static byte[] ParaPng(SKBitmap bitmap)
    {
        using var dados = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return dados.ToArray();
    }

    /// <summary>Uma cópia girada em 0, 90, 180 ou 270 graus no sentido do relógio (outros valores viram o múltiplo de 90 mais perto).</summary>
    public static SKBitmap Girar(SKBitmap bitmap, int graus)
    {
        int quartos = (int)Math.Round(graus / 90.0);
        quartos = ((quartos % 4) + 4) % 4;
        bool deitado = quartos % 2 == 1;
        var saida = new SKBitmap(new SKImageInfo(deitado ? bitmap.Height : bitmap.Width,
            deitado ? bitmap.Width : bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(saida);
        canvas.Clear(SKColors.Transparent);
        canvas.Translate(saida.Width / 2f, saida.Height / 2f);
        canvas.RotateDegrees(quartos * 90);
        canvas.Translate(-bitmap.Width / 2f, -bitmap.Height / 2f);
        canvas.DrawBitmap(bitmap, 0, 0);
        return saida;
    }

    /// <summary>Uma cópia com o lado maior em no máximo <paramref name="lado"/> pixels (nunca aumenta).</summary>
    public static SKBitmap Reduzir(SKBitmap bitmap, int lado)
    {
        int maior = Math.Max(bitmap.Width, bitmap.Height);
        double escala = lado > 0 && maior > lado ? (double)lado / maior : 1;
        int largura = Math.Max(1, (int)Math.Round(bitmap.Width * escala));
        int altura = Math.Max(1, (int)Math.Round(bitmap.Height * escala));
        var saida = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        bitmap.ScalePixels(saida, new SKSamplingOptions(SKCubicResampler.Mitchell));
        return saida;
    }

    private static SKBitmap? AbrirArquivoSemAviso(string caminho)
    {
        try
        {
            using var codec = SKCodec.Create(caminho);
            return codec == null ? null : SKBitmap.Decode(codec);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Grava a densidade no cabeçalho JFIF (APP0) do JPEG: unidade em polegadas e o mesmo valor
    /// nos dois eixos. Sem o cabeçalho JFIF logo depois do início, um é inserido.
    /// </summary>
    private static byte[] ComDensidade(byte[] jpeg, int dpi)
    {
        if (dpi <= 0 || jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return jpeg;
        ushort valor = (ushort)Math.Min(dpi, ushort.MaxValue);
        bool temJfif = jpeg.Length > 18 && jpeg[2] == 0xFF && jpeg[3] == 0xE0
            && jpeg[6] == 'J' && jpeg[7] == 'F' && jpeg[8] == 'I' && jpeg[9] == 'F' && jpeg[10] == 0;
        if (temJfif)
        {
            jpeg[13] = 1;
            jpeg[14] = (byte)(valor >> 8); jpeg[15] = (byte)valor;
            jpeg[16] = (byte)(valor >> 8); jpeg[17] = (byte)valor;
            return jpeg;
        }
        byte[] app0 =
        [
            0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00, 0x01, 0x01, 0x01,
            (byte)(valor >> 8), (byte)valor, (byte)(valor >> 8), (byte)valor, 0x00, 0x00,
        ];
        var saida = new byte[jpeg.Length + app0.Length];
        saida[0] = 0xFF; saida[1] = 0xD8;
        app0.CopyTo(saida, 2);
        Array.Copy(jpeg, 2, saida, 2 + app0.Length, jpeg.Length - 2);
        return saida;
    }
}
