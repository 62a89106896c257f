/* A prévia de um modelo: a folha montada pelo mesmo Montador da impressão, com as fotos dadas
   (fotos de exemplo do evento, uma foto, um fundo) ou, sem elas, fotos de exemplo desenhadas do
   tipo do evento. Por padrão sai uma cópia só (a tirinha sem a segunda cópia ao lado). */
using Cabine.Core.Compartilhar;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Prévia de um modelo de arte com fotos de exemplo.</summary>
public static class PreviaModelo
{
    /// <summary>
    /// A folha do modelo montada (o chamador descarta). A pose n recebe fotos[n − 1], repetindo a
    /// lista quando há menos fotos que poses (uma foto só entra em todos os espaços); sem fotos,
    /// cada pose recebe uma foto de exemplo do <paramref name="tipo"/>. Com
    /// <paramref name="folhaInteira"/>, sai a folha como vai para a impressora; sem, uma cópia.
    /// </summary>
    public static SKBitmap Gerar(SKBitmap arte, LayoutFolha layout, TipoExemplo tipo, List<byte[]>? fotos,
        AjusteFoto ajuste, FiltroFoto filtro, bool folhaInteira = false, ConteudoQr? qr = null)
    {
        var bitmaps = new List<SKBitmap>();
        try
        {
            int maxLado = Math.Max(layout.Largura, layout.Altura);
            for (int numero = 1; numero <= layout.FotosPorSessao; numero++)
            {
                if (fotos is { Count: > 0 })
                {
                    bitmaps.Add(Imagens.AbrirFoto(fotos[(numero - 1) % fotos.Count], maxLado, 0));
                    continue;
                }
                // Uma pose sem espaço (numeração com falha) não aparece; leva um exemplo pequeno só para manter a ordem.
                Retangulo area = layout.Fotos.FirstOrDefault(f => f.NumeroFoto == numero)?.Area ?? new Retangulo(0, 0, 300, 200);
                bitmaps.Add(FotosExemplo.Gerar(tipo, numero, area.Largura, area.Altura));
            }
            SKBitmap folha = Montador.Montar(layout, arte, bitmaps, false, ajuste, filtro, qr);
            if (folhaInteira) return folha;
            using (folha)
            {
                return Montador.RecortarUmaCopia(folha, layout);
            }
        }
        finally
        {
            foreach (var bitmap in bitmaps) bitmap.Dispose();
        }
    }
}
