/* A paleta de emojis da tela de enfeitar: o catálogo embutido por categoria, a separação do texto
   configurado no evento em emojis e o desenho de cada emoji como PNG quadrado. O desenho usa a
   fonte de emoji instalada (a que tiver o caractere); sem nenhuma, sai um marcador neutro. */
using System.Globalization;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Os emojis da paleta de enfeites.</summary>
public static class Emojis
{
    /// <summary>Categoria dos emojis que não estão no catálogo embutido.</summary>
    private const string Outros = "Outros";

    /// <summary>O catálogo embutido, na ordem das abas.</summary>
    private static readonly (string Categoria, string Texto)[] Catalogo =
    [
        ("Carinhas", "😀 😂 🥰 😍 😘 😎 🤩 🥳 😜 🤪 😇 🤗 😮 😱 🙈 🤠"),
        ("Amor", "❤️ 🧡 💛 💚 💙 💜 🤍 💖 💕 💘 💍 💋 💐 🌹 🥂 💑"),
        ("Festa", "🎉 🎊 🎈 🎂 🎁 🍾 🪩 🎵 🎤 🕺 💃 🏆 ⭐ ✨ 🎆 📸"),
        ("Acessórios", "👑 🎩 🧢 👒 🎓 🕶️ 👓 🎀 💄 👄 🥸 🤡 👻 😈 🦄 🌈"),
        ("Bichos", "🐶 🐱 🐻 🐼 🦊 🐸 🐵 🦁 🐯 🐷 🐰 🦋 🐝 🐙 🦖 🐧"),
        ("Comida", "🍕 🍔 🍟 🌭 🍿 🍩 🍦 🧁 🍓 🍉 🍋 🍒 🥑 🌮 ☕ 🍺"),
        ("Símbolos", "👍 👏 🙌 ✌️ 🤘 🫶 🔥 💯 💥 💫 ☀️ 🌙 ⚡ 💎 🇧🇷 ✅"),
    ];

    /// <summary>Os emojis do catálogo de uma categoria, ou todos quando a categoria é nula.</summary>
    public static List<string> Lista(string? categoria) =>
        Catalogo.Where(c => categoria is null || c.Categoria == categoria)
            .SelectMany(c => Separar(c.Texto))
            .Distinct()
            .ToList();

    /// <summary>
    /// Os emojis de um texto, na ordem em que aparecem e sem repetir. Cada emoji é um grafema
    /// inteiro (com tom de pele, junções e bandeiras); espaços, vírgulas e letras ficam de fora.
    /// </summary>
    public static List<string> Separar(string? texto)
    {
        var emojis = new List<string>();
        if (string.IsNullOrEmpty(texto)) return emojis;
        var elementos = StringInfo.GetTextElementEnumerator(texto);
        while (elementos.MoveNext())
        {
            string grafema = elementos.GetTextElement();
            if (EhEmoji(grafema) && !emojis.Contains(grafema)) emojis.Add(grafema);
        }
        return emojis;
    }

    /// <summary>A categoria do emoji no catálogo; fora dele, "Outros".</summary>
    public static string CategoriaDe(string emoji)
    {
        foreach (var (categoria, texto) in Catalogo)
        {
            if (Separar(texto).Contains(emoji)) return categoria;
        }
        return Outros;
    }

    /// <summary>O emoji desenhado num PNG quadrado de fundo transparente, com lado pixels.</summary>
    public static byte[] Png(string emoji, int lado)
    {
        lado = Math.Max(1, lado);
        using var bitmap = new SKBitmap(new SKImageInfo(lado, lado, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            using SKTypeface? fonte = FonteDe(emoji);
            if (fonte != null)
            {
                DesenharTexto(canvas, emoji, fonte, lado);
            }
            else
            {
                // Sem fonte que tenha o emoji: um marcador neutro, para o botão não sumir.
                using var marca = new SKPaint { Color = new SKColor(200, 200, 200, 160), IsAntialias = true };
                canvas.DrawCircle(lado / 2f, lado / 2f, lado * 0.4f, marca);
            }
        }
        using var imagem = SKImage.FromBitmap(bitmap);
        using var dados = imagem.Encode(SKEncodedImageFormat.Png, 100);
        return dados.ToArray();
    }

    /// <summary>Grafema com surrogate, símbolo gráfico, seletor de emoji ou tecla (1️⃣).</summary>
    private static bool EhEmoji(string grafema) =>
        grafema.Any(c => char.IsSurrogate(c) || c is '\uFE0F' or '\u20E3'
            || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.OtherSymbol);

    /// <summary>Uma fonte instalada com o primeiro caractere do emoji, ou nula.</summary>
    private static SKTypeface? FonteDe(string emoji)
    {
        int codigo = char.ConvertToUtf32(emoji, 0);
        SKTypeface? fonte = SKFontManager.Default.MatchCharacter(codigo);
        if (fonte != null && fonte.ContainsGlyph(codigo)) return fonte;
        fonte?.Dispose();
        return null;
    }

    /// <summary>Desenha o texto centrado e escalado para ocupar 90% do quadrado.</summary>
    private static void DesenharTexto(SKCanvas canvas, string emoji, SKTypeface fonte, int lado)
    {
        using var font = new SKFont(fonte, lado * 0.8f) { Subpixel = true };
        font.MeasureText(emoji, out SKRect limites);
        if (limites.Width <= 0 || limites.Height <= 0) return;
        float escala = lado * 0.9f / Math.Max(limites.Width, limites.Height);
        font.Size *= escala;
        font.MeasureText(emoji, out limites);
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
        canvas.DrawText(emoji, lado / 2f - limites.MidX, lado / 2f - limites.MidY, SKTextAlign.Left, font, paint);
    }
}
