/*
 * Draws a layout project into the art of a template: the background colour or image, then every
 * piece in layer order. A photo slot punches a transparent hole (with its rounded corners and its
 * border around it) that later pieces may cover, so the photo put under the art by the assembler
 * shows through exactly where the slot shows. QR codes are not drawn here: they carry each
 * session's link and always go on top, so the assembler draws them. Texts shrink until every line
 * fits their box; fonts come from the event's resource folder or from the system.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Desenha a arte de um projeto de layout.</summary>
public static class RenderizadorLayout
{
    /// <summary>
    /// A arte do projeto em <paramref name="escala"/> (1 = 300 dpi), com os espaços de foto
    /// transparentes, e os recortes dos espaços que caem na folha, na ordem dos espaços de foto.
    /// Os arquivos das imagens e letras são lidos de <paramref name="pasta"/>.
    /// </summary>
    public static (SKBitmap Fundo, List<Retangulo> Buracos) Renderizar(ProjetoLayout projeto, string pasta, double escala)
    {
        var (largura, altura) = projeto.Tamanho;
        int w = Math.Max(1, (int)Math.Round(largura * escala)), h = Math.Max(1, (int)Math.Round(altura * escala));
        var fundo = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        var buracos = new List<Retangulo>();
        try
        {
            using var canvas = new SKCanvas(fundo);
            canvas.Clear(Cor(projeto.CorFundo, SKColors.White));
            canvas.Scale((float)escala);
            if (projeto.ImagemFundo != null)
            {
                using var imagem = Imagens.AbrirArquivo(Path.Combine(pasta, projeto.ImagemFundo));
                if (imagem != null)
                    DesenharCobrindo(canvas, imagem, new SKRect(0, 0, largura, altura), false);
            }

            foreach (var e in projeto.Elementos)
            {
                var caixa = SKRect.Create((float)e.X, (float)e.Y, (float)e.Largura, (float)e.Altura);
                switch (e.Tipo)
                {
                    case TipoElemento.Foto:
                        Furar(canvas, e, caixa);
                        var recorte = new Retangulo((int)Math.Round(e.X * escala), (int)Math.Round(e.Y * escala),
                            (int)Math.Round(e.Largura * escala), (int)Math.Round(e.Altura * escala));
                        if (recorte.Largura > 0 && recorte.Altura > 0 && recorte.X < w && recorte.Y < h
                            && recorte.X + recorte.Largura > 0 && recorte.Y + recorte.Altura > 0)
                            buracos.Add(recorte);
                        break;
                    case TipoElemento.Qr:
                        break;
                    default:
                        canvas.Save();
                        canvas.RotateDegrees((float)e.Rotacao, caixa.MidX, caixa.MidY);
                        using (var camada = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(e.Opacidade, 0, 1) * 255)) })
                        {
                            canvas.SaveLayer(camada);
                            if (e.Tipo == TipoElemento.Texto)
                                DesenharTexto(canvas, e, e.Texto, caixa, pasta);
                            else if (e.Tipo == TipoElemento.Imagem)
                                DesenharImagem(canvas, e, caixa, pasta);
                            else
                                DesenharForma(canvas, e, caixa);
                            canvas.Restore();
                        }
                        canvas.Restore();
                        break;
                }
            }
        }
        catch
        {
            fundo.Dispose();
            throw;
        }
        return (fundo, buracos);
    }

    /// <summary>Abre o espaço da foto (transparente, com os cantos) e põe a borda em volta.</summary>
    private static void Furar(SKCanvas canvas, ElementoLayout e, SKRect caixa)
    {
        float raio = (float)Math.Max(0, e.Cantos);
        using (var limpar = new SKPaint { BlendMode = SKBlendMode.Clear, IsAntialias = true })
            canvas.DrawRoundRect(caixa, raio, raio, limpar);
        if (e.Borda <= 0) return;
        float borda = (float)e.Borda;
        var fora = caixa;
        fora.Inflate(borda / 2, borda / 2);
        using var tinta = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = borda, IsAntialias = true,
            Color = Cor(e.CorBorda, SKColors.White),
        };
        canvas.DrawRoundRect(fora, raio + borda / 2, raio + borda / 2, tinta);
    }

    private static void DesenharImagem(SKCanvas canvas, ElementoLayout e, SKRect caixa, string pasta)
    {
        if (string.IsNullOrEmpty(e.Arquivo)) return;
        using var imagem = Imagens.AbrirArquivo(Path.Combine(pasta, e.Arquivo));
        if (imagem == null) return;
        using var tinta = new SKPaint { IsAntialias = true };
        using var imagemSk = SKImage.FromBitmap(imagem);
        canvas.DrawImage(imagemSk, caixa, new SKSamplingOptions(SKCubicResampler.Mitchell), tinta);
    }

    private static void DesenharForma(SKCanvas canvas, ElementoLayout e, SKRect caixa)
    {
        float raio = (float)Math.Max(0, e.Cantos);
        using var tinta = new SKPaint { IsAntialias = true, Color = Cor(e.Cor, SKColors.White) };
        canvas.DrawRoundRect(caixa, raio, raio, tinta);
        if (e.Borda <= 0) return;
        float borda = (float)e.Borda;
        var dentro = caixa;
        dentro.Inflate(-borda / 2, -borda / 2);
        tinta.Style = SKPaintStyle.Stroke;
        tinta.StrokeWidth = borda;
        tinta.Color = Cor(e.CorBorda, SKColors.Black);
        canvas.DrawRoundRect(dentro, Math.Max(0, raio - borda / 2), Math.Max(0, raio - borda / 2), tinta);
    }

    /// <summary>
    /// Escreve o texto na caixa com a letra, a cor e o alinhamento da peça, centralizado na altura.
    /// A letra diminui até todas as linhas caberem na largura e na altura da caixa.
    /// </summary>
    internal static void DesenharTexto(SKCanvas canvas, ElementoLayout e, string texto, SKRect caixa, string pasta)
    {
        if (string.IsNullOrWhiteSpace(texto) || caixa.Width <= 0 || caixa.Height <= 0) return;
        var linhas = texto.Replace("\r", "").Split('\n');
        using var letra = Letra(e, pasta);
        using var fonte = new SKFont(letra, (float)Math.Max(1, e.TamanhoFonte)) { Subpixel = true, Edging = SKFontEdging.Antialias };
        if (e.Negrito && !letra.IsBold) fonte.Embolden = true;
        if (e.Italico && !letra.IsItalic) fonte.SkewX = -0.2f;
        float espaco = (float)e.EspacoLetras;

        // Reduz a letra até caber (na largura, linha a linha, e na altura, com todas as linhas).
        for (int tentativa = 0; tentativa < 40; tentativa++)
        {
            float maior = linhas.Max(l => Largura(fonte, l, espaco));
            float total = fonte.Spacing * linhas.Length;
            if ((maior <= caixa.Width && total <= caixa.Height) || fonte.Size <= 4) break;
            float fator = Math.Min(caixa.Width / Math.Max(1, maior), caixa.Height / Math.Max(1, total));
            fonte.Size = Math.Max(4, fonte.Size * Math.Min(0.95f, fator));
        }

        using var tinta = new SKPaint { IsAntialias = true, Color = Cor(e.Cor, SKColors.Black) };
        float alturaLinha = fonte.Spacing;
        var metricas = fonte.Metrics;
        float y = caixa.MidY - alturaLinha * linhas.Length / 2 - metricas.Ascent
            + (alturaLinha - (metricas.Descent - metricas.Ascent)) / 2;
        foreach (var linha in linhas)
        {
            float largura = Largura(fonte, linha, espaco);
            float x = e.Alinhamento switch
            {
                AlinhamentoTexto.Esquerda => caixa.Left,
                AlinhamentoTexto.Direita => caixa.Right - largura,
                _ => caixa.MidX - largura / 2,
            };
            if (espaco == 0)
                canvas.DrawText(linha, x, y, fonte, tinta);
            else
                foreach (var grafema in Grafemas(linha))
                {
                    canvas.DrawText(grafema, x, y, fonte, tinta);
                    x += fonte.MeasureText(grafema) + espaco;
                }
            y += alturaLinha;
        }
    }

    private static float Largura(SKFont fonte, string linha, float espaco)
    {
        if (espaco == 0) return fonte.MeasureText(linha);
        var grafemas = Grafemas(linha).ToList();
        return grafemas.Sum(g => fonte.MeasureText(g)) + espaco * Math.Max(0, grafemas.Count - 1);
    }

    private static IEnumerable<string> Grafemas(string texto)
    {
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(texto);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    /// <summary>A letra da peça: o arquivo importado no evento ou, sem ele, a família do sistema.</summary>
    private static SKTypeface Letra(ElementoLayout e, string pasta)
    {
        if (!string.IsNullOrEmpty(e.ArquivoFonte))
        {
            var caminho = Path.Combine(pasta, e.ArquivoFonte);
            if (File.Exists(caminho) && SKTypeface.FromFile(caminho) is { } doArquivo) return doArquivo;
        }
        var estilo = new SKFontStyle(e.Negrito ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal, e.Italico ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        return SKFontManager.Default.MatchFamily(e.Fonte, estilo)
            ?? SKFontManager.Default.MatchFamily(null, estilo)
            ?? SKTypeface.CreateDefault();
    }

    /// <summary>Cor "#AARRGGBB" ou "#RRGGBB"; vazia ou inválida dá a cor padrão.</summary>
    internal static SKColor Cor(string? texto, SKColor padrao) =>
        !string.IsNullOrWhiteSpace(texto) && SKColor.TryParse(texto.Trim(), out var cor) ? cor : padrao;

    /// <summary>
    /// Desenha a imagem cobrindo a caixa sem deformar (o que sobra é cortado), com o
    /// <paramref name="ajuste"/> de aproximação e deslocamento e, se pedido, espelhada.
    /// </summary>
    internal static void DesenharCobrindo(SKCanvas canvas, SKBitmap imagem, SKRect caixa, bool espelhar, AjusteFoto? ajuste = null)
    {
        if (caixa.Width <= 0 || caixa.Height <= 0 || imagem.Width <= 0 || imagem.Height <= 0) return;
        double zoom = Math.Max(1, ajuste?.Zoom ?? 1);
        double escala = Math.Max(caixa.Width / imagem.Width, caixa.Height / imagem.Height) * zoom;
        // Parte da imagem que aparece, em pixels da imagem, deslocada dentro da folga que sobra.
        double larguraVista = caixa.Width / escala, alturaVista = caixa.Height / escala;
        double folgaX = (imagem.Width - larguraVista) / 2, folgaY = (imagem.Height - alturaVista) / 2;
        double dx = Math.Clamp(ajuste?.DeslocamentoX ?? 0, -1, 1), dy = Math.Clamp(ajuste?.DeslocamentoY ?? 0, -1, 1);
        // Na foto espelhada, o deslocamento acompanha o que a pessoa vê.
        if (espelhar) dx = -dx;
        var origem = SKRect.Create((float)(folgaX + dx * folgaX), (float)(folgaY + dy * folgaY),
            (float)larguraVista, (float)alturaVista);

        canvas.Save();
        canvas.ClipRect(caixa, SKClipOperation.Intersect, true);
        if (espelhar)
        {
            canvas.Translate(caixa.MidX, 0);
            canvas.Scale(-1, 1);
            canvas.Translate(-caixa.MidX, 0);
        }
        using var imagemSk = SKImage.FromBitmap(imagem);
        using var tinta = new SKPaint { IsAntialias = true };
        canvas.DrawImage(imagemSk, origem, caixa, new SKSamplingOptions(SKCubicResampler.Mitchell), tinta);
        canvas.Restore();
    }
}
