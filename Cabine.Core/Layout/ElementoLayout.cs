/*
 * One piece of a layout project: a photo slot, a text, an image, a QR code or a shape. Position and
 * size are in sheet pixels (300 dpi); colours are "#AARRGGBB" strings. Saved as JSON with the
 * project, so every field is a plain settable property.
 */
namespace Cabine.Core.Layout;

/// <summary>Peça do layout da arte.</summary>
public sealed class ElementoLayout
{
    public TipoElemento Tipo { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Largura { get; set; }
    public double Altura { get; set; }
    /// <summary>Giro em graus, no sentido do relógio, em volta do centro (foto e QR não giram).</summary>
    public double Rotacao { get; set; }
    /// <summary>Opacidade de 0 a 1 (o QR sai sempre opaco).</summary>
    public double Opacidade { get; set; } = 1;

    /// <summary>Cor do texto, da forma ou da letra embaixo do QR.</summary>
    public string Cor { get; set; } = "#FF000000";
    /// <summary>Espessura da borda (foto) ou do contorno (forma), em pixels; 0 = sem.</summary>
    public double Borda { get; set; }
    public string CorBorda { get; set; } = "#FFFFFFFF";
    /// <summary>Raio dos cantos arredondados, em pixels.</summary>
    public double Cantos { get; set; }

    /// <summary>Pose que entra neste espaço de foto (1 = primeira); 0 segue a ordem das camadas.</summary>
    public int NumeroDaFoto { get; set; }

    /// <summary>Arquivo da imagem, na pasta de recursos do evento.</summary>
    public string? Arquivo { get; set; }

    /// <summary>O texto (no QR, o que vai escrito embaixo dele).</summary>
    public string Texto { get; set; } = "";
    /// <summary>Nome da família da letra.</summary>
    public string Fonte { get; set; } = "Segoe UI";
    /// <summary>Arquivo TTF/OTF da letra na pasta de recursos do evento, quando não é uma letra do sistema.</summary>
    public string? ArquivoFonte { get; set; }
    public double TamanhoFonte { get; set; } = 60;
    public bool Negrito { get; set; }
    public bool Italico { get; set; }
    public AlinhamentoTexto Alinhamento { get; set; } = AlinhamentoTexto.Centro;
    /// <summary>Espaço a mais entre as letras, em pixels.</summary>
    public double EspacoLetras { get; set; }

    public DestinoQr Destino { get; set; }
    public string CorQuadradinhos { get; set; } = "#FF101010";
    /// <summary>Cor do fundo do QR; vazio = branco.</summary>
    public string CorFundoQr { get; set; } = "";
    /// <summary>Margem em volta do QR, em quadradinhos.</summary>
    public int MargemQr { get; set; } = 4;
    /// <summary>O que aparece no lugar do QR quando não há link; vazio = nada.</summary>
    public string TextoSemLink { get; set; } = "";

    /// <summary>Uma cópia independente da peça.</summary>
    public ElementoLayout Copiar() => (ElementoLayout)MemberwiseClone();
}
