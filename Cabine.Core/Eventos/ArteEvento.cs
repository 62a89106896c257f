/*
 * One art template of an event: the PNG in the event's folder, its paper format and size, the
 * photo holes found in it (in art pixels), the pose each hole shows, the QR codes drawn on it and
 * the framing of the photos. A template counts its poses from its holes; an imported art has none
 * until the operator marks them in the editor.
 */
using System.Text.Json.Serialization;
using Cabine.Core.Layout;

namespace Cabine.Core.Eventos;

/// <summary>Modelo de arte de um evento.</summary>
public sealed class ArteEvento
{
    /// <summary>Nome do modelo.</summary>
    public string Nome { get; set; } = "";
    /// <summary>Arquivo PNG da arte, na pasta do evento.</summary>
    public string Arquivo { get; set; } = "";
    /// <summary>O modelo é oferecido ao convidado.</summary>
    public bool Ativa { get; set; } = true;
    /// <summary>Formato do papel.</summary>
    public FormatoArte Formato { get; set; }
    /// <summary>Largura da arte, em pixels.</summary>
    public int LarguraArte { get; set; }
    /// <summary>Altura da arte, em pixels.</summary>
    public int AlturaArte { get; set; }
    /// <summary>Espaços das fotos na arte, em pixels da arte.</summary>
    public List<Retangulo> Buracos { get; set; } = [];
    /// <summary>Pose de cada espaço (mesma ordem de Buracos); vazia = uma pose por espaço.</summary>
    public List<int> Poses { get; set; } = [];
    /// <summary>QR codes desenhados na arte.</summary>
    public List<ElementoLayout> Qrs { get; set; } = [];
    /// <summary>Enquadramento das fotos nos espaços.</summary>
    public AjusteFoto Ajuste { get; set; } = new();

    /// <summary>Quantas fotos a sessão tira (0 enquanto os espaços não foram marcados).</summary>
    [JsonIgnore]
    public int FotosPorSessao => PosesDosBuracos().Distinct().Count();

    /// <summary>A pose (1 em diante) de cada espaço; sem poses gravadas, uma por espaço.</summary>
    public List<int> PosesDosBuracos() => Poses.Count == Buracos.Count && Poses.All(p => p > 0)
        ? [.. Poses]
        : [.. Enumerable.Range(1, Buracos.Count)];

    /// <summary>Onde entra cada foto e cada QR code nesta arte.</summary>
    public LayoutFolha CalcularLayout() => new(Formato, LarguraArte, AlturaArte, Buracos, PosesDosBuracos(), Qrs);
}
