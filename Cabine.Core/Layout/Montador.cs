/*
 * Assembles the print sheet of a session: each photo goes under the art into its slot, filling it
 * without distortion (the art's own adjust of zoom and shift decides the crop), mirrored when the
 * event asks, with the event's colour filter; the art goes over them, and the QR codes over
 * everything, opaque and straight, with the session's links. A QR whose link is missing leaves its
 * area empty or writes the piece's "no link" text there. A strip art is put twice, side by side,
 * on the 10x15 page that the printer cuts in two; RecortarUmaCopia takes one of them back for the
 * digital copy.
 */
using Cabine.Core.Compartilhar;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Monta a folha: fotos nos espaços, a arte por cima, os QR codes por cima de tudo.</summary>
public static class Montador
{
    /// <summary>
    /// A folha montada (o chamador descarta). <paramref name="fotos"/>[n − 1] entra nos espaços da
    /// pose n; <paramref name="qr"/> nulo deixa os QR codes de fora.
    /// </summary>
    public static SKBitmap Montar(LayoutFolha layout, SKBitmap arte, IReadOnlyList<SKBitmap> fotos, bool espelhar,
        AjusteFoto ajuste, FiltroFoto filtro, ConteudoQr? qr)
    {
        // As áreas do layout estão em pixels da arte; uma arte gravada em outro tamanho leva a escala.
        float ex = layout.Largura > 0 ? (float)arte.Width / layout.Largura : 1;
        float ey = layout.Altura > 0 ? (float)arte.Height / layout.Altura : 1;
        var copia = new SKBitmap(new SKImageInfo(arte.Width, arte.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        try
        {
            using var canvas = new SKCanvas(copia);
            canvas.Clear(SKColors.White);
            var filtradas = new Dictionary<int, SKBitmap>();
            try
            {
                foreach (var espaco in layout.Fotos)
                {
                    int indice = espaco.NumeroFoto - 1;
                    if (indice < 0 || indice >= fotos.Count) continue;
                    if (!filtradas.TryGetValue(indice, out var foto))
                        filtradas[indice] = foto = FiltrosFoto.Aplicar(fotos[indice], filtro);
                    var area = espaco.Area;
                    RenderizadorLayout.DesenharCobrindo(canvas, foto,
                        SKRect.Create(area.X * ex, area.Y * ey, area.Largura * ex, area.Altura * ey), espelhar, ajuste);
                }
            }
            finally
            {
                foreach (var foto in filtradas.Values) foto.Dispose();
            }

            canvas.DrawBitmap(arte, 0, 0);

            if (qr != null)
            {
                canvas.Save();
                canvas.Scale(ex, ey);
                foreach (var codigo in layout.Qrs)
                    DesenharQr(canvas, codigo.Elemento, qr.Link(codigo.Elemento.Destino), qr.PastaRecursos);
                canvas.Restore();
            }
        }
        catch
        {
            copia.Dispose();
            throw;
        }

        if (!Formatos.UsaCorteDuasPolegadas(layout.Formato))
            return copia;

        // Tirinha: duas cópias lado a lado na folha 10x15.
        var folha = new SKBitmap(new SKImageInfo(copia.Width * 2, copia.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(folha))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(copia, 0, 0);
            canvas.DrawBitmap(copia, copia.Width, 0);
        }
        copia.Dispose();
        return folha;
    }

    /// <summary>
    /// Uma cópia só da arte montada, para a foto digital: na tirinha, a metade da esquerda da
    /// folha; nos outros formatos, a folha inteira.
    /// </summary>
    public static SKBitmap RecortarUmaCopia(SKBitmap folha, LayoutFolha layout)
    {
        if (!Formatos.UsaCorteDuasPolegadas(layout.Formato) || folha.Width < 2)
            return folha.Copy();
        var metade = new SKBitmap(new SKImageInfo(folha.Width / 2, folha.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(metade);
        canvas.DrawBitmap(folha, 0, 0);
        return metade;
    }

    /// <summary>
    /// O QR na caixa da peça (quadrado, do lado da largura), com as cores e a margem dela, e o
    /// texto embaixo; sem link, o texto de "sem link" no lugar, ou nada.
    /// </summary>
    private static void DesenharQr(SKCanvas canvas, ElementoLayout e, string? link, string pasta)
    {
        var caixa = SKRect.Create((float)e.X, (float)e.Y, (float)e.Largura, (float)e.Altura);
        if (link == null)
        {
            RenderizadorLayout.DesenharTexto(canvas, e, e.TextoSemLink, caixa, pasta);
            return;
        }

        bool[,] modulos = Modulos(link);
        int n = modulos.GetLength(0);
        int margem = Math.Max(0, e.MargemQr);
        float lado = Math.Min(caixa.Width, caixa.Height);
        var quadrado = SKRect.Create(caixa.MidX - lado / 2, caixa.Top, lado, lado);
        float modulo = lado / (n + 2 * margem);
        using (var fundo = new SKPaint { Color = RenderizadorLayout.Cor(e.CorFundoQr, SKColors.White).WithAlpha(255) })
            canvas.DrawRect(quadrado, fundo);
        using (var tinta = new SKPaint { Color = RenderizadorLayout.Cor(e.CorQuadradinhos, SKColors.Black).WithAlpha(255) })
        {
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (modulos[y, x])
                    {
                        // Cada quadradinho vai até o começo do próximo, sem fresta entre eles.
                        float l = quadrado.Left + (margem + x) * modulo, t = quadrado.Top + (margem + y) * modulo;
                        canvas.DrawRect(new SKRect(l, t, quadrado.Left + (margem + x + 1) * modulo,
                            quadrado.Top + (margem + y + 1) * modulo), tinta);
                    }
        }

        if (!string.IsNullOrWhiteSpace(e.Texto))
        {
            float alturaTexto = (float)Math.Max(e.TamanhoFonte * 1.3 * (e.Texto.Count(c => c == '\n') + 1), 1);
            RenderizadorLayout.DesenharTexto(canvas, e, e.Texto,
                SKRect.Create(caixa.Left, quadrado.Bottom, caixa.Width, alturaTexto), pasta);
        }
    }

    /// <summary>Os quadradinhos do QR do texto, sem a margem, lidos da imagem do gerador (1 pixel por quadradinho).</summary>
    private static bool[,] Modulos(string texto)
    {
        using var imagem = SKBitmap.Decode(GeradorQr.Png(texto, 1))
            ?? throw new InvalidOperationException("O QR code não pôde ser gerado.");
        // O gerador põe a margem padrão de 4 quadradinhos em volta; aqui ela sai, e entra a da peça.
        const int margemGerador = 4;
        int n = imagem.Width - 2 * margemGerador;
        var modulos = new bool[n, n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                modulos[y, x] = imagem.GetPixel(x + margemGerador, y + margemGerador).Red < 128;
        return modulos;
    }
}
