/*
 * Tests emoji extraction from text, the split of the emoji catalogue into category tabs, and PNG
 * rendering of one emoji.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class EmojisTestes
{
    [Fact]
    public void SepararMantemOsEmojisDeVariosCodigosInteirosEDescartaOResto()
    {
        // The input mixes skin-tone, ZWJ family, flag, keycap and variation-selector sequences
        // with text. Each sequence must stay one item, the text and punctuation drop out, and the
        // repeated thumbs-up appears once.
        var emojis = Emojis.Separar("Festa: 👍🏽, 👨‍👩‍👧 🇧🇷 1️⃣ ❤️ é 👍🏽");

        Assert.Equal(["👍🏽", "👨‍👩‍👧", "🇧🇷", "1️⃣", "❤️"], emojis);
        Assert.Empty(Emojis.Separar(null));
    }

    [Fact]
    public void CategoriasDoCatalogoBatemComAListaDeCadaAba()
    {
        var todos = Emojis.Lista(null);
        var categorias = todos.Select(Emojis.CategoriaDe).Distinct().ToList();

        Assert.True(categorias.Count > 1);
        // The category counts summing to the full list means each emoji lands in exactly one tab.
        Assert.Equal(todos.Count, categorias.Sum(c => Emojis.Lista(c).Count));
        Assert.All(Emojis.Lista(categorias[1]), e => Assert.Equal(categorias[1], Emojis.CategoriaDe(e)));
        Assert.Equal("Outros", Emojis.CategoriaDe("🛸"));
    }

    [Fact]
    public void PngSaiQuadradoDoLadoPedido()
    {
        using var png = SKBitmap.Decode(Emojis.Png("😀", 64));

        Assert.Equal((64, 64), (png.Width, png.Height));
    }
}
