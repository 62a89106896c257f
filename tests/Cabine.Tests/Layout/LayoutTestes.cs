using Cabine.Core.Eventos;
using Cabine.Core.Layout;
using SkiaSharp;
using ZXing;

namespace Cabine.Tests.Layout;

public class LayoutTestes
{
    static readonly Retangulo BuracoA = new(100, 200, 700, 600), BuracoB = new(1000, 200, 700, 600);
    static readonly SKColor Verde = new(0, 160, 0);

    /// <summary>Arte 10x15 verde com dois recortes transparentes e um enfeite opaco dentro do primeiro.</summary>
    static SKBitmap ArteComDoisRecortes(int largura = 1800, int altura = 1200, params Retangulo[] buracos)
    {
        var arte = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(arte);
        canvas.Clear(Verde);
        using var limpar = new SKPaint { BlendMode = SKBlendMode.Clear };
        using var verde = new SKPaint { Color = Verde };
        foreach (var b in buracos.Length > 0 ? buracos : [BuracoA, BuracoB])
        {
            canvas.DrawRect(SKRect.Create(b.X, b.Y, b.Largura, b.Altura), limpar);
            canvas.DrawRect(SKRect.Create(b.X + 300, b.Y + 250, 40, 40), verde);
        }
        return arte;
    }

    static SKBitmap Cor(SKColor cor, int largura = 300, int altura = 200)
    {
        var foto = new SKBitmap(largura, altura);
        foto.Erase(cor);
        return foto;
    }

    static ResultadoAnalise AnalisarPng(SKBitmap bitmap)
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(pasta, "arte.png"), Imagens.ParaPng(bitmap));
        try { return AnalisadorArte.Analisar(Path.Combine(pasta, "arte.png")); }
        finally { Directory.Delete(pasta, true); }
    }

    static SKColor Meio(SKBitmap folha, Retangulo r) => folha.GetPixel(r.X + r.Largura / 4, r.Y + r.Altura / 2);

    [Fact]
    public void CadaFotoEntraNoSeuRecorteEAArteFicaPorCima()
    {
        using var arte = ArteComDoisRecortes();
        var layout = new ArteEvento
        {
            Formato = FormatoArte.FotoTira, LarguraArte = 1800, AlturaArte = 1200, Buracos = [BuracoA, BuracoB],
        }.CalcularLayout();
        using var vermelha = Cor(SKColors.Red);
        using var azul = Cor(SKColors.Blue);

        using var folha = Montador.Montar(layout, arte, [vermelha, azul], false, new AjusteFoto(), FiltroFoto.Nenhum, null);

        Assert.Equal((1800, 1200), (folha.Width, folha.Height));
        Assert.Equal(SKColors.Red, Meio(folha, BuracoA));
        Assert.Equal(SKColors.Blue, Meio(folha, BuracoB));
        Assert.Equal(Verde, folha.GetPixel(BuracoA.X + 320, BuracoA.Y + 270));   // enfeite por cima da foto
        Assert.Equal(Verde, folha.GetPixel(BuracoB.X - 5, BuracoB.Y + 100));     // borda da arte
    }

    [Fact]
    public void TirinhaSaiDuasVezesNaFolhaEUmaNaDigital()
    {
        var buraco = new Retangulo(50, 100, 500, 400);
        using var arte = ArteComDoisRecortes(600, 1800, buraco);
        var layout = new LayoutFolha(FormatoArte.Tirinha, 600, 1800, [buraco], [1], []);
        using var vermelha = Cor(SKColors.Red);

        using var folha = Montador.Montar(layout, arte, [vermelha], false, new AjusteFoto(), FiltroFoto.Nenhum, null);
        using var digital = Montador.RecortarUmaCopia(folha, layout);

        Assert.Equal((1200, 1800), (folha.Width, folha.Height));
        Assert.Equal(SKColors.Red, Meio(folha, buraco));
        Assert.Equal(SKColors.Red, Meio(folha, buraco with { X = buraco.X + 600 }));
        Assert.Equal((600, 1800), (digital.Width, digital.Height));
        Assert.Equal(SKColors.Red, Meio(digital, buraco));
    }

    [Fact]
    public void AnaliseAchaOsRecortesEViraEspacosDeFoto()
    {
        using var arte = ArteComDoisRecortes();
        var analise = AnalisarPng(arte);

        Assert.True(analise.Valida, string.Join(" ", analise.Erros));
        Assert.Equal(FormatoArte.FotoTira, analise.Formato);
        Assert.Equal([BuracoA, BuracoB], analise.Buracos);
        // Os espaços ficam embaixo da arte, que cobre a folha toda.
        var projeto = analise.Projeto("arte.png");
        Assert.Equal([TipoElemento.Foto, TipoElemento.Foto, TipoElemento.Imagem], projeto.Elementos.Select(e => e.Tipo));
        Assert.Equal((1000d, 600d), (projeto.Elementos[1].X, projeto.Elementos[1].Altura));

        // "Ajustar ao recorte": o espaço mal posto encaixa no recorte de baixo; sem recorte, nada.
        Assert.Equal(BuracoB, DetectorBuracos.AjustarAoRecorte(arte, new Retangulo(1100, 150, 400, 400)));
        Assert.Null(DetectorBuracos.AjustarAoRecorte(arte, new Retangulo(820, 900, 100, 100)));
    }

    [Theory]
    [InlineData(600, 600, "proporção")]
    [InlineData(1800, 1200, "recortes")]
    public void ArteSemFormatoOuSemRecorteNaoVale(int largura, int altura, string erro)
    {
        using var opaca = new SKBitmap(largura, altura);
        opaca.Erase(Verde);
        var analise = AnalisarPng(opaca);
        Assert.False(analise.Valida);
        Assert.Contains(erro, string.Join(" ", analise.Erros));
    }

    [Fact]
    public void ProjetoDesenhaFotoTextoEQrComOLinkDaSessao()
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        var projeto = new ProjetoLayout { Formato = FormatoArte.FotoTira };
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Foto, X = 100, Y = 100, Largura = 600, Altura = 400 });
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Texto, Texto = "Festa", X = 100, Y = 700, Largura = 600, Altura = 200, TamanhoFonte = 120 });
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Qr, X = 1200, Y = 300, Largura = 400, Altura = 400, TextoSemLink = "" });

        // O mesmo caminho do editor ao salvar e ao imprimir o teste.
        var (fundo, buracos) = RenderizadorLayout.Renderizar(projeto, pasta, 1d);
        using (fundo)
        {
            Assert.Equal([new Retangulo(100, 100, 600, 400)], buracos);
            Assert.Equal(0, fundo.GetPixel(400, 300).Alpha);
            Assert.Contains(Enumerable.Range(100, 600), x => fundo.GetPixel(x, 800).Red < 100);
            var layout = new ArteEvento
            {
                Formato = projeto.Formato, LarguraArte = fundo.Width, AlturaArte = fundo.Height,
                Buracos = buracos, Poses = projeto.Poses(), Qrs = projeto.Qrs.Select(q => q.Copiar()).ToList(),
            }.CalcularLayout();
            using var foto = Cor(SKColors.Red);

            const string link = "https://fotos.exemplo.test/f/ABC123";
            using var comLink = Montador.Montar(layout, fundo, [foto], false, new AjusteFoto(), FiltroFoto.Nenhum,
                new ConteudoQr(link, null, pasta, primarias: false));
            using var semLink = Montador.Montar(layout, fundo, [foto], false, new AjusteFoto(), FiltroFoto.Nenhum,
                new ConteudoQr(null, null, pasta, primarias: false));

            Assert.Equal(SKColors.Red, comLink.GetPixel(400, 300));
            Assert.Equal(link, LerQr(comLink));
            Assert.Null(LerQr(semLink));
        }
        Directory.Delete(pasta, true);
    }

    static string? LerQr(SKBitmap folha)
    {
        using var rgba = folha.Copy(SKColorType.Rgba8888);
        var fonte = new RGBLuminanceSource(rgba.Bytes, rgba.Width, rgba.Height, RGBLuminanceSource.BitmapFormat.RGBA32);
        var leitor = new BarcodeReaderGeneric { Options = { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true } };
        return leitor.Decode(fonte)?.Text;
    }

    [Theory]
    [InlineData(1800, 1200, FormatoArte.FotoTira)]
    [InlineData(3000, 2100, FormatoArte.FotoTira)]   // 7% fora, ainda 10x15
    [InlineData(1200, 1800, FormatoArte.Polaroid)]
    [InlineData(600, 1800, FormatoArte.Tirinha)]
    [InlineData(1000, 1000, null)]
    [InlineData(1800, 1400, null)]                   // 14% fora
    public void DetectaOFormatoPelaProporcao(int largura, int altura, FormatoArte? esperado)
    {
        Assert.Equal(esperado, Formatos.Detectar(largura, altura, 0.08));
    }

    [Fact]
    public void FotoAbreGiradaReduzidaESaiComDpi()
    {
        using var original = new SKBitmap(400, 200);
        using (var canvas = new SKCanvas(original))
        {
            canvas.Clear(SKColors.Red);
            using var azul = new SKPaint { Color = SKColors.Blue };
            canvas.DrawRect(200, 0, 200, 200, azul);
        }
        var jpeg = Imagens.ParaJpeg(original, 95, 300);
        Assert.Equal(1, jpeg[13]);
        Assert.Equal(300, jpeg[14] << 8 | jpeg[15]);

        using var foto = Imagens.AbrirFoto(jpeg, maxLado: 100, rotacaoGraus: 90);
        Assert.Equal((50, 100), (foto.Width, foto.Height));
        Assert.True(foto.GetPixel(25, 20).Red > 200);    // a esquerda foi para cima
        Assert.True(foto.GetPixel(25, 80).Blue > 200);

        // A câmera em pé marca a orientação no EXIF; a tela ignora a marca e gira só por
        // RotacaoCamera, e a folha tem de sair igual à tela.
        byte[] exif = [0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'M', (byte)'M', 0, 42,
            0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0];
        using var marcada = Imagens.AbrirFoto([.. jpeg[..2], .. exif, .. jpeg[2..]], maxLado: 100, rotacaoGraus: 90);
        Assert.Equal((50, 100), (marcada.Width, marcada.Height));
        Assert.True(marcada.GetPixel(25, 20).Red > 200);
    }
}
