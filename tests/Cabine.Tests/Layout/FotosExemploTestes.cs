/*
 * Tests the sample photos: picking an event type from words in the event name, and drawing every
 * type at the requested size.
 */
using Cabine.Core.Layout;

namespace Cabine.Tests.Layout;

public class FotosExemploTestes
{
    /// <summary>
    /// A name with no recognised word, such as Formatura, falls back to Geral.
    /// </summary>
    [Theory]
    [InlineData("Casamento Ana & Pedro", TipoExemplo.Casamento)]
    [InlineData("15 anos da Júlia", TipoExemplo.Debutante)]
    [InlineData("Aniversário 40 anos do Léo", TipoExemplo.Aniversario)]
    [InlineData("Confraternização da empresa", TipoExemplo.Corporativo)]
    [InlineData("Formatura", TipoExemplo.Geral)]
    public void SugerePeloNomeDoEvento(string nome, TipoExemplo esperado) =>
        Assert.Equal(esperado, FotosExemplo.SugerirPeloNome(nome));

    [Fact]
    public void CadaTipoDesenhaNoTamanhoDoEspaco()
    {
        // Every enum value, with sample numbers 1 to 3, must give exactly 150x400, a portrait
        // slot.
        foreach (var tipo in Enum.GetValues<TipoExemplo>())
            for (int numero = 1; numero <= 3; numero++)
            {
                using var foto = FotosExemplo.Gerar(tipo, numero, 150, 400);
                Assert.Equal((150, 400), (foto.Width, foto.Height));
            }
    }
}
