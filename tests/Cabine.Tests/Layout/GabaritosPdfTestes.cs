using System.IO.Compression;
using System.Text;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class GabaritosPdfTestes
{
    [Fact]
    public void PdfTemUmaPaginaPorFormato()
    {
        using var pdf = new MemoryStream();
        GabaritosPdf.Gerar(pdf);

        string texto = Encoding.Latin1.GetString(pdf.ToArray());
        Assert.StartsWith("%PDF", texto);
        Assert.Contains($"/Count {Enum.GetValues<FormatoArte>().Length}", texto);
    }

    [Fact]
    public void ZipDeUmFormatoTemSoOsModelosDeleComOsEspacosTransparentes()
    {
        using var memoria = new MemoryStream();
        GabaritosPdf.GerarZip(memoria, FormatoArte.Tirinha);
        memoria.Position = 0;
        using var zip = new ZipArchive(memoria);

        var modelos = ModelosLayout.Lista.Where(m => m.formato == FormatoArte.Tirinha).ToList();
        Assert.Equal(modelos.Count + 1, zip.Entries.Count);
        Assert.NotNull(zip.GetEntry("medidas.txt"));
        foreach (var entrada in zip.Entries.Where(e => e.Name.EndsWith(".png")))
        {
            using var leitura = entrada.Open();
            using var gabarito = SKBitmap.Decode(leitura);
            Assert.Equal((600, 1800), (gabarito.Width, gabarito.Height));
            Assert.Equal(0, gabarito.GetPixel(300, 200).Alpha);   // dentro da primeira foto
            Assert.Equal(255, gabarito.GetPixel(5, 5).Alpha);     // a margem da arte
        }
        Assert.EndsWith("Tirinha.zip", GabaritosPdf.NomeZip(FormatoArte.Tirinha));
    }
}
