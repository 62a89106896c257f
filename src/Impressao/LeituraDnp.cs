/*
 * A paper count read from a DNP printer: the prints left on the loaded roll and the printer's
 * serial number. The kiosk lowers Restantes locally (with a copy) as sheets go out, until the next
 * reading replaces it.
 */
namespace Cabine.App.Impressao;

/// <summary>O que a DNP informou: impressões restantes no rolo e o número de série.</summary>
internal sealed record LeituraDnp(int Restantes, string? Serie);
