/*
 * Checks the camera layer against hand-built PTP data blocks and against a simulated camera. A
 * small Bloco writer builds several kinds of data: little-endian property descriptions, Sony
 * all-properties blocks, device info and Nikon event lists. The parsers in AjustesPtp, InfoPtp,
 * PtpSony and PtpNikon must read these back, and must also handle cut-off input. Theories pin the
 * labels and magnitudes that ValoresPtp and ValoresCanon give to raw values, where one code can
 * mean different settings on Sony and Nikon. The last test drives CameraSimulada through the
 * CABINE_FOTOS_SIMULADAS environment variable, first without a folder of JPEGs and then with one.
 */
using System.Text;
using Cabine.App.Camera;
using Cabine.Core.Camera;
using SkiaSharp;

namespace Cabine.Tests.Camera;

public class CameraTestes
{
    /// <summary>Monta blocos PTP little-endian como a câmera manda.</summary>
    private sealed class Bloco
    {
        private readonly MemoryStream _m = new();
        private readonly BinaryWriter _w;
        public Bloco() => _w = new BinaryWriter(_m);
        public Bloco U8(byte v) { _w.Write(v); return this; }
        public Bloco U16(ushort v) { _w.Write(v); return this; }
        public Bloco I16(short v) { _w.Write(v); return this; }
        public Bloco U32(uint v) { _w.Write(v); return this; }
        /// <summary>
        /// A PTP string is a length byte counting characters plus the terminator, then UTF-16LE
        /// text ending in a null; an empty string is the single byte 0.
        /// </summary>
        public Bloco Texto(string t)
        {
            if (t.Length == 0) return U8(0);
            _w.Write((byte)(t.Length + 1)); _w.Write(Encoding.Unicode.GetBytes(t + "\0")); return this;
        }
        /// <summary>
        /// A PTP array is a 32-bit count followed by that many 16-bit values.
        /// </summary>
        public Bloco ListaU16(params ushort[] v) { U32((uint)v.Length); foreach (var x in v) U16(x); return this; }
        public byte[] Bytes() { _w.Flush(); return _m.ToArray(); }
    }

    [Fact]
    public void DescricaoEmListaEEmFaixaEValorParaEscrever()
    {
        // Nikon: ISO (UINT16), pode mudar, fábrica 100, atual 400, lista {100, 200, 400}.
        var lista = new Bloco().U16(0x500F).U16(0x0004).U8(1).U16(100).U16(400)
            .U8(2).U16(3).U16(100).U16(200).U16(400).Bytes();
        // The layout read here is: code, data type, get/set byte, factory value, current value,
        // form byte (2 for a list), then the list count and its items.
        var iso = AjustesPtp.LerDescricao(lista)!;
        Assert.Equal((ushort)0x500F, iso.Codigo);
        Assert.True(iso.PodeMudar);
        Assert.Equal(400, iso.Atual);
        Assert.Equal([100L, 200, 400], iso.Opcoes);

        // Compensação (INT16), só leitura, faixa de -1000 a 1000 de 500 em 500.
        var faixa = new Bloco().U16(0x5010).U16(0x0003).U8(0).I16(0).I16(-500)
            .U8(1).I16(-1000).I16(1000).I16(500).Bytes();
        // Here the form byte is 1, a range of minimum, maximum and step, which the parser expands
        // into the five values from -1000 to 1000.
        var comp = AjustesPtp.LerDescricao(faixa)!;
        Assert.False(comp.PodeMudar);
        Assert.Equal(-500, comp.Atual);
        Assert.Equal([-1000L, -500, 0, 500, 1000], comp.Opcoes);

        // Dropping the last three bytes removes the final 400 and half of the 200, so a
        // description cut inside its list must give null rather than a partial list.
        Assert.Null(AjustesPtp.LerDescricao(lista[..^3]));   // cortado no meio da lista
        // -500 as INT16 is 0xFE0C, written low byte first; type 0x0006 gives four little-endian
        // bytes, and an unknown type code throws.
        Assert.Equal(new byte[] { 0x0C, 0xFE }, AjustesPtp.BytesDoValor(-500, comp.Tipo));
        Assert.Equal(new byte[] { 0xFA, 0x00, 0x01, 0x00 }, AjustesPtp.BytesDoValor(0x000100FA, 0x0006));
        Assert.Throws<ArgumentException>(() => AjustesPtp.BytesDoValor(1, 0xFFFF));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TodosOsAjustesDaSonyNasDuasVersoesDoProtocolo(bool versao3)
    {
        // Two 32-bit words open the block, then the descriptions follow one after another.
        var b = new Bloco().U32(2).U32(0);
        // Balanço (UINT16), pode mudar e ativo, lista {Automático, Luz do dia}; a versão 3 repete a lista.
        b.U16(0x5005).U16(0x0004).U8(1).U8(1).U16(2).U16(4).U8(2).U16(2).U16(2).U16(4);
        // Sony descriptions carry an extra byte after the get/set byte. In version 3 a second list
        // follows the form, and the parser has to skip it, since the options stay {2, 4} in both
        // runs.
        if (versao3) b.U16(3).U16(2).U16(4).U16(0x8012);
        // Foto pronta na memória (UINT16), só mostra, sem forma.
        b.U16(0xD215).U16(0x0004).U8(0).U8(2).U16(0).U16(0x8001).U8(0);
        var dados = b.Bytes();

        var todos = AjustesPtp.LerTodosSony(dados);
        Assert.Equal([(ushort)0x5005, (ushort)0xD215], todos.Select(a => a.Codigo));
        Assert.Equal([2L, 4], todos[0].Opcoes);
        Assert.True(todos[0].PodeMudar);
        Assert.False(todos[1].PodeMudar);
        // TemFoto reads the current value of the 0xD215 entry from the same block.
        Assert.True(PtpSony.TemFoto(dados));
    }

    [Fact]
    public void InformacoesDoAparelhoEEventosDaNikon()
    {
        // The device info follows PTP order: standard version, vendor extension id and version,
        // extension text and functional mode. Then come the operation, event, property,
        // capture-format and image-format lists, and finally the manufacturer, model, version and
        // serial strings.
        var dados = new Bloco().U16(100).U32(0x0A).U16(100).Texto("microsoft.com: 1.0").U16(0)
            .ListaU16(0x1001, 0x90C0).ListaU16(0x4002).ListaU16(0x5007, 0xD10B).ListaU16().ListaU16(0x3801)
            .Texto("Nikon Corporation").Texto("Z 6_2").Texto("V1.50").Texto("123").Bytes();
        var info = InfoPtp.Ler(dados);
        Assert.Equal(0x0Au, info.Extensao);
        Assert.Contains((ushort)0x90C0, info.Comandos);
        Assert.Contains((ushort)0xD10B, info.Propriedades);
        Assert.Equal(("Nikon Corporation", "Z 6_2", "V1.50"), (info.Fabricante, info.Modelo, info.Versao));
        // NomesCameras maps model strings to commercial names, and CanonComOutroNome appends the
        // alternate name only where there is one.
        Assert.Equal("Nikon Z 6II", NomesCameras.Comercial("Nikon", info.Modelo));
        Assert.Equal("Sony α7R IVA", NomesCameras.Comercial("Sony", "ILCE-7RM4A"));
        Assert.Equal("Canon EOS 2000D (EOS Rebel T7)", NomesCameras.CanonComOutroNome("Canon EOS 2000D"));
        Assert.Equal("Canon EOS R100", NomesCameras.CanonComOutroNome("Canon EOS R100"));

        // Foto nova por ObjectAdded e na memória sem objeto (vira 0xFFFF0001); outro evento é ignorado.
        var eventos = new Bloco().U16(3).U16(0x4006).U32(0x5007).U16(0x4002).U32(0x11).U16(0xC101).U32(0).Bytes();
        // The event block is a 16-bit count, then pairs of code and 32-bit parameter; the result
        // keeps the events in order.
        Assert.Equal([0x11u, 0xFFFF0001u], PtpNikon.ObjetosNovos(eventos));
        // The first 40 bytes end inside the lists, so Ler throws instead of returning partial
        // info.
        Assert.Throws<InvalidDataException>(() => InfoPtp.Ler(dados[..40]));
    }

    /// <summary>
    /// The sony flag picks which meaning a code has. A fraction is split out of one 32-bit value,
    /// so 0x000100FA is 1 over 250 (0xFA) and 0x00020001 is 2 over 1. Exposure compensation is in
    /// thousandths, so 1333 is +1 1/3, and negatives use a Unicode minus. Unknown values fall back
    /// to the setting name plus hex, and an unknown code falls back to the bare number.
    /// </summary>
    [Theory]
    [InlineData(0x500F, 400L, false, "ISO 400")]
    [InlineData(0xD21E, 0xFFFFFFL, true, "ISO automático")]
    [InlineData(0x5007, 560L, true, "f/5.6")]
    [InlineData(0xD20D, 0x000100FAL, true, "1/250")]
    [InlineData(0xD20D, 0L, true, "Bulb")]
    [InlineData(0xD100, 0x00020001L, false, "2\"")]
    [InlineData(0x5010, -333L, false, "−1/3")]
    [InlineData(0x5010, 1333L, true, "+1 1/3")]
    [InlineData(0x5005, 0x8012L, false, "Temperatura (Kelvin)")]
    [InlineData(0x5004, 0x10L, true, "Só RAW")]
    [InlineData(0x5004, 2L, false, "JPEG fino")]
    [InlineData(0x5005, 0x9999L, false, "Balanço 0x9999")]
    [InlineData(0x1234, 42L, true, "42")]
    public void RotulosDosAjustesPtp(int codigo, long valor, bool sony, string esperado) =>
        Assert.Equal(esperado, ValoresPtp.Descrever((ushort)codigo, valor, sony));

    [Fact]
    public void NomesEGrandezasDosAjustesPtp()
    {
        Assert.Equal("Velocidade", ValoresPtp.Nome(0xD20D, sony: true));
        Assert.Equal("Ajuste 0xD20D", ValoresPtp.Nome(0xD20D));   // na Nikon o código é outro ajuste
        Assert.True(ValoresPtp.EhKelvin(0xD20F, sony: true));
        Assert.False(ValoresPtp.EhKelvin(0xD20F, sony: false));
        // Grandeza turns the shutter value into seconds, 1/250 = 0.004, and is null for the
        // automatic ISO value and for the white balance value tested.
        Assert.Equal(0.004, ValoresPtp.Grandeza(0xD20D, 0x000100FA, sony: true));
        Assert.Null(ValoresPtp.Grandeza(0xD21E, 0xFFFFFF, sony: true));
        Assert.Null(ValoresPtp.Grandeza(0x5005, 2, sony: false));
    }

    /// <summary>
    /// Canon property numbers are decimal here; an unlisted ISO value falls back to hex and an
    /// unknown property to the bare number.
    /// </summary>
    [Theory]
    [InlineData(1026u, 0x48u, "ISO 100")]
    [InlineData(1026u, 0x01u, "ISO 0x01")]
    [InlineData(262u, 1u, "Luz do dia")]
    [InlineData(263u, 5500u, "5500 K")]
    [InlineData(1031u, 0xFDu, "−1/3")]
    [InlineData(999u, 7u, "7")]
    public void RotulosDaCanon(uint propriedade, uint valor, string esperado) =>
        Assert.Equal(esperado, ValoresCanon.Descrever(propriedade, valor));

    [Fact]
    public async Task CameraSimuladaDaQuadrosEFotosDaPastaOuDesenhadas()
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        // Each helper JPEG is 300x200 in one flat colour, written to the folder under the given
        // name and returned for byte comparison.
        byte[] Jpeg(string nome, SKColor cor)
        {
            using var bmp = new SKBitmap(300, 200);
            bmp.Erase(cor);
            var bytes = bmp.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
            File.WriteAllBytes(Path.Combine(pasta, nome), bytes);
            return bytes;
        }
        var vermelha = Jpeg("a.jpg", SKColors.Red);
        var azul = Jpeg("b.jpg", SKColors.Blue);
        byte[]? ultimo = null;
        // Polls the latest live-view frame for up to ten seconds until its centre pixel passes the
        // check; Volatile pairs with the write made in the event handler.
        async Task<SKColor> QuadroNovo(Func<SKColor, bool> aceita)
        {
            var limite = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < limite)
            {
                var q = Volatile.Read(ref ultimo);
                if (q is not null)
                {
                    using var bmp = SKBitmap.Decode(q);
                    // Live-view frames are 960x640 whatever the size of the source picture.
                    Assert.Equal((960, 640), (bmp.Width, bmp.Height));
                    var cor = bmp.GetPixel(480, 320);
                    if (aceita(cor)) return cor;
                }
                await Task.Delay(20);
            }
            throw new TimeoutException("nenhum quadro do ao vivo");
        }

        using var camera = new CameraSimulada();
        camera.QuadroLiveView += q => Volatile.Write(ref ultimo, q);
        try
        {
            // The variable is process-wide, so it is cleared here for the drawn mode and cleared
            // again in finally.
            Environment.SetEnvironmentVariable("CABINE_FOTOS_SIMULADAS", null);
            camera.Iniciar();
            Assert.Equal(EstadoCamera.Pronta, camera.Estado);
            camera.LigarLiveView();
            await QuadroNovo(_ => true);
            // Without a folder the photo is drawn at 3000x2000.
            using (var desenhada = SKBitmap.Decode(await camera.TirarFotoAsync(CancellationToken.None)))
                Assert.Equal((3000, 2000), (desenhada.Width, desenhada.Height));

            // Com a pasta, o ao vivo mostra a foto que o próximo disparo entrega, em ordem e em roda.
            Environment.SetEnvironmentVariable("CABINE_FOTOS_SIMULADAS", pasta);
            // The folder takes effect without restarting the camera: the frame turns red, matching
            // a.jpg, the file the next shot returns.
            await QuadroNovo(c => c.Red > 200 && c.Blue < 60);
            Assert.Equal(vermelha, await camera.TirarFotoAsync(CancellationToken.None));
            await QuadroNovo(c => c.Blue > 200 && c.Red < 60);
            Assert.Equal(azul, await camera.TirarFotoAsync(CancellationToken.None));
            // After b.jpg the sequence wraps back to a.jpg, and each photo comes back byte for
            // byte as written.
            Assert.Equal(vermelha, await camera.TirarFotoAsync(CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CABINE_FOTOS_SIMULADAS", null);
            camera.Dispose();
            Directory.Delete(pasta, true);
        }
    }
}
