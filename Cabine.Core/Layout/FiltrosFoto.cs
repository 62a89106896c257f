/* Aplica o filtro de cor do evento a uma foto: devolve sempre um bitmap novo, que o chamador
   descarta, e o nome de cada filtro para a lista do painel. */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Os filtros de cor das fotos.</summary>
public static class FiltrosFoto
{
    /// <summary>Nome do filtro como aparece no painel do operador.</summary>
    public static string Nome(FiltroFoto filtro) => filtro switch
    {
        FiltroFoto.PretoEBranco => "Preto e branco",
        _ => "Sem filtro",
    };

    /// <summary>Uma cópia da foto com o filtro aplicado (sem filtro, a cópia igual).</summary>
    public static SKBitmap Aplicar(SKBitmap foto, FiltroFoto filtro)
    {
        var saida = new SKBitmap(new SKImageInfo(foto.Width, foto.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(saida);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint();
        if (filtro == FiltroFoto.PretoEBranco)
        {
            // Luminância (Rec. 709) nos três canais; o alfa passa inteiro.
            paint.ColorFilter = SKColorFilter.CreateColorMatrix(
            [
                0.2126f, 0.7152f, 0.0722f, 0, 0,
                0.2126f, 0.7152f, 0.0722f, 0, 0,
                0.2126f, 0.7152f, 0.0722f, 0, 0,
                0, 0, 0, 1, 0,
            ]);
        }
        canvas.DrawBitmap(foto, 0, 0, paint);
        return saida;
    }
}
