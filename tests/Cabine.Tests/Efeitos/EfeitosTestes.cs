/*
 * Tests the photo effects on small synthetic bitmaps: chroma key with three key colours,
 * ready-made backgrounds chosen by photo orientation, reflection removal, skin smoothing, two
 * artistic effects and background replacement through a person segmentation model. Each test
 * paints known colours at known places, runs ProcessadorFoto.Processar or ChromaKey.Previa, and
 * samples pixels whose expected colour follows from that layout. Files go to a temporary folder
 * owned by the test instance. The segmentation test writes its own minimal ONNX model there.
 */
using System.Text;
using Cabine.Core.Efeitos;
using SkiaSharp;

namespace Cabine.Tests.Efeitos;

public sealed class EfeitosTestes : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, and
    /// Dispose deletes it with everything inside.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("efeitos").FullName;

    public void Dispose() => Directory.Delete(_pasta, true);

    /// <summary>Foto 60x40 com a tela da cor dada e uma pessoa (retângulo cor de pele) no meio.</summary>
    private static SKBitmap FotoComTela(SKColor tela, SKColor pessoa)
    {
        // The person rectangle spans x 20 to 40 and y 10 to 30, so pixel (30, 20) is person and
        // pixels such as (3, 3) or (55, 35) are screen.
        var foto = new SKBitmap(new SKImageInfo(60, 40, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var c = new SKCanvas(foto);
        c.Clear(tela);
        using var p = new SKPaint { Color = pessoa };
        c.DrawRect(20, 10, 20, 20, p);
        return foto;
    }

    /// <summary>
    /// The PNG is 30x20, smaller than the 60x40 photos, so the checks at (3, 3) and (55, 35) show
    /// the background reaches both far corners of the result.
    /// </summary>
    private string ImagemSolida(string nome, SKColor cor)
    {
        using var b = new SKBitmap(30, 20);
        b.Erase(cor);
        var caminho = Path.Combine(_pasta, nome);
        using var png = b.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(caminho, png.ToArray());
        return caminho;
    }

    /// <summary>
    /// Only red, green and blue are compared, each within the tolerance, and alpha is ignored. With
    /// the default 12, an expected 200 accepts 188 to 212.
    /// </summary>
    private static void Perto(SKColor esperado, SKColor real, int tolerancia = 12) =>
        Assert.True(Math.Abs(esperado.Red - real.Red) <= tolerancia && Math.Abs(esperado.Green - real.Green) <= tolerancia
            && Math.Abs(esperado.Blue - real.Blue) <= tolerancia, $"esperado {esperado}, veio {real}");

    /// <summary>
    /// The custom case uses a purple screen, so the key has to come from the colour sampled off the
    /// photo.
    /// </summary>
    [Theory]
    [InlineData(CorTelaVerde.Verde, 0, 177, 64)]
    [InlineData(CorTelaVerde.Azul, 0, 71, 187)]
    [InlineData(CorTelaVerde.ChavePersonalizada, 150, 40, 200)]
    public void TelaVerdeTrocaATelaPeloFundoEMantemAPessoa(CorTelaVerde cor, byte r, byte g, byte b)
    {
        var pele = new SKColor(220, 170, 140);
        using var foto = FotoComTela(new SKColor(r, g, b), pele);
        var fundo = ImagemSolida("fundo.png", new SKColor(200, 30, 30));
        // A cor personalizada é a que o operador pega tocando na tela da foto de teste.
        var escolhida = ChromaKey.CorDoPonto(foto, 0.05, 0.05);
        Assert.True(ChromaKey.CorDeTela(escolhida));
        // The fifth argument is the switch that TirarReflexoTiraOVerdeDaPeleSemMexerNaLuz turns on
        // and off. The other numbers stay the same in every case.
        var ajustes = new OpcoesTelaVerde(cor, escolhida, 50, 30, true, false);

        using var pronta = ProcessadorFoto.Processar(foto, new OpcoesEfeitos(ModoFundo.TelaVerde, fundo, TelaVerde: ajustes), null);
        Assert.Equal((60, 40), (pronta.Width, pronta.Height));
        // Both screen corners must take the red background, while the centre keeps the skin tone.
        Perto(new SKColor(200, 30, 30), pronta.GetPixel(3, 3));
        Perto(new SKColor(200, 30, 30), pronta.GetPixel(55, 35));
        Perto(pele, pronta.GetPixel(30, 20));

        // Sem a imagem do fundo a foto sai como veio; a prévia acusa quando a tela não está na foto.
        using var semFundo = ProcessadorFoto.Processar(foto, new OpcoesEfeitos(ModoFundo.TelaVerde, Path.Combine(_pasta, "x.png"), TelaVerde: ajustes), null);
        // x.png is never written, so a missing background file must leave even screen pixels
        // exactly as they were, without throwing.
        Assert.Equal(foto.GetPixel(3, 3), semFundo.GetPixel(3, 3));
        using var previa = ChromaKey.Previa(foto, fundo, ajustes, null, out var nenhumaCor);
        Assert.False(nenhumaCor);
        // A grey screen gives nothing to key. The preview reports this through nenhumaCor, and
        // CorDeTela rejects the grey sampled at (0, 0).
        using var cinza = FotoComTela(new SKColor(128, 128, 128), pele);
        using var previaCinza = ChromaKey.Previa(cinza, fundo, ajustes, null, out nenhumaCor);
        Assert.True(nenhumaCor);
        Assert.False(ChromaKey.CorDeTela(ChromaKey.CorDoPonto(cinza, 0, 0)));
    }

    /// <summary>
    /// Only the _h path is passed. A 60x40 landscape photo must come out red from it. A 40x60
    /// portrait photo must come out blue, which can only come from the _v file beside it.
    /// </summary>
    [Theory]
    [InlineData(60, 40, 200, 30, 30)]
    [InlineData(40, 60, 30, 30, 200)]
    public void FundoProntoSaiNaVersaoDaOrientacaoDaFoto(int largura, int altura, byte r, byte g, byte b)
    {
        // Como na escolha do convidado: foto em pé usa a versão vertical (_v) do fundo pronto.
        var deitado = ImagemSolida("praia_h.jpg", new SKColor(200, 30, 30));
        // The returned path is not needed; the _v file only has to exist next to the _h one.
        ImagemSolida("praia_v.jpg", new SKColor(30, 30, 200));
        using var foto = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        // The whole photo is the standard green, so every pixel is screen and (5, 5) shows the
        // background directly.
        foto.Erase(new SKColor(0, 177, 64));
        using var pronta = ProcessadorFoto.Processar(foto, new OpcoesEfeitos(ModoFundo.TelaVerde, deitado), null);
        Perto(new SKColor(r, g, b), pronta.GetPixel(5, 5));
    }

    [Fact]
    public void TirarReflexoTiraOVerdeDaPeleSemMexerNaLuz()
    {
        // This skin has green above red. Its luma, 170·299 + 190·587 + 140·114 = 178,320, may move
        // by at most about 3,300 under the final range, roughly 3 levels in 255.
        var peleEsverdeada = new SKColor(170, 190, 140);
        using var foto = FotoComTela(new SKColor(0, 177, 64), peleEsverdeada);
        var fundo = ImagemSolida("fundo.png", SKColors.White);
        using var com = ChromaKey.Previa(foto, fundo, new OpcoesTelaVerde(CorTelaVerde.Verde, null, 50, 30, true, false), null, out _);
        using var sem = ChromaKey.Previa(foto, fundo, new OpcoesTelaVerde(CorTelaVerde.Verde, null, 50, 30, false, false), null, out _);
        // With the switch off, the skin must stay within 1 of the input, so any change seen with
        // it on comes from reflection removal.
        Perto(peleEsverdeada, sem.GetPixel(30, 20), 1);
        var limpa = com.GetPixel(30, 20);
        Assert.True(limpa.Green < limpa.Red, $"o verde ficou: {limpa}");
        Assert.InRange(limpa.Red * 299 + limpa.Green * 587 + limpa.Blue * 114, 175_000, 181_000);
    }

    [Fact]
    public void PeleSuaveAlisaSoAPele()
    {
        // Metade pele, metade azul, as duas com ruído em xadrez.
        using var foto = new SKBitmap(new SKImageInfo(80, 40, SKColorType.Rgba8888, SKAlphaType.Premul));
        for (int y = 0; y < 40; y++)
            for (int x = 0; x < 80; x++)
            {
                // The noise alternates +10 and -10 with the parity of x + y. On row 20, x = 20
                // gets red 220 and x = 21 gets red 200, a 20-level step that smoothing must bring
                // under 8.
                int ruido = (x + y) % 2 == 0 ? 10 : -10;
                foto.SetPixel(x, y, x < 40 ? new SKColor((byte)(210 + ruido), (byte)(160 + ruido), (byte)(130 + ruido))
                                           : new SKColor((byte)(40 + ruido), (byte)(60 + ruido), (byte)(200 + ruido)));
            }

        using var pronta = ProcessadorFoto.Processar(foto, new OpcoesEfeitos(ModoFundo.Nenhum, null, PeleSuave: true), null);
        Assert.Equal((80, 40), (pronta.Width, pronta.Height));
        Assert.True(Math.Abs(pronta.GetPixel(20, 20).Red - pronta.GetPixel(21, 20).Red) < 8, "a pele não ficou lisa");
        // Columns 60 and 61 carry opposite noise in the blue half. Both must stay byte-identical,
        // so smoothing touches only skin-coloured areas.
        Assert.Equal(foto.GetPixel(60, 20), pronta.GetPixel(60, 20));
        Assert.Equal(foto.GetPixel(61, 20), pronta.GetPixel(61, 20));
    }

    [Theory]
    [InlineData(EfeitoArtistico.Desenho)]
    [InlineData(EfeitoArtistico.Quadrinhos)]
    public void EfeitoArtisticoMudaAFotoEMantemOTamanho(EfeitoArtistico efeito)
    {
        // The blue ground and the yellow-orange person give both effects a strong edge at x = 20.
        using var foto = FotoComTela(new SKColor(40, 120, 200), new SKColor(230, 180, 60));
        using var pronta = ProcessadorFoto.Processar(foto, new OpcoesEfeitos(ModoFundo.Nenhum, null, Artistico: efeito), null);
        Assert.Equal((60, 40), (pronta.Width, pronta.Height));
        Assert.NotEqual(foto.GetPixel(5, 5), pronta.GetPixel(5, 5));
        // A borda da pessoa vira traço escuro; longe dela, o desenho é claro e o quadrinho tem a cor em níveis.
        var longe = pronta.GetPixel(5, 5);
        // This is integer luma from 0 to 255. The scan over x 17 to 22 on row 20 crosses the
        // person's left side and keeps the darkest value. That value must be more than 40 below
        // the far pixel.
        static int Luz(SKColor c) => (c.Red * 299 + c.Green * 587 + c.Blue * 114) / 1000;
        var borda = Enumerable.Range(17, 6).Min(x => Luz(pronta.GetPixel(x, 20)));
        Assert.True(borda < Luz(longe) - 40, $"sem contorno: {borda} perto de {longe}");
        // Far from the edge, the sketch must be a neutral grey above 200. The comic effect must
        // put each channel on one of five levels about 64 apart.
        if (efeito == EfeitoArtistico.Desenho) Assert.True(longe.Red == longe.Green && longe.Green == longe.Blue && longe.Red > 200);
        else Assert.All(new[] { longe.Red, longe.Green, longe.Blue }, c => Assert.Contains(c, new byte[] { 0, 63, 127, 191, 255 }));
        // Um valor gravado que não é efeito conhecido vira Nenhum.
        Assert.Equal(EfeitoArtistico.Nenhum, EfeitosArtisticos.Valido((EfeitoArtistico)99));
    }

    [Fact]
    public void EncontrarModeloPegaOPrimeiroOnnxNaOrdemDasPastas()
    {
        var vazia = Directory.CreateDirectory(Path.Combine(_pasta, "vazia")).FullName;
        var com = Directory.CreateDirectory(Path.Combine(_pasta, "com")).FullName;
        var outra = Directory.CreateDirectory(Path.Combine(_pasta, "outra")).FullName;
        // Folder order beats file names. outra holds 0.onnx, which would sort before A.onnx, but
        // com comes first in the list. leia.txt is passed over, and a missing or empty folder
        // yields null.
        foreach (var f in new[] { "b.onnx", "A.onnx", "leia.txt" }) File.WriteAllText(Path.Combine(com, f), "");
        File.WriteAllText(Path.Combine(outra, "0.onnx"), "");

        Assert.Null(SegmentadorPessoas.EncontrarModelo([Path.Combine(_pasta, "nao-existe"), vazia]));
        Assert.Equal(Path.Combine(com, "A.onnx"), SegmentadorPessoas.EncontrarModelo([Path.Combine(_pasta, "nao-existe"), vazia, com, outra]));
    }

    [Fact]
    public void TrocaDeFundoUsaAMascaraDoModelo()
    {
        // Modelo mínimo: a "pessoa" é o que é claro (média dos canais), [1,3,16,16] -> [1,1,16,16].
        var pasta = Directory.CreateDirectory(Path.Combine(_pasta, "Modelos")).FullName;
        // The model's mask is the mean of the three channels. The near-black background (5, 5, 5)
        // therefore gives a low mask and the white person a high one.
        File.WriteAllBytes(Path.Combine(pasta, "pessoas.onnx"), ModeloMediaDosCanais(16));
        // The ! holds because pessoas.onnx was just written to this folder.
        using var ia = new SegmentadorPessoas(SegmentadorPessoas.EncontrarModelo([pasta])!);
        var branco = new SKColor(250, 250, 250);
        using var foto = FotoComTela(new SKColor(5, 5, 5), branco);
        var fundo = ImagemSolida("fundo.png", new SKColor(30, 60, 220));
        var opcoes = new OpcoesEfeitos(ModoFundo.Imagem, fundo);
        Assert.True(opcoes.UsaIa);

        using var pronta = ProcessadorFoto.Processar(foto, opcoes, ia);
        Assert.Equal((60, 40), (pronta.Width, pronta.Height));
        Perto(new SKColor(30, 60, 220), pronta.GetPixel(2, 2));
        Perto(branco, pronta.GetPixel(30, 20));
        // Sem a IA, o fundo fica como veio.
        using var semIa = ProcessadorFoto.Processar(foto, opcoes, null);
        // With a null segmenter, the same options leave the background pixel exactly as it was.
        Assert.Equal(foto.GetPixel(2, 2), semIa.GetPixel(2, 2));
    }

    /// <summary>ONNX (protobuf à mão): ReduceMean no eixo dos canais, opset 13.</summary>
    private static byte[] ModeloMediaDosCanais(int lado)
    {
        // V is a protobuf base-128 varint: 7 bits per byte, lowest first, high bit set while more
        // bytes follow, so 300 becomes 0xAC 0x02. N writes a varint field (tag = field << 3). C
        // writes a length-delimited field (wire type 2) holding its concatenated parts. T writes a
        // UTF-8 string.
        static byte[] V(long v) { var l = new List<byte>(); do { var b = (byte)(v & 0x7F); v >>= 7; l.Add(v != 0 ? (byte)(b | 0x80) : b); } while (v != 0); return [.. l]; }
        static byte[] N(int campo, long v) => [.. V(campo << 3), .. V(v)];
        static byte[] C(int campo, params byte[][] partes) { var d = partes.SelectMany(p => p).ToArray(); return [.. V(campo << 3 | 2), .. V(d.Length), .. d]; }
        static byte[] T(int campo, string s) => C(campo, Encoding.UTF8.GetBytes(s));
        // Tensor writes an ONNX value info: a name, then a tensor type with element type 1 (float)
        // and one dim_value per dimension.
        byte[] Tensor(int campo, string nome, params long[] dims) =>
            C(campo, T(1, nome), C(2, C(1, N(1, 1), C(2, dims.Select(d => C(1, N(1, d))).ToArray()))));
        // This is a single ReduceMean node from x to y. It has an integer-list attribute axes =
        // [1] (type 7) and an integer attribute keepdims = 1 (type 2), so the channel axis
        // collapses to 1 and the output stays rank 4.
        var no = C(1, T(1, "x"), T(2, "y"), T(4, "ReduceMean"),
            C(5, T(1, "axes"), N(8, 1), N(20, 7)), C(5, T(1, "keepdims"), N(3, 1), N(20, 2)));
        // The input x is declared 1x3xNxN and the output y 1x1xNxN, with N the lado argument.
        var grafo = C(7, no, T(2, "g"), Tensor(11, "x", 1, 3, lado, lado), Tensor(12, "y", 1, 1, lado, lado));
        // Field 1 sets IR version 7, and field 8 imports opset 13, where ReduceMean still takes
        // axes as an attribute.
        return [.. N(1, 7), .. C(8, T(1, ""), N(2, 13)), .. grafo];
    }
}
