/*
 * Holds a connected USB device's id, name and maker as a record compared by value.
 */
namespace Cabine.App.Camera;

public sealed record DispositivoUsb(string Id, string Nome, string Fabricante);
