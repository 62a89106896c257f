/*
 * Where things go on one art: the area of each photo slot with the pose it takes, and the QR codes.
 * Built from a template (ArteEvento.CalcularLayout) and read by the session, the assembler and the
 * previews. Poses run 1..FotosPorSessao; two slots may take the same pose.
 */
namespace Cabine.Core.Layout;

/// <summary>Os espaços de foto e os QR codes de uma arte, em pixels da arte.</summary>
public sealed class LayoutFolha
{
    /// <summary>
    /// Monta o layout dos recortes da arte: o recorte i recebe a pose <c>poses[i]</c> (sem ela, i + 1).
    /// </summary>
    public LayoutFolha(FormatoArte formato, int largura, int altura, IReadOnlyList<Retangulo> buracos,
        IReadOnlyList<int> poses, IEnumerable<ElementoLayout> qrs)
    {
        Formato = formato;
        Largura = largura;
        Altura = altura;
        Fotos = buracos.Select((area, i) => new FotoNaFolha(i < poses.Count && poses[i] > 0 ? poses[i] : i + 1, area)).ToList();
        Qrs = qrs.Select(q => new QrNaFolha(q)).ToList();
    }

    public FormatoArte Formato { get; }
    /// <summary>Tamanho da arte, em pixels.</summary>
    public int Largura { get; }
    public int Altura { get; }
    public List<FotoNaFolha> Fotos { get; }
    public List<QrNaFolha> Qrs { get; }

    /// <summary>Quantas poses a sessão tira.</summary>
    public int FotosPorSessao => Fotos.Count == 0 ? 0 : Fotos.Max(f => f.NumeroFoto);

    public bool TemQr => Qrs.Count > 0;

    /// <summary>Largura ÷ altura do (primeiro) espaço da pose; sem espaço para ela, 3:2 da câmera.</summary>
    public double ProporcaoFoto(int numero = 1)
    {
        var foto = Fotos.FirstOrDefault(f => f.NumeroFoto == numero);
        return foto == null || foto.Area.Altura <= 0 ? 1.5 : (double)foto.Area.Largura / foto.Area.Altura;
    }
}

/// <summary>Um espaço de foto: a pose que entra e a área dele na arte.</summary>
public sealed record FotoNaFolha(int NumeroFoto, Retangulo Area);

/// <summary>Um QR code da arte: a peça do layout (destino, cores, texto) e a área dela.</summary>
public sealed record QrNaFolha(ElementoLayout Elemento)
{
    public Retangulo Area => new((int)Math.Round(Elemento.X), (int)Math.Round(Elemento.Y),
        (int)Math.Round(Elemento.Largura), (int)Math.Round(Elemento.Altura));
}
