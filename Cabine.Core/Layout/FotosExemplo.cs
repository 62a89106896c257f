/* Fotos de exemplo desenhadas em código para as prévias, o editor e a folha de teste: um fundo
   no clima do tipo do evento e pessoas estilizadas (cabeça, rosto e tronco) com os enfeites do
   tipo. O mesmo tipo e número dão sempre a mesma foto; números diferentes mudam a pose. Também
   dá o nome de cada tipo e sugere o tipo pelo nome do evento. */
using System.Globalization;
using System.Text;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Fotos de mentira para mostrar como a folha vai ficar.</summary>
public static class FotosExemplo
{
    /// <summary>Cores da cena de um tipo: fundo de cima, fundo de baixo e as roupas.</summary>
    private sealed record Estilo(SKColor Cima, SKColor Baixo, SKColor[] Roupas);

    /// <summary>
    /// Five colours, one per person, picked in Gerar by (numero + i * 2) % 5. Neighbours in one
    /// photo therefore differ, and the pick rotates with the photo number: numero 4 gives index 4
    /// for person 0 and index 1 for person 1. DesenharPessoa paints both the neck and the face oval
    /// in this colour.
    /// </summary>
    private static readonly SKColor[] Peles =
    [
        new(0xF1, 0xC2, 0x9B), new(0xC6, 0x8E, 0x64), new(0x8D, 0x5A, 0x3B), new(0xE0, 0xAC, 0x82), new(0x5E, 0x3A, 0x26),
    ];

    /// <summary>
    /// Picked in Gerar by (numero * 3 + i) % 5, so numero 2 gives index 1 for person 0.
    /// DesenharPessoa draws it as a circle behind the face oval, so only its rim shows around the
    /// face.
    /// </summary>
    private static readonly SKColor[] Cabelos =
    [
        new(0x2B, 0x1D, 0x14), new(0x6B, 0x43, 0x26), new(0xD9, 0xB3, 0x6C), new(0x14, 0x10, 0x0E), new(0x9A, 0x3B, 0x1E),
    ];

    /// <summary>O nome do tipo como aparece no painel do operador.</summary>
    public static string Nome(TipoExemplo tipo) => tipo switch
    {
        TipoExemplo.Nenhum => "Sem fotos de exemplo",
        TipoExemplo.Pessoas => "Pessoas",
        TipoExemplo.Geral => "Geral",
        TipoExemplo.Casamento => "Casamento",
        TipoExemplo.Aniversario => "Aniversário",
        TipoExemplo.Debutante => "Debutante",
        TipoExemplo.Corporativo => "Corporativo",
        TipoExemplo.Estudio => "Estúdio",
        TipoExemplo.Carteada => "Carteada",
        TipoExemplo.Tirinha => "Tirinha",
        TipoExemplo.Fundo => "Só o fundo",
        _ => tipo.ToString(),
    };

    /// <summary>
    /// O tipo que combina com o nome do evento: "Casamento Ana e Pedro" dá Casamento, "15 anos da
    /// Júlia" dá Debutante, "Niver do Léo" dá Aniversário; sem pista, Geral.
    /// </summary>
    public static TipoExemplo SugerirPeloNome(string? nome)
    {
        // A null name becomes empty, matches no clue and ends in Geral. Accents are stripped and
        // the text lowercased first because the clues are written without accents in lower case:
        // "Niver do LÉO" becomes "niver do leo".
        string texto = SemAcentos(nome ?? "").ToLowerInvariant();
        // The tests run top to bottom and the first match wins. They match substrings, so stems
        // like "noiv" catch "noivado" and "noivos". A "Bodas de 25 anos" name stops here as
        // Casamento before the "anos" clue is reached.
        if (Tem(texto, "casament", "noiv", "bodas", "wedding")) return TipoExemplo.Casamento;
        // This must come before the Aniversario test: "15 anos" also contains "anos", so swapping
        // the two lines would send every debutante name to Aniversario.
        if (Tem(texto, "15 anos", "quinze anos", "debut")) return TipoExemplo.Debutante;
        if (Tem(texto, "aniversario", "niver", "anos", "birthday")) return TipoExemplo.Aniversario;
        // "lancamento" and "convencao" match names written with ç and ã, because SemAcentos drops
        // the cedilla and the tilde.
        if (Tem(texto, "empresa", "corporativ", "confraterniza", "convencao", "congresso", "feira", "lancamento", "workshop"))
            return TipoExemplo.Corporativo;
        return TipoExemplo.Geral;
    }

    /// <summary>
    /// Uma foto de exemplo do tipo, com o tamanho pedido. O número da foto na sessão muda a pose
    /// e a quantidade de pessoas; "Nenhum" dá um espaço cinza com o número.
    /// </summary>
    public static SKBitmap Gerar(TipoExemplo tipo, int numero, int largura, int altura)
    {
        // Sizes are clamped to at least 1 so SKImageInfo never gets a zero or negative size; a 0 ×
        // 0 request yields a 1 × 1 bitmap.
        largura = Math.Max(1, largura);
        altura = Math.Max(1, altura);
        // The bitmap is returned to the caller, who must dispose it; only the canvas is disposed
        // when the method exits.
        var bitmap = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        // The seed depends only on the type and the number, so repeating a call replays the same
        // random sequence and draws the same lights, confetti and cards. For example, a type whose
        // value is 3 with numero 7 seeds 3007.
        var sorte = new Random((int)tipo * 1000 + numero);
        float w = largura, h = altura;

        // Nenhum and Carteada return early and skip the style, the people and the ornaments;
        // Nenhum never touches the random generator.
        switch (tipo)
        {
            case TipoExemplo.Nenhum:
                canvas.Clear(new SKColor(0xD5, 0xD8, 0xDE));
                DesenharNumero(canvas, numero, w, h);
                return bitmap;
            case TipoExemplo.Carteada:
                DesenharCarteada(canvas, sorte, w, h);
                return bitmap;
        }

        Estilo estilo = EstiloDe(tipo);
        DesenharFundo(canvas, tipo, estilo, sorte, w, h);
        // The return must stay before the people loop: Fundo's style has an empty clothes list,
        // and the % on its Length would throw a divide-by-zero.
        if (tipo == TipoExemplo.Fundo) return bitmap;

        // Debutante alternates between 3 people on even numbers and 1 on odd ones. The default
        // cycles 1, 2, 3 with the number: numero 4 gives 1 + 1 = 2.
        int pessoas = tipo switch
        {
            TipoExemplo.Estudio => 1,
            TipoExemplo.Casamento => 2,
            TipoExemplo.Corporativo => 3,
            TipoExemplo.Debutante => numero % 2 == 0 ? 3 : 1,
            _ => 1 + numero % 3,
        };
        // Pessoas lado a lado, do tamanho que a altura deixa e que a largura comporta.
        float escala = Math.Min(h, w / (pessoas * 0.45f));
        // Each torso is about 0.4 × escala wide, so w / (pessoas × 0.45) leaves a gap between
        // people. For 1800 × 1200 with 3 people, 1800 / 1.35 ≈ 1333 is capped by h to 1200. A 600
        // × 1800 strip with 2 people gets 600 / 0.9 ≈ 667.
        for (int i = 0; i < pessoas; i++)
        {
            // The people are spaced evenly with equal margins: 3 people on an 1800-wide photo
            // stand at 450, 900 and 1350. Using h as the base sends each torso down off the bottom
            // edge.
            float cx = w * (i + 1) / (pessoas + 1);
            // ((numero + i) % 3 − 1) × 7 gives a tilt of −7, 0 or +7 degrees; numero 5 with i 0
            // gives 2 − 1 = 1, so +7.
            float inclinacao = ((numero + i) % 3 - 1) * 7f;
            // Size alternates between 0.92 and 1.0 of escala by the parity of i + numero, so
            // neighbours differ in height. In a Casamento the clothes index is i alone, so person
            // 0 always wears the first colour and person 1 the second whatever the number.
            var pessoa = new Pessoa(
                cx, h, escala * (0.92f + 0.08f * ((i + numero) % 2)), inclinacao,
                Peles[(numero + i * 2) % Peles.Length],
                Cabelos[(numero * 3 + i) % Cabelos.Length],
                estilo.Roupas[(tipo == TipoExemplo.Casamento ? i : i + numero) % estilo.Roupas.Length]);
            // People are drawn left to right, so where two overlap the person on the right covers
            // the one on the left.
            DesenharPessoa(canvas, pessoa, tipo, i, numero);
        }
        // Ornaments come after the people so hearts and confetti lie on top of them. They also
        // continue the random sequence the background lights used, so changing how many values
        // DesenharFundo draws moves every ornament.
        DesenharEnfeites(canvas, tipo, sorte, w, h);
        return bitmap;
    }

    /// <summary>Posição, tamanho e cores de uma pessoa desenhada.</summary>
    private sealed record Pessoa(float Cx, float Base, float Escala, float Inclinacao, SKColor Pele, SKColor Cabelo, SKColor Roupa)
    {
        /// <summary>
        /// Every body part is sized from this radius of 0.1 × escala. With escala 1200 and base
        /// 1200, r is 120 and the head centre sits at y 540.
        /// </summary>
        public float Raio => Escala * 0.1f;
        public float CabecaY => Base - Escala * 0.55f;
    }

    /// <summary>
    /// Cima and Baixo are the two ends of the background gradient, and Roupas is the clothes list
    /// indexed by Gerar. Estudio has two clothes colours and Fundo none. The default branch serves
    /// Pessoas and any type without its own case.
    /// </summary>
    private static Estilo EstiloDe(TipoExemplo tipo) => tipo switch
    {
        TipoExemplo.Casamento => new(new(0xF7, 0xEC, 0xE4), new(0xD9, 0xB8, 0xA4),
            [new(0x1F, 0x24, 0x33), new(0xF8, 0xF6, 0xF2), new(0x7A, 0x8C, 0x6E)]),
        TipoExemplo.Aniversario => new(new(0x5B, 0x2C, 0x83), new(0xE0, 0x4E, 0x8A),
            [new(0xF2, 0xC1, 0x2E), new(0x2E, 0xB8, 0xA6), new(0xF2, 0x64, 0x3B)]),
        TipoExemplo.Debutante => new(new(0xF6, 0xD6, 0xE8), new(0xB0, 0x7C, 0xC6),
            [new(0xE9, 0x7F, 0xB5), new(0x8E, 0x6F, 0xD8), new(0xF4, 0xF0, 0xF8)]),
        TipoExemplo.Corporativo => new(new(0x1C, 0x3D, 0x6E), new(0x0D, 0x1B, 0x33),
            [new(0x2A, 0x2F, 0x3A), new(0x3B, 0x4F, 0x73), new(0x59, 0x5F, 0x69)]),
        TipoExemplo.Estudio => new(new(0xB9, 0xBC, 0xC2), new(0x5E, 0x62, 0x6B),
            [new(0x2D, 0x2D, 0x34), new(0x8B, 0x1E, 0x3F)]),
        TipoExemplo.Tirinha => new(new(0xFF, 0xD1, 0x4D), new(0xFF, 0x6F, 0x59),
            [new(0x26, 0x7D, 0xFF), new(0x1F, 0xC4, 0x8B), new(0xA2, 0x4B, 0xE8)]),
        TipoExemplo.Fundo => new(new(0x1E, 0x2A, 0x5A), new(0xC9, 0x6B, 0x4A), []),
        TipoExemplo.Geral => new(new(0x2F, 0x6F, 0x8F), new(0x16, 0x2C, 0x3F),
            [new(0xE3, 0x6A, 0x4C), new(0xF0, 0xB4, 0x2B), new(0x4C, 0xA2, 0x7A)]),
        _ => new(new(0x46, 0x4E, 0x7E), new(0x1F, 0x22, 0x3C),
            [new(0xC8, 0x45, 0x5A), new(0x3F, 0x8E, 0xC9), new(0xE5, 0xA9, 0x3B)]),
    };

    private static void DesenharFundo(SKCanvas canvas, TipoExemplo tipo, Estilo estilo, Random sorte, float w, float h)
    {
        using var paint = new SKPaint { IsAntialias = true };
        // Estudio uses a radial gradient centred a little above the middle, with a radius of 0.75
        // of the longest side; Clamp keeps Baixo beyond that radius. The early return skips the
        // lights, so this type uses no random values here.
        if (tipo == TipoExemplo.Estudio)
        {
            // Fundo infinito de estúdio: luz no centro, cantos escuros.
            paint.Shader = SKShader.CreateRadialGradient(new SKPoint(w / 2, h * 0.45f), Math.Max(w, h) * 0.75f,
                [estilo.Cima, estilo.Baixo], SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, w, h, paint);
            return;
        }
        // Every other type gets a vertical gradient from Cima at the top to Baixo at the bottom.
        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, h),
            [estilo.Cima, estilo.Baixo], SKShaderTileMode.Clamp);
        canvas.DrawRect(0, 0, w, h, paint);
        // The shader is cleared so the circles below use paint.Color instead of the gradient.
        paint.Shader = null;
        // Luzes desfocadas ao fundo.
        float lado = Math.Min(w, h);
        // Each light takes four random values (radius, alpha, x, y), so the loop consumes 72.
        // Radii run from 3% to 10% of the shorter side (36 to 120 px for 1200), alpha from 20 to
        // 69 because Next's upper bound is exclusive, and y stays in the top 70%.
        for (int i = 0; i < 18; i++)
        {
            float r = lado * (0.03f + (float)sorte.NextDouble() * 0.07f);
            paint.Color = SKColors.White.WithAlpha((byte)sorte.Next(20, 70));
            paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, r * 0.3f);
            canvas.DrawCircle((float)sorte.NextDouble() * w, (float)sorte.NextDouble() * h * 0.7f, r, paint);
        }
        paint.MaskFilter = null;
    }

    /// <summary>
    /// Parts are painted back to front: veil, torso, neck, collar, then a head group. Only that
    /// group, from Save to Restore, is turned by the tilt; the torso stays upright.
    /// </summary>
    private static void DesenharPessoa(SKCanvas canvas, Pessoa p, TipoExemplo tipo, int indice, int numero)
    {
        using var paint = new SKPaint { IsAntialias = true };
        float r = p.Raio, cy = p.CabecaY;

        // Véu da noiva, atrás de tudo.
        if (tipo == TipoExemplo.Casamento && indice == 1)
        {
            // Only the second person in a Casamento gets the veil. It is an oval 3.2r wide from
            // above the head down to the base, painted first so everything else covers it.
            paint.Color = SKColors.White.WithAlpha(150);
            canvas.DrawOval(new SKRect(p.Cx - r * 1.6f, cy - r * 1.1f, p.Cx + r * 1.6f, p.Base), paint);
        }

        // Tronco: ombros arredondados até a borda de baixo.
        float ombro = p.Escala * 0.2f;
        // The shoulder line sits 1.25r below the head centre, and ombro = 0.2 × escala = 2r is the
        // half-width. With r 120 the torso is 480 px wide.
        float topo = cy + r * 1.25f;
        using (var tronco = new SKPath())
        {
            // The path starts and ends 2 px below the base so antialiasing leaves no seam at the
            // bottom edge. The two QuadTo calls round the shoulders with a corner of 0.45 × ombro.
            tronco.MoveTo(p.Cx - ombro, p.Base + 2);
            tronco.LineTo(p.Cx - ombro, topo + ombro * 0.45f);
            tronco.QuadTo(p.Cx - ombro, topo, p.Cx - ombro * 0.45f, topo);
            tronco.LineTo(p.Cx + ombro * 0.45f, topo);
            tronco.QuadTo(p.Cx + ombro, topo, p.Cx + ombro, topo + ombro * 0.45f);
            tronco.LineTo(p.Cx + ombro, p.Base + 2);
            tronco.Close();
            paint.Color = p.Roupa;
            canvas.DrawPath(tronco, paint);
        }
        // Pescoço.
        paint.Color = p.Pele;
        // The neck runs from 0.6r to 1.35r below the head centre, overlapping the shoulder line at
        // 1.25r so no gap shows; the face oval drawn later covers its upper end.
        canvas.DrawRect(p.Cx - r * 0.35f, cy + r * 0.6f, r * 0.7f, r * 0.75f, paint);

        // Gola com gravata (corporativo) ou gravata-borboleta (noivo).
        if (tipo == TipoExemplo.Corporativo || (tipo == TipoExemplo.Casamento && indice == 0))
        {
            using var gola = new SKPath();
            gola.MoveTo(p.Cx - r * 0.6f, topo);
            gola.LineTo(p.Cx + r * 0.6f, topo);
            gola.LineTo(p.Cx, topo + r * 1.4f);
            gola.Close();
            paint.Color = SKColors.White;
            canvas.DrawPath(gola, paint);
            // One colour serves both branches below: red for the corporate tie, black for the
            // groom's bow tie.
            paint.Color = tipo == TipoExemplo.Corporativo ? new SKColor(0xB0, 0x2A, 0x37) : SKColors.Black;
            if (tipo == TipoExemplo.Corporativo)
            {
                using var gravata = new SKPath();
                // The tie is 0.3r wide at the knot, widens to 0.44r at 1.3r down and ends in a
                // point at 1.55r, below the collar's tip at 1.4r.
                gravata.MoveTo(p.Cx - r * 0.15f, topo);
                gravata.LineTo(p.Cx + r * 0.15f, topo);
                gravata.LineTo(p.Cx + r * 0.22f, topo + r * 1.3f);
                gravata.LineTo(p.Cx, topo + r * 1.55f);
                gravata.LineTo(p.Cx - r * 0.22f, topo + r * 1.3f);
                gravata.Close();
                canvas.DrawPath(gravata, paint);
            }
            else
            {
                // The two bow lobes sit on either side of the centre with a 0.1r gap between them.
                canvas.DrawOval(new SKRect(p.Cx - r * 0.4f, topo, p.Cx - r * 0.05f, topo + r * 0.3f), paint);
                canvas.DrawOval(new SKRect(p.Cx + r * 0.05f, topo, p.Cx + r * 0.4f, topo + r * 0.3f), paint);
            }
        }

        // Cabeça inclinada conforme a pose.
        canvas.Save();
        // The rotation pivots on the head centre and stays in force until the Restore at the end,
        // so hair, face, eyes, glasses, hat and tiara all tilt together.
        canvas.RotateDegrees(p.Inclinacao, p.Cx, cy);
        paint.Color = p.Cabelo;
        // The hair circle, 1.08r in radius and raised 0.12r, is painted before the face oval,
        // which spans 0.85r above to r below the centre, so only a fringe of hair shows around it.
        canvas.DrawCircle(p.Cx, cy - r * 0.12f, r * 1.08f, paint);
        paint.Color = p.Pele;
        canvas.DrawOval(new SKRect(p.Cx - r * 0.9f, cy - r * 0.85f, p.Cx + r * 0.9f, cy + r), paint);
        // Olhos e sorriso.
        paint.Color = new SKColor(0x22, 0x1A, 0x16);
        canvas.DrawCircle(p.Cx - r * 0.33f, cy - r * 0.05f, r * 0.1f, paint);
        canvas.DrawCircle(p.Cx + r * 0.33f, cy - r * 0.05f, r * 0.1f, paint);
        using (var boca = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = r * 0.09f, StrokeCap = SKStrokeCap.Round, Color = new SKColor(0x7A, 0x2E, 0x2E) })
        {
            // The mouth's rectangle gets taller when (numero + indice) is even. In Skia, angles
            // run clockwise from the +x axis with y pointing down, so the sweep from 20° through
            // 140° is the lower part of the oval, which reads as a smile.
            float abertura = (numero + indice) % 2 == 0 ? 0.45f : 0.3f;
            canvas.DrawArc(new SKRect(p.Cx - r * 0.4f, cy + r * 0.05f, p.Cx + r * 0.4f, cy + r * (0.25f + abertura)), 20, 140, false, boca);
        }
        // Óculos divertidos na tirinha.
        if (tipo == TipoExemplo.Tirinha && (numero + indice) % 2 == 1)
        {
            // On odd (numero + indice) in a Tirinha, lenses of radius 0.28r are centred at ±0.36r,
            // close to the eyes at ±0.33r, so they frame them; the line between them is the
            // bridge.
            using var oculos = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = r * 0.1f, Color = SKColors.Black };
            canvas.DrawCircle(p.Cx - r * 0.36f, cy - r * 0.05f, r * 0.28f, oculos);
            canvas.DrawCircle(p.Cx + r * 0.36f, cy - r * 0.05f, r * 0.28f, oculos);
            canvas.DrawLine(p.Cx - r * 0.08f, cy - r * 0.05f, p.Cx + r * 0.08f, cy - r * 0.05f, oculos);
        }
        // Chapéu de festa ou tiara.
        if (tipo == TipoExemplo.Aniversario)
        {
            // The hat rises from the top of the face (0.85r above the centre) to an apex 2.1r up,
            // in the person's clothes colour, with a white ball on the tip.
            using var chapeu = new SKPath();
            chapeu.MoveTo(p.Cx - r * 0.55f, cy - r * 0.85f);
            chapeu.LineTo(p.Cx + r * 0.55f, cy - r * 0.85f);
            chapeu.LineTo(p.Cx, cy - r * 2.1f);
            chapeu.Close();
            paint.Color = p.Roupa;
            canvas.DrawPath(chapeu, paint);
            paint.Color = SKColors.White;
            canvas.DrawCircle(p.Cx, cy - r * 2.1f, r * 0.16f, paint);
        }
        else if (tipo == TipoExemplo.Debutante && indice == 0 || tipo == TipoExemplo.Casamento && indice == 1)
        {
            // In the condition above, && binds tighter than ||, so the tiara goes to the first
            // Debutante person or to the second Casamento person.
            using var tiara = new SKPath();
            tiara.MoveTo(p.Cx - r * 0.6f, cy - r * 0.9f);
            // There are five teeth, each 0.3r wide; only the middle one (i == 2) rises to 1.45r,
            // while the others reach 1.2r. Close runs the base back along the face's top.
            for (int i = 0; i < 5; i++)
            {
                float x = p.Cx - r * 0.6f + r * 0.3f * i;
                tiara.LineTo(x + r * 0.15f, cy - r * (i == 2 ? 1.45f : 1.2f));
                tiara.LineTo(x + r * 0.3f, cy - r * 0.9f);
            }
            tiara.Close();
            paint.Color = new SKColor(0xE8, 0xC5, 0x4A);
            canvas.DrawPath(tiara, paint);
        }
        // Restore undoes the head tilt; without it the next person and the ornaments would be
        // drawn rotated.
        canvas.Restore();
    }

    /// <summary>
    /// Only Casamento, Aniversario and Debutante get ornaments; any other type draws nothing here
    /// and takes no random values.
    /// </summary>
    private static void DesenharEnfeites(SKCanvas canvas, TipoExemplo tipo, Random sorte, float w, float h)
    {
        float lado = Math.Min(w, h);
        using var paint = new SKPaint { IsAntialias = true };
        switch (tipo)
        {
            case TipoExemplo.Casamento:
                // Six hearts, each 5% of the shorter side, go in the top 30% with alpha 120 to
                // 219.
                for (int i = 0; i < 6; i++)
                {
                    paint.Color = new SKColor(0xE0, 0x5A, 0x7A, (byte)sorte.Next(120, 220));
                    DesenharCoracao(canvas, (float)sorte.NextDouble() * w, (float)sorte.NextDouble() * h * 0.3f, lado * 0.05f, paint);
                }
                break;
            case TipoExemplo.Aniversario:
                SKColor[] cores = [new(0xF2, 0x4B, 0x4B), new(0x3B, 0x9B, 0xF2), new(0xF2, 0xC1, 0x2E), new(0x46, 0xC2, 0x6B)];
                using (var linha = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = lado * 0.004f, Color = SKColors.White.WithAlpha(180) })
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // The balloons take fixed spots, not random ones: at 6% and 14% and at 86%
                        // and 94% of the width (108, 252, 1548 and 1692 on 1800 px), with heights
                        // alternating between 12% and 18%.
                        float x = i < 2 ? w * (0.06f + 0.08f * i) : w * (0.86f + 0.08f * (i - 2));
                        float y = h * (0.12f + 0.06f * (i % 2));
                        // Each string is drawn before its balloon, from the balloon's lower edge
                        // down to 0.35 of the shorter side, so the oval painted next hides its
                        // top.
                        canvas.DrawLine(x, y + lado * 0.09f, x + lado * 0.02f, y + lado * 0.35f, linha);
                        paint.Color = cores[i];
                        canvas.DrawOval(new SKRect(x - lado * 0.065f, y - lado * 0.09f, x + lado * 0.065f, y + lado * 0.09f), paint);
                    }
                }
                // 40 confetti pieces in random colours scatter over the whole photo, people
                // included.
                for (int i = 0; i < 40; i++)
                {
                    paint.Color = cores[sorte.Next(cores.Length)];
                    canvas.DrawRect((float)sorte.NextDouble() * w, (float)sorte.NextDouble() * h, lado * 0.015f, lado * 0.008f, paint);
                }
                break;
            case TipoExemplo.Debutante:
                paint.Color = SKColors.White.WithAlpha(210);
                for (int i = 0; i < 12; i++)
                    DesenharBrilho(canvas, (float)sorte.NextDouble() * w, (float)sorte.NextDouble() * h * 0.5f, lado * 0.025f, paint);
                break;
        }
    }

    private static void DesenharCarteada(SKCanvas canvas, Random sorte, float w, float h)
    {
        using var paint = new SKPaint { IsAntialias = true };
        paint.Shader = SKShader.CreateRadialGradient(new SKPoint(w / 2, h / 2), Math.Max(w, h) * 0.7f,
            [new SKColor(0x1E, 0x7A, 0x46), new SKColor(0x0B, 0x3B, 0x22)], SKShaderTileMode.Clamp);
        canvas.DrawRect(0, 0, w, h, paint);
        paint.Shader = null;
        // Um leque de cinco cartas girando em volta de um ponto abaixo do centro.
        float ch = Math.Min(h * 0.55f, w * 0.5f), cw = ch * 0.7f;
        var centro = new SKPoint(w / 2, h / 2 + ch * 0.55f);
        using var borda = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = ch * 0.01f, Color = new SKColor(0x99, 0x99, 0x99) };
        // The start suit is the only random value this type uses. Suits then cycle over the five
        // cards, so the first and fifth cards match.
        int inicio = sorte.Next(4);
        for (int i = 0; i < 5; i++)
        {
            canvas.Save();
            // The cards turn −30, −15, 0, 15 and 30 degrees about the pivot. Each card spans
            // 1.05ch to 0.05ch above the pivot, so the pivot lies just below its lower edge.
            canvas.RotateDegrees(-30 + 15 * i, centro.X, centro.Y);
            var carta = new SKRect(centro.X - cw / 2, centro.Y - ch * 1.05f, centro.X + cw / 2, centro.Y - ch * 0.05f);
            paint.Color = SKColors.White;
            canvas.DrawRoundRect(carta, cw * 0.08f, cw * 0.08f, paint);
            canvas.DrawRoundRect(carta, cw * 0.08f, cw * 0.08f, borda);
            int naipe = (inicio + i) % 4;
            // Suits 0 and 1 (hearts and diamonds) are red, 2 and 3 black. The large symbol goes in
            // the card's centre; the small one in the top-left corner turns with the card.
            paint.Color = naipe < 2 ? new SKColor(0xC8, 0x1E, 0x2C) : new SKColor(0x1A, 0x1A, 0x1A);
            DesenharNaipe(canvas, naipe, carta.MidX, carta.MidY, cw * 0.22f, paint);
            DesenharNaipe(canvas, naipe, carta.Left + cw * 0.16f, carta.Top + cw * 0.18f, cw * 0.08f, paint);
            canvas.Restore();
        }
    }

    /// <summary>Copas, ouros, espadas ou paus, centrado em (x, y).</summary>
    private static void DesenharNaipe(SKCanvas canvas, int naipe, float x, float y, float t, SKPaint paint)
    {
        // 0 is a heart, 1 a diamond, 2 a spade and anything else a club.
        switch (naipe)
        {
            case 0:
                DesenharCoracao(canvas, x, y, t, paint);
                break;
            case 1:
                using (var ouros = new SKPath())
                {
                    ouros.MoveTo(x, y - t);
                    ouros.LineTo(x + t * 0.7f, y);
                    ouros.LineTo(x, y + t);
                    ouros.LineTo(x - t * 0.7f, y);
                    ouros.Close();
                    canvas.DrawPath(ouros, paint);
                }
                break;
            case 2:
                canvas.Save();
                // A 180° turn about (x, y) flips the heart point-up, and the +0.15t offset moves
                // it 0.15t above the centre. The stem is added after Restore, unrotated.
                canvas.RotateDegrees(180, x, y);
                DesenharCoracao(canvas, x, y + t * 0.15f, t, paint);
                canvas.Restore();
                DesenharHaste(canvas, x, y, t, paint);
                break;
            default:
                canvas.DrawCircle(x, y - t * 0.45f, t * 0.4f, paint);
                canvas.DrawCircle(x - t * 0.45f, y + t * 0.1f, t * 0.4f, paint);
                canvas.DrawCircle(x + t * 0.45f, y + t * 0.1f, t * 0.4f, paint);
                DesenharHaste(canvas, x, y, t, paint);
                break;
        }
    }

    private static void DesenharHaste(SKCanvas canvas, float x, float y, float t, SKPaint paint)
    {
        using var haste = new SKPath();
        // A triangle with its apex at the symbol's centre and a 0.6t base at y + t forms the foot
        // of spades and clubs.
        haste.MoveTo(x, y);
        haste.LineTo(x + t * 0.3f, y + t);
        haste.LineTo(x - t * 0.3f, y + t);
        haste.Close();
        canvas.DrawPath(haste, paint);
    }

    private static void DesenharCoracao(SKCanvas canvas, float x, float y, float t, SKPaint paint)
    {
        using var coracao = new SKPath();
        // Two mirrored cubic curves run from the point at y + t to the notch at y − 0.45t; the
        // control points 1.6t out form the lobes.
        coracao.MoveTo(x, y + t);
        coracao.CubicTo(x - t * 1.6f, y - t * 0.2f, x - t * 0.6f, y - t * 1.3f, x, y - t * 0.45f);
        coracao.CubicTo(x + t * 0.6f, y - t * 1.3f, x + t * 1.6f, y - t * 0.2f, x, y + t);
        coracao.Close();
        canvas.DrawPath(coracao, paint);
    }

    private static void DesenharBrilho(SKCanvas canvas, float x, float y, float t, SKPaint paint)
    {
        using var brilho = new SKPath();
        brilho.MoveTo(x, y - t);
        // Each QuadTo uses the centre as its control point, pulling the sides inward into a
        // four-pointed star whose tips lie t from the centre.
        brilho.QuadTo(x, y, x + t, y);
        brilho.QuadTo(x, y, x, y + t);
        brilho.QuadTo(x, y, x - t, y);
        brilho.QuadTo(x, y, x, y - t);
        brilho.Close();
        canvas.DrawPath(brilho, paint);
    }

    private static void DesenharNumero(SKCanvas canvas, int numero, float w, float h)
    {
        // The font size is 40% of the shorter side.
        using var font = new SKFont(SKTypeface.Default, Math.Min(w, h) * 0.4f) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true, Color = new SKColor(0x9A, 0xA0, 0xAB) };
        string texto = numero.ToString(CultureInfo.InvariantCulture);
        font.MeasureText(texto, out SKRect limites);
        // Subtracting the measured bounds' MidX and MidY puts the centre of the drawn ink at the
        // canvas centre, rather than centring on the baseline.
        canvas.DrawText(texto, w / 2 - limites.MidX, h / 2 - limites.MidY, SKTextAlign.Left, font, paint);
    }

    /// <summary>
    /// Contains(string) compares ordinally and is case-sensitive, which is why SugerirPeloNome
    /// lowercases the text first; an empty clue list gives false.
    /// </summary>
    private static bool Tem(string texto, params string[] pistas) => pistas.Any(texto.Contains);

    private static string SemAcentos(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        // FormD splits accented letters into a base letter plus combining marks, and dropping the
        // NonSpacingMark category removes those marks: "Júlia" becomes "Julia" and "ç" becomes
        // "c". Characters with no decomposition pass through unchanged.
        foreach (char c in texto.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        }
        return sb.ToString();
    }
}
