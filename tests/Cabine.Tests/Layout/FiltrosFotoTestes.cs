/*
 * Tests the black-and-white filter on four pure pixels. It also checks that FiltroFoto.Nenhum
 * returns identical pixels.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class FiltrosFotoTestes
{
    [Fact]
    public void PretoEBrancoTiraACorEMantemOTomESemFiltroNaoMexe()
    {
        using var foto = new SKBitmap(new SKImageInfo(4, 1, SKColorType.Rgba8888, SKAlphaType.Premul));
        foto.SetPixel(0, 0, new SKColor(255, 0, 0));
        foto.SetPixel(1, 0, new SKColor(0, 200, 0));
        foto.SetPixel(2, 0, new SKColor(0, 0, 255));
        foto.SetPixel(3, 0, SKColors.White);

        using var pb = FiltrosFoto.Aplicar(foto, FiltroFoto.PretoEBranco);
        using var igual = FiltrosFoto.Aplicar(foto, FiltroFoto.Nenhum);

        for (int x = 0; x < 4; x++)
        {
            var c = pb.GetPixel(x, 0);
            Assert.True(c.Red == c.Green && c.Green == c.Blue, $"pixel {x} ficou colorido: {c}");
            Assert.Equal(foto.GetPixel(x, 0), igual.GetPixel(x, 0));
        }
        // O verde é mais claro que o vermelho, que é mais claro que o azul; o branco fica branco.
        Assert.True(pb.GetPixel(1, 0).Red > pb.GetPixel(0, 0).Red);
        // With the usual luma weights 299/587/114, green 200 gives about 117, red 255 about 76 and
        // blue 255 about 29, matching the order asserted.
        Assert.True(pb.GetPixel(0, 0).Red > pb.GetPixel(2, 0).Red);
        Assert.True(pb.GetPixel(3, 0).Red >= 254);
    }
}
