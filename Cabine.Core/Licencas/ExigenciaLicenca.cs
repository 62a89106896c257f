/*
 * Whether this booth requires a licence: only once the cloud's policy switched it on (see
 * PoliticaLicenca). Where it is required and the licence does not clear the watermark, the booth
 * runs as a demonstration, with the watermark on the photos.
 */
using Cabine.Core.Config;

namespace Cabine.Core.Licencas;

/// <summary>Se a licença é exigida nesta cabine.</summary>
public static class ExigenciaLicenca
{
    /// <summary>A nuvem passou a exigir a licença neste computador.</summary>
    public static bool Exigida(ConfigCabine config) => config.ExigirLicencaNuvem;
}
