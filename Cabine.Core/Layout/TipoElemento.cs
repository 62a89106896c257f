/*
 * The kinds of piece a layout project holds, and the alignment and QR destination a piece can take.
 */
namespace Cabine.Core.Layout;

/// <summary>Tipo de peça do layout.</summary>
public enum TipoElemento
{
    /// <summary>Espaço de uma foto da sessão.</summary>
    Foto,
    Texto,
    /// <summary>Imagem de um arquivo (enfeite, logo, arte do cliente).</summary>
    Imagem,
    /// <summary>QR code com o link da foto ou da galeria.</summary>
    Qr,
    /// <summary>Retângulo colorido, com cantos e contorno.</summary>
    Forma,
}

/// <summary>Alinhamento das linhas de um texto.</summary>
public enum AlinhamentoTexto
{
    Esquerda,
    Centro,
    Direita,
}

/// <summary>Para onde o QR code da arte leva.</summary>
public enum DestinoQr
{
    /// <summary>A foto da sessão (o mesmo link do QR da tela final).</summary>
    FotoDaSessao,
    /// <summary>A galeria com todas as fotos do evento.</summary>
    GaleriaDoEvento,
}
