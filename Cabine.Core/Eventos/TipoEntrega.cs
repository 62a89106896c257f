/*
 * How an event delivers the photos: printed and digital (QR code, e-mail), digital only, or
 * printed only. TiposEntrega gives the code sent to the owner's panel.
 */
namespace Cabine.Core.Eventos;

/// <summary>Como o evento entrega as fotos.</summary>
public enum TipoEntrega
{
    /// <summary>Impressa e digital.</summary>
    Completa,
    /// <summary>Só digital (QR code, e-mail), sem impressora.</summary>
    SoDigital,
    /// <summary>Só impressa, sem QR code nem e-mail.</summary>
    SoImpressa
}

/// <summary>Códigos dos tipos de entrega.</summary>
public static class TiposEntrega
{
    /// <summary>Código do tipo de entrega para o painel do dono ("completa", "digital", "impressa").</summary>
    public static string Codigo(TipoEntrega tipo) => tipo switch
    {
        TipoEntrega.SoDigital => "digital",
        TipoEntrega.SoImpressa => "impressa",
        _ => "completa"
    };
}
