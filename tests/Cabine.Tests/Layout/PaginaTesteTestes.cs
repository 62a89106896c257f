using Cabine.Core.Layout;

namespace Cabine.Tests.Layout;

public class PaginaTesteTestes
{
    [Theory]
    [InlineData(FormatoArte.FotoTira, 1800, 1200)]
    [InlineData(FormatoArte.Polaroid, 1200, 1800)]
    [InlineData(FormatoArte.Tirinha, 1200, 1800)]   // duas tirinhas, para conferir o corte
    public void PaginaSaiNoTamanhoDaFolhaQueAImpressoraRecebe(FormatoArte formato, int largura, int altura)
    {
        using var pagina = PaginaTeste.Gerar(formato);

        Assert.Equal((largura, altura), (pagina.Width, pagina.Height));
        if (formato == FormatoArte.Tirinha)
            Assert.Equal(pagina.GetPixel(300, 900), pagina.GetPixel(900, 900));
    }
}
