/*
 * The kinds of camera the booth can drive. The operator's camera combo lists them in this order
 * (Canon, Webcam, Simulada, Nikon, Sony) and ContextoCabine builds the matching implementation.
 */
namespace Cabine.Core.Config;

/// <summary>Tipo de câmera ligada à cabine.</summary>
public enum TipoCamera
{
    /// <summary>Câmera Canon pelo cabo USB (EDSDK).</summary>
    Canon,
    /// <summary>Webcam USB.</summary>
    Webcam,
    /// <summary>Câmera de teste, sem aparelho.</summary>
    Simulada,
    /// <summary>Câmera Nikon pelo cabo USB (PTP).</summary>
    Nikon,
    /// <summary>Câmera Sony pelo cabo USB (PTP).</summary>
    Sony
}
