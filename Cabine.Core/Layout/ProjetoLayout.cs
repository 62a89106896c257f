/*
 * A layout project: the paper format, the background (colour or image) and the pieces in layer
 * order, the first at the bottom. Photo slots take the session's poses: a slot with NumeroDaFoto
 * set takes that pose, the others follow the layer order, and the numbers are then closed up so the
 * session takes poses 1..N with none missing.
 */
using System.Text.Json.Serialization;

namespace Cabine.Core.Layout;

/// <summary>Projeto do layout de uma arte, editado no editor de layout.</summary>
public sealed class ProjetoLayout
{
    public FormatoArte Formato { get; set; } = FormatoArte.FotoTira;
    public string CorFundo { get; set; } = "#FFFFFFFF";
    /// <summary>Imagem que cobre a folha inteira, na pasta de recursos do evento.</summary>
    public string? ImagemFundo { get; set; }
    /// <summary>As peças, da camada de baixo para a de cima.</summary>
    public List<ElementoLayout> Elementos { get; set; } = new();

    /// <summary>Tamanho da folha em pixels (300 dpi), dado pelo formato.</summary>
    [JsonIgnore]
    public (int Largura, int Altura) Tamanho => Formatos.Tamanho(Formato);

    /// <summary>Quantos espaços de foto o layout tem.</summary>
    [JsonIgnore]
    public int EspacosDeFoto => Elementos.Count(e => e.Tipo == TipoElemento.Foto);

    /// <summary>Quantas poses a sessão tira (espaços com a mesma pose contam uma vez).</summary>
    [JsonIgnore]
    public int FotosPorSessao => Poses().Distinct().Count();

    /// <summary>Os QR codes do layout, na ordem das camadas.</summary>
    [JsonIgnore]
    public List<ElementoLayout> Qrs => Elementos.Where(e => e.Tipo == TipoElemento.Qr).ToList();

    /// <summary>A pose de cada espaço de foto, na ordem das camadas.</summary>
    public List<int> Poses() => PosesDe(Elementos.Where(e => e.Tipo == TipoElemento.Foto).ToList());

    /// <summary>
    /// A pose de cada foto da lista: a escolhida em NumeroDaFoto ou, sem escolha, a posição na lista;
    /// depois as poses são numeradas de 1 em diante, sem buracos, na ordem dos números pedidos.
    /// Ex.: pedidos 1, 3, 3 viram 1, 2, 2.
    /// </summary>
    public static List<int> PosesDe(List<ElementoLayout> fotos)
    {
        var pedidas = fotos.Select((f, i) => f.NumeroDaFoto > 0 ? f.NumeroDaFoto : i + 1).ToList();
        var ordem = pedidas.Distinct().Order().ToList();
        return pedidas.Select(p => ordem.IndexOf(p) + 1).ToList();
    }

    /// <summary>Um texto novo no meio da folha, com a letra e a cor do último texto do layout.</summary>
    public ElementoLayout NovoTexto(string texto)
    {
        var (largura, altura) = Tamanho;
        var modelo = Elementos.LastOrDefault(e => e.Tipo == TipoElemento.Texto);
        var novo = modelo?.Copiar() ?? new ElementoLayout();
        novo.Tipo = TipoElemento.Texto;
        novo.Texto = texto;
        novo.Rotacao = 0;
        novo.Largura = Math.Round(largura * 0.8);
        novo.Altura = Math.Round(Math.Max(novo.TamanhoFonte * 1.6, altura * 0.08));
        novo.X = Math.Round((largura - novo.Largura) / 2);
        novo.Y = Math.Round((altura - novo.Altura) / 2);
        return novo;
    }
}
