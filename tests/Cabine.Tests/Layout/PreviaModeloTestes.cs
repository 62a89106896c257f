using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class PreviaModeloTestes
{
    [Fact]
    public void UmaFotoDadaEntraEmTodasAsPosesEATirinhaSaiComUmaCopiaOuInteira()
    {
        string pasta = Directory.CreateTempSubdirectory().FullName;
        var projeto = ModelosLayout.Criar("Tirinha · 3 fotos", "Festa", "hoje", pasta);
        var (arte, buracos) = RenderizadorLayout.Renderizar(projeto, pasta, 1);
        using var _ = arte;
        var layout = new LayoutFolha(projeto.Formato, arte.Width, arte.Height, buracos, projeto.Poses(), []);
        using var vermelha = new SKBitmap(300, 200);
        vermelha.Erase(SKColors.Red);

        using var copia = PreviaModelo.Gerar(arte, layout, TipoExemplo.Fundo, [Imagens.ParaPng(vermelha)], new AjusteFoto(), FiltroFoto.Nenhum);
        using var inteira = PreviaModelo.Gerar(arte, layout, TipoExemplo.Pessoas, null, new AjusteFoto(), FiltroFoto.Nenhum, folhaInteira: true);

        Assert.Equal((600, 1800), (copia.Width, copia.Height));
        Assert.All(buracos, b => Assert.Equal(SKColors.Red, copia.GetPixel(b.X + b.Largura / 2, b.Y + b.Altura / 2)));
        Assert.Equal((1200, 1800), (inteira.Width, inteira.Height));
        Assert.NotEqual(SKColors.Red, inteira.GetPixel(buracos[0].X + 10, buracos[0].Y + 10));
        Directory.Delete(pasta, true);
    }
}
