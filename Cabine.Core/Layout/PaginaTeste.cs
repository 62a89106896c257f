/* A página de teste da impressora, no tamanho do formato a 300 dpi: molduras a 1, 2 e 3 mm da
   borda (para ver quanto a impressora corta), réguas em centímetros, círculo e cruz no centro
   (proporção e alinhamento), barras de cor, escala de cinza e uma foto de exemplo para a pele.
   A tirinha sai duas vezes lado a lado, como a folha montada, para conferir o corte no meio. */
using System.Globalization;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Página de teste da impressora.</summary>
public static class PaginaTeste
{
    private const float PxPorMm = 300f / 25.4f;

    /// <summary>
    /// A página de teste do formato, como a impressora recebe a folha: 10x15 deitada, polaroid em
    /// pé, ou duas tirinhas lado a lado.
    /// </summary>
    public static SKBitmap Gerar(FormatoArte formato)
    {
        SKBitmap pagina = Desenhar(formato);
        if (!Formatos.UsaCorteDuasPolegadas(formato)) return pagina;
        using (pagina)
        {
            var folha = new SKBitmap(new SKImageInfo(pagina.Width * 2, pagina.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(folha);
            canvas.DrawBitmap(pagina, 0, 0);
            canvas.DrawBitmap(pagina, pagina.Width, 0);
            return folha;
        }
    }

    /// <summary>A página no tamanho da arte do formato.</summary>
    private static SKBitmap Desenhar(FormatoArte formato)
    {
        var (largura, altura) = Formatos.Tamanho(formato);
        var pagina = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(pagina);
        canvas.Clear(SKColors.White);
        using var linha = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3, Color = SKColors.Black };
        using var tinta = new SKPaint { IsAntialias = true, Color = SKColors.Black };
        using var fonte = new SKFont(SKTypeface.Default, 26);

        // Borda e molduras a 1, 2 e 3 mm: a primeira inteira que aparece mostra o corte.
        canvas.DrawRect(1.5f, 1.5f, largura - 3, altura - 3, linha);
        SKColor[] coresMoldura = [SKColors.Red, SKColors.Green, SKColors.Blue];
        for (int mm = 1; mm <= 3; mm++)
        {
            float d = mm * PxPorMm;
            linha.Color = coresMoldura[mm - 1];
            canvas.DrawRect(d, d, largura - 2 * d, altura - 2 * d, linha);
        }
        linha.Color = SKColors.Black;

        // Réguas de cm e mm na borda de cima e na da esquerda, por dentro das molduras.
        float inicio = 4 * PxPorMm;
        for (int mm = 0; inicio + mm * PxPorMm < largura - inicio; mm++)
        {
            float x = inicio + mm * PxPorMm, tamanho = mm % 10 == 0 ? 40 : mm % 5 == 0 ? 26 : 14;
            canvas.DrawLine(x, inicio, x, inicio + tamanho, linha);
            if (mm % 10 == 0 && mm > 0) canvas.DrawText((mm / 10).ToString(CultureInfo.InvariantCulture), x + 5, inicio + 66, SKTextAlign.Left, fonte, tinta);
        }
        for (int mm = 0; inicio + mm * PxPorMm < altura - inicio; mm++)
        {
            float y = inicio + mm * PxPorMm, tamanho = mm % 10 == 0 ? 40 : mm % 5 == 0 ? 26 : 14;
            canvas.DrawLine(inicio, y, inicio + tamanho, y, linha);
            if (mm % 10 == 0 && mm > 0) canvas.DrawText((mm / 10).ToString(CultureInfo.InvariantCulture), inicio + 48, y + 9, SKTextAlign.Left, fonte, tinta);
        }

        // A área útil, dentro das réguas, em duas partes: foto e cores (lado a lado na folha
        // deitada, uma sobre a outra na em pé).
        var util = new SKRect(inicio + 90, inicio + 90, largura - inicio - 30, altura - inicio - 30);
        bool deitada = largura > altura;
        SKRect cabecalho = new(util.Left, util.Top, util.Right, util.Top + 90);
        SKRect resto = new(util.Left, cabecalho.Bottom + 20, util.Right, util.Bottom);
        SKRect areaFoto = deitada
            ? new SKRect(resto.Left, resto.Top, resto.MidX - 15, resto.Bottom)
            : new SKRect(resto.Left, resto.Top, resto.Right, resto.Top + resto.Height * 0.42f);
        SKRect areaCores = deitada
            ? new SKRect(resto.MidX + 15, resto.Top, resto.Right, resto.Bottom)
            : new SKRect(resto.Left, areaFoto.Bottom + 30, resto.Right, resto.Bottom);

        // Cabeçalho: formato, tamanho e hora.
        fonte.Size = 44;
        fonte.Embolden = true;
        Escrever(canvas, "Página de teste · " + Formatos.Nome(formato), cabecalho.Left, cabecalho.Top + 44, cabecalho.Width, fonte, tinta);
        fonte.Size = 28;
        fonte.Embolden = false;
        Escrever(canvas, $"{largura} x {altura} px · 300 dpi · {DateTime.Now:dd/MM/yyyy HH:mm}", cabecalho.Left, cabecalho.Top + 84, cabecalho.Width, fonte, tinta);

        // Foto de exemplo (tons de pele) com um contorno fino.
        using (SKBitmap foto = FotosExemplo.Gerar(TipoExemplo.Estudio, 1, (int)areaFoto.Width, (int)areaFoto.Height))
        {
            canvas.DrawBitmap(foto, areaFoto.Left, areaFoto.Top);
        }
        linha.StrokeWidth = 2;
        canvas.DrawRect(areaFoto, linha);

        // Barras de cor, escala de cinza e círculo com cruz.
        SKColor[] cores = [SKColors.Cyan, SKColors.Magenta, SKColors.Yellow, SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Black, SKColors.White];
        float alturaFaixa = Math.Min(areaCores.Height * 0.2f, 140);
        float passo = areaCores.Width / cores.Length;
        using var cheio = new SKPaint();
        for (int i = 0; i < cores.Length; i++)
        {
            cheio.Color = cores[i];
            canvas.DrawRect(areaCores.Left + i * passo, areaCores.Top, passo, alturaFaixa, cheio);
        }
        canvas.DrawRect(areaCores.Left, areaCores.Top, areaCores.Width, alturaFaixa, linha);
        float topoCinza = areaCores.Top + alturaFaixa + 20;
        passo = areaCores.Width / 11;
        for (int i = 0; i <= 10; i++)
        {
            byte v = (byte)Math.Round(255 - i * 25.5);
            cheio.Color = new SKColor(v, v, v);
            canvas.DrawRect(areaCores.Left + i * passo, topoCinza, passo, alturaFaixa, cheio);
        }
        canvas.DrawRect(areaCores.Left, topoCinza, areaCores.Width, alturaFaixa, linha);
        // Degradê contínuo do preto ao branco.
        float topoDegrade = topoCinza + alturaFaixa + 20;
        cheio.Shader = SKShader.CreateLinearGradient(new SKPoint(areaCores.Left, 0), new SKPoint(areaCores.Right, 0),
            [SKColors.Black, SKColors.White], SKShaderTileMode.Clamp);
        canvas.DrawRect(areaCores.Left, topoDegrade, areaCores.Width, alturaFaixa * 0.5f, cheio);
        cheio.Shader = null;

        var sobra = new SKRect(areaCores.Left, topoDegrade + alturaFaixa * 0.5f + 20, areaCores.Right, areaCores.Bottom);
        float raio = Math.Min(sobra.Width, sobra.Height) / 2 - 10;
        if (raio > 20)
        {
            canvas.DrawCircle(sobra.MidX, sobra.MidY, raio, linha);
            canvas.DrawLine(sobra.MidX - raio, sobra.MidY, sobra.MidX + raio, sobra.MidY, linha);
            canvas.DrawLine(sobra.MidX, sobra.MidY - raio, sobra.MidX, sobra.MidY + raio, linha);
        }

        // Cruz no centro exato da folha.
        linha.Color = SKColors.Red;
        canvas.DrawLine(largura / 2f - 30, altura / 2f, largura / 2f + 30, altura / 2f, linha);
        canvas.DrawLine(largura / 2f, altura / 2f - 30, largura / 2f, altura / 2f + 30, linha);
        return pagina;
    }

    /// <summary>Escreve o texto reduzindo a letra se ele passar da largura.</summary>
    private static void Escrever(SKCanvas canvas, string texto, float x, float y, float largura, SKFont fonte, SKPaint tinta)
    {
        float tamanho = fonte.Size;
        float medida = fonte.MeasureText(texto);
        if (medida > largura) fonte.Size = tamanho * largura / medida;
        canvas.DrawText(texto, x, y, SKTextAlign.Left, fonte, tinta);
        fonte.Size = tamanho;
    }
}
