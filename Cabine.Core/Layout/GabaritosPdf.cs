/* Os gabaritos que o operador exporta para quem desenha a arte: um PDF em tamanho real com as
   medidas de cada formato de papel, e um ZIP com um PNG por modelo pronto (os espaços das fotos
   já transparentes, contornados) e um texto com as medidas de cada espaço. */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Gabaritos com as medidas da arte.</summary>
public static class GabaritosPdf
{
    private const int Dpi = 300;
    /// <summary>Margem de segurança: 3 mm a 300 dpi.</summary>
    private const int Margem = 35;
    private static readonly SKColor Tinta = new(0x22, 0x2A, 0x44);
    private static readonly SKColor Destaque = new(0xC2, 0x5E, 0x0A);

    /// <summary>Nome sugerido para o ZIP dos gabaritos (de todos os formatos ou só de um).</summary>
    public static string NomeZip(FormatoArte? formato) =>
        formato is { } f ? $"Gabaritos dos modelos - {Formatos.Nome(f)}.zip" : "Gabaritos dos modelos.zip";

    /// <summary>O PDF com uma página em tamanho real por formato de papel, com as medidas.</summary>
    public static void Gerar(Stream destino)
    {
        using var documento = SKDocument.CreatePdf(destino, new SKDocumentPdfMetadata
        {
            Title = "Gabarito com as medidas",
            RasterDpi = Dpi,
        });
        foreach (FormatoArte formato in Enum.GetValues<FormatoArte>())
        {
            var (largura, altura) = Formatos.Tamanho(formato);
            // Página em pontos (72 por polegada); o desenho é feito em pixels de 300 dpi.
            SKCanvas canvas = documento.BeginPage(largura * 72f / Dpi, altura * 72f / Dpi);
            canvas.Scale(72f / Dpi);
            DesenharMedidas(canvas, formato, largura, altura);
            documento.EndPage();
        }
        documento.Close();
    }

    /// <summary>
    /// O ZIP com o gabarito PNG de cada modelo pronto (só os do formato, se dado) e o arquivo
    /// "medidas.txt" com a posição e o tamanho de cada espaço de foto.
    /// </summary>
    public static void GerarZip(Stream destino, FormatoArte? formato)
    {
        using var zip = new ZipArchive(destino, ZipArchiveMode.Create, leaveOpen: true);
        var medidas = new StringBuilder();
        medidas.AppendLine("Medidas dos modelos (pixels a 300 dpi; x e y a partir do canto de cima à esquerda).");
        string pastaTemporaria = Path.Combine(Path.GetTempPath(), "gabaritos-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var (nome, formatoModelo) in ModelosLayout.Lista.Where(m => formato is null || m.formato == formato))
            {
                // O modelo é criado numa pasta temporária: o fundo dele não entra no gabarito.
                ProjetoLayout projeto = ModelosLayout.Criar(nome, "Nome do evento", "Data", pastaTemporaria);
                var (largura, altura) = projeto.Tamanho;
                medidas.AppendLine();
                medidas.AppendLine($"{nome} ({Formatos.Nome(formatoModelo)}, {largura} x {altura} px)");
                int numero = 1;
                foreach (ElementoLayout foto in projeto.Elementos.Where(e => e.Tipo == TipoElemento.Foto))
                {
                    medidas.AppendLine(string.Create(CultureInfo.InvariantCulture,
                        $"  Foto {numero++}: x {foto.X}, y {foto.Y}, {foto.Largura} x {foto.Altura} px ({Cm(foto.Largura)} x {Cm(foto.Altura)} cm)"));
                }
                using SKBitmap gabarito = DesenharModelo(projeto);
                var entrada = zip.CreateEntry(nome.Replace("·", "-") + ".png", CompressionLevel.Optimal);
                using var saida = entrada.Open();
                saida.Write(Imagens.ParaPng(gabarito));
            }
        }
        finally
        {
            try { if (Directory.Exists(pastaTemporaria)) Directory.Delete(pastaTemporaria, true); }
            catch (IOException) { }
        }
        var texto = zip.CreateEntry("medidas.txt", CompressionLevel.Optimal);
        using var escrita = new StreamWriter(texto.Open(), new UTF8Encoding(true));
        escrita.Write(medidas.ToString());
    }

    /// <summary>Borda da folha, margem de segurança, cotas de largura e altura e o texto do formato.</summary>
    private static void DesenharMedidas(SKCanvas canvas, FormatoArte formato, int largura, int altura)
    {
        using var linha = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3, Color = Tinta };
        canvas.DrawRect(1.5f, 1.5f, largura - 3, altura - 3, linha);
        using var tracejado = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3, Color = Destaque,
            PathEffect = SKPathEffect.CreateDash([18, 12], 0),
        };
        canvas.DrawRect(Margem, Margem, largura - 2 * Margem, altura - 2 * Margem, tracejado);
        // Centro da folha.
        canvas.DrawLine(largura / 2f - 40, altura / 2f, largura / 2f + 40, altura / 2f, linha);
        canvas.DrawLine(largura / 2f, altura / 2f - 40, largura / 2f, altura / 2f + 40, linha);

        using var fonte = new SKFont(SKTypeface.Default, 34);
        using var tinta = new SKPaint { IsAntialias = true, Color = Tinta };
        // Cota da largura, embaixo da margem de cima.
        float yCota = Margem + 70;
        Cota(canvas, linha, new SKPoint(Margem, yCota), new SKPoint(largura - Margem, yCota));
        canvas.DrawText($"{Cm(largura)} cm · {largura} px", largura / 2f, yCota - 14, SKTextAlign.Center, fonte, tinta);
        // Cota da altura, ao lado da margem da esquerda, com o texto em pé.
        float xCota = Margem + 70;
        Cota(canvas, linha, new SKPoint(xCota, Margem), new SKPoint(xCota, altura - Margem));
        canvas.Save();
        canvas.RotateDegrees(-90, xCota - 14, altura / 2f);
        canvas.DrawText($"{Cm(altura)} cm · {altura} px", xCota - 14, altura / 2f, SKTextAlign.Center, fonte, tinta);
        canvas.Restore();

        string[] linhas =
        [
            $"{Formatos.Nome(formato)} · {largura} x {altura} px · {Dpi} dpi",
            "Arte em PNG, com os espaços das fotos transparentes.",
            "Nada importante fora da linha tracejada (3 mm da borda).",
            .. Formatos.UsaCorteDuasPolegadas(formato)
                ? new[] { "Sai duas vezes na folha 10x15, cortada ao meio." }
                : [],
        ];
        float largTexto = largura - 2 * (Margem + 110);
        float y = altura / 2f + 90;
        foreach (string texto in linhas)
        {
            fonte.Size = 34;
            float medida = fonte.MeasureText(texto);
            if (medida > largTexto) fonte.Size *= largTexto / medida;
            canvas.DrawText(texto, largura / 2f + 35, y, SKTextAlign.Center, fonte, tinta);
            y += 52;
        }
    }

    /// <summary>Linha de cota com os traços das pontas.</summary>
    private static void Cota(SKCanvas canvas, SKPaint linha, SKPoint de, SKPoint ate)
    {
        canvas.DrawLine(de, ate, linha);
        bool deitada = de.Y == ate.Y;
        foreach (SKPoint p in new[] { de, ate })
        {
            if (deitada) canvas.DrawLine(p.X, p.Y - 18, p.X, p.Y + 18, linha);
            else canvas.DrawLine(p.X - 18, p.Y, p.X + 18, p.Y, linha);
        }
    }

    /// <summary>O modelo em cinza claro, com os espaços das fotos transparentes e contornados por fora.</summary>
    private static SKBitmap DesenharModelo(ProjetoLayout projeto)
    {
        var (largura, altura) = projeto.Tamanho;
        var bitmap = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(new SKColor(0xE9, 0xEB, 0xEF));
        using var contorno = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3, Color = Destaque,
            PathEffect = SKPathEffect.CreateDash([18, 12], 0),
        };
        using var fonte = new SKFont(SKTypeface.Default, 30);
        using var tinta = new SKPaint { IsAntialias = true, Color = Tinta };
        foreach (ElementoLayout e in projeto.Elementos)
        {
            var area = new SKRect((float)e.X, (float)e.Y, (float)(e.X + e.Largura), (float)(e.Y + e.Altura));
            if (e.Tipo == TipoElemento.Foto)
            {
                canvas.DrawRect(SKRect.Inflate(area, 3, 3), contorno);
                using var apagar = new SKPaint { BlendMode = SKBlendMode.Clear };
                canvas.DrawRect(area, apagar);
            }
            else if (e.Tipo == TipoElemento.Texto)
            {
                canvas.DrawRect(area, contorno);
                canvas.DrawText(e.Texto, area.MidX, area.MidY + fonte.Size / 3, SKTextAlign.Center, fonte, tinta);
            }
        }
        return bitmap;
    }

    private static string Cm(double pixels) => (pixels * 2.54 / Dpi).ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
}
