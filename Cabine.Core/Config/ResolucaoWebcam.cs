/*
 * The webcam resolution setting. Automatica (0) takes the webcam's best fast format; FullHd and Hd
 * cap the video format at 1920x1080 and 1280x720. Foto_Alta is not offered in the panel: a value
 * already stored is kept when the panel saves with the automatic entry selected.
 */
namespace Cabine.Core.Config;

/// <summary>Resolução pedida à webcam.</summary>
public enum ResolucaoWebcam
{
    /// <summary>A melhor da webcam (sem limite).</summary>
    Automatica = 0,
    /// <summary>Até 1920x1080.</summary>
    FullHd,
    /// <summary>Até 1280x720.</summary>
    Hd,
    /// <summary>Valor guardado fora das opções do painel; sem limite de tamanho.</summary>
    Foto_Alta
}
