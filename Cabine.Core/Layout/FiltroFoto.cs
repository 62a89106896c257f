/* Filtro de cor aplicado às fotos do evento (revisão, folha impressa e cópia digital). */
namespace Cabine.Core.Layout;

/// <summary>Filtro de cor das fotos do evento.</summary>
public enum FiltroFoto
{
    Nenhum,
    PretoEBranco,
}
