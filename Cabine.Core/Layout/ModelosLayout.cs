/* Os modelos de layout prontos que o operador escolhe no editor (e o primeiro, que abre um
   layout novo): espaços de foto, o nome do evento e a data, sobre um fundo suave desenhado em
   código e gravado na pasta de recursos do evento, onde o layout o encontra. */
using Cabine.Core.Infra;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Modelos de layout prontos.</summary>
public static class ModelosLayout
{
    /// <summary>Desenho de um modelo: formato, espaços de foto, lugar dos textos e cores.</summary>
    private sealed record Modelo(string Nome, FormatoArte Formato, Retangulo[] Fotos,
        Retangulo Titulo, double TamanhoTitulo, Retangulo Data, double TamanhoData,
        SKColor FundoCima, SKColor FundoBaixo, string CorTexto);

    private static readonly SKColor Creme = new(0xFB, 0xF6, 0xEE);
    private static readonly SKColor Areia = new(0xEC, 0xDD, 0xC8);
    private static readonly SKColor Nevoa = new(0xF1, 0xF4, 0xF8);
    private static readonly SKColor Azulado = new(0xD6, 0xE0, 0xEE);
    private static readonly SKColor Rosado = new(0xFB, 0xEE, 0xF1);
    private static readonly SKColor Lilas = new(0xE6, 0xD9, 0xEE);

    private static readonly Modelo[] Modelos =
    [
        new("10x15 · 1 foto", FormatoArte.FotoTira,
            [new(60, 60, 1680, 945)],
            new(60, 1020, 1680, 100), 76, new(60, 1120, 1680, 50), 38, Creme, Areia, "#FF4A3B2C"),
        new("10x15 · 2 fotos", FormatoArte.FotoTira,
            [new(60, 60, 810, 990), new(930, 60, 810, 990)],
            new(60, 1060, 1680, 80), 64, new(60, 1140, 1680, 45), 34, Nevoa, Azulado, "#FF23324D"),
        new("10x15 · 3 fotos", FormatoArte.FotoTira,
            [new(60, 60, 1140, 855), new(1230, 60, 510, 383), new(1230, 472, 510, 383)],
            new(60, 960, 1680, 110), 84, new(60, 1075, 1680, 60), 42, Rosado, Lilas, "#FF5A3050"),
        new("10x15 · 4 fotos", FormatoArte.FotoTira,
            [new(70, 60, 800, 450), new(930, 60, 800, 450), new(70, 530, 800, 450), new(930, 530, 800, 450)],
            new(60, 1010, 1680, 100), 76, new(60, 1110, 1680, 55), 40, Creme, Areia, "#FF4A3B2C"),
        new("Polaroid · 1 foto", FormatoArte.Polaroid,
            [new(90, 90, 1020, 1275)],
            new(90, 1430, 1020, 150), 110, new(90, 1600, 1020, 70), 48, Creme, Creme, "#FF3A3A3A"),
        new("Polaroid · 2 fotos", FormatoArte.Polaroid,
            [new(90, 90, 1020, 680), new(90, 800, 1020, 680)],
            new(90, 1530, 1020, 120), 90, new(90, 1660, 1020, 60), 42, Nevoa, Azulado, "#FF23324D"),
        new("Tirinha · 3 fotos", FormatoArte.Tirinha,
            [new(40, 40, 520, 390), new(40, 460, 520, 390), new(40, 880, 520, 390)],
            new(40, 1340, 520, 140), 64, new(40, 1500, 520, 60), 34, Rosado, Lilas, "#FF5A3050"),
        new("Tirinha · 4 fotos", FormatoArte.Tirinha,
            [new(40, 40, 520, 347), new(40, 417, 520, 347), new(40, 794, 520, 347), new(40, 1171, 520, 347)],
            new(40, 1570, 520, 110), 56, new(40, 1690, 520, 55), 30, Creme, Areia, "#FF4A3B2C"),
    ];

    /// <summary>Os modelos na ordem da lista do editor: o nome (a chave de <see cref="Criar"/>) e o formato.</summary>
    public static IReadOnlyList<(string nome, FormatoArte formato)> Lista { get; } =
        Modelos.Select(m => (m.Nome, m.Formato)).ToList();

    /// <summary>
    /// Um projeto novo do modelo: as fotos nos lugares do modelo, o nome do evento e a data em
    /// textos, e o fundo do modelo gravado em <paramref name="pastaRecursos"/> (se não der para
    /// gravar, fica só a cor de fundo).
    /// </summary>
    public static ProjetoLayout Criar(string nome, string nomeEvento, string data, string pastaRecursos)
    {
        Modelo modelo = Modelos.FirstOrDefault(m => m.Nome == nome)
            ?? throw new ArgumentException($"Modelo de layout desconhecido: {nome}.", nameof(nome));
        var projeto = new ProjetoLayout
        {
            Formato = modelo.Formato,
            CorFundo = Hex(modelo.FundoCima),
            ImagemFundo = GravarFundo(modelo, pastaRecursos),
        };
        foreach (Retangulo foto in modelo.Fotos)
        {
            projeto.Elementos.Add(new ElementoLayout
            {
                Tipo = TipoElemento.Foto,
                X = foto.X, Y = foto.Y, Largura = foto.Largura, Altura = foto.Altura,
            });
        }
        projeto.Elementos.Add(Texto(nomeEvento, modelo.Titulo, modelo.TamanhoTitulo, "Georgia", modelo.CorTexto, italico: true));
        projeto.Elementos.Add(Texto(data, modelo.Data, modelo.TamanhoData, "Segoe UI", modelo.CorTexto, italico: false));
        return projeto;
    }

    private static ElementoLayout Texto(string texto, Retangulo area, double tamanho, string fonte, string cor, bool italico) => new()
    {
        Tipo = TipoElemento.Texto,
        Texto = texto,
        X = area.X, Y = area.Y, Largura = area.Largura, Altura = area.Altura,
        Fonte = fonte,
        TamanhoFonte = tamanho,
        Italico = italico,
        Cor = cor,
        Alinhamento = AlinhamentoTexto.Centro,
    };

    /// <summary>Grava o fundo do modelo (se ainda não existe) e devolve o nome do arquivo, ou nulo se falhar.</summary>
    private static string? GravarFundo(Modelo modelo, string pastaRecursos)
    {
        string arquivo = "Fundo " + string.Concat(modelo.Nome.Where(c => char.IsLetterOrDigit(c) || c == ' ')).Replace("  ", " ") + ".png";
        try
        {
            Directory.CreateDirectory(pastaRecursos);
            string caminho = Path.Combine(pastaRecursos, arquivo);
            if (!File.Exists(caminho))
            {
                using SKBitmap fundo = DesenharFundo(modelo);
                File.WriteAllBytes(caminho, Imagens.ParaPng(fundo));
            }
            return arquivo;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Aviso("Não foi possível gravar o fundo do modelo " + modelo.Nome + ".", ex);
            return null;
        }
    }

    /// <summary>Degradê suave, círculos claros nos cantos e um fio de moldura.</summary>
    private static SKBitmap DesenharFundo(Modelo modelo)
    {
        var (largura, altura) = Formatos.Tamanho(modelo.Formato);
        var bitmap = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint { IsAntialias = true };
        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, altura),
            [modelo.FundoCima, modelo.FundoBaixo], SKShaderTileMode.Clamp);
        canvas.DrawRect(0, 0, largura, altura, paint);
        paint.Shader = null;
        float lado = Math.Min(largura, altura);
        paint.Color = SKColors.White.WithAlpha(70);
        canvas.DrawCircle(0, altura, lado * 0.45f, paint);
        canvas.DrawCircle(largura, 0, lado * 0.3f, paint);
        paint.Color = SKColor.Parse(modelo.CorTexto).WithAlpha(90);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 3;
        canvas.DrawRect(22, 22, largura - 44, altura - 44, paint);
        return bitmap;
    }

    private static string Hex(SKColor cor) => $"#{cor.Alpha:X2}{cor.Red:X2}{cor.Green:X2}{cor.Blue:X2}";
}
