/*
 * Reads, through the spooler, a queue setting that System.Printing does not expose: the "Use
 * printer offline" mark (PRINTER_ATTRIBUTE_WORK_OFFLINE in PRINTER_INFO_2). A queue so marked
 * keeps its jobs and never prints, which is what the cut diagnostic needs for a safe copy and
 * what the status hint tells the operator to undo.
 */
using System.Runtime.InteropServices;

namespace Cabine.App.Impressao;

/// <summary>Conferências de configuração da fila que deixam a impressora sem imprimir.</summary>
internal static class ReparoImpressora
{
    /// <summary>PRINTER_ATTRIBUTE_WORK_OFFLINE.</summary>
    private const uint AtributoTrabalharOffline = 0x00000400;

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string nome, out nint handle, nint padroes);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinter(nint handle, int nivel, nint buffer, int tamanho, out int necessario);

    /// <summary>
    /// Se a fila está marcada "Usar impressora offline" no Windows; <c>null</c> quando não deu
    /// para ler a fila.
    /// </summary>
    public static bool? TrabalhaOffline(string fila)
    {
        if (!OpenPrinter(fila, out nint handle, nint.Zero)) return null;
        try
        {
            // The first call only asks for the size of PRINTER_INFO_2 with its strings.
            GetPrinter(handle, 2, nint.Zero, 0, out int necessario);
            if (necessario <= 0) return null;
            nint buffer = Marshal.AllocHGlobal(necessario);
            try
            {
                if (!GetPrinter(handle, 2, buffer, necessario, out _)) return null;
                // Attributes comes right after the 13 pointers that open PRINTER_INFO_2.
                uint atributos = (uint)Marshal.ReadInt32(buffer, 13 * IntPtr.Size);
                return (atributos & AtributoTrabalharOffline) != 0;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(handle); }
    }
}
