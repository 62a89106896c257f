/*
 * The two driver profiles of the photo printer that the operator can save from the printer's own
 * window: "tirinha" (with the two-inch cut) and "padrao". Each is kept in Config.PerfisDnp as the
 * Base64 of the driver's whole DEVMODE (public part plus the driver's private bytes), the form
 * ImpressaoGdi prints with. This class opens the driver's window over such bytes (or runs them
 * through the driver silently), turns them into a PrintTicket, reads the cut option ("CUT_..."
 * option names of DNP drivers) and describes a profile for the operator.
 */
using System.IO;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Cabine.App.Impressao;

/// <summary>As configurações do driver guardadas pela janela da impressora ("tirinha" e "padrao").</summary>
internal static class PerfisDnp
{
    private const int DmOutBuffer = 2;
    private const int DmInPrompt = 4;
    private const int DmInBuffer = 8;
    private const int IdOk = 1;
    private static readonly XNamespace Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string nome, out nint handle, nint padroes);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    /// <summary>
    /// Called once with null buffers for the size of the driver's DEVMODE, then with the buffers
    /// and the DM_* mode flags.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int DocumentProperties(nint janela, nint impressora, string nome, nint saida, nint entrada, int modo);

    /// <summary>Resumo de uma configuração guardada (ou da falta dela) para a operadora.</summary>
    public static string Descrever(PrintQueue fila, string? perfil)
    {
        if (perfil is null) return "Não guardada: vale a configuração montada pelo programa.";
        PrintTicket? ticket = Ticket(fila, perfil);
        if (ticket is null) return "Guardada, mas o driver desta impressora não a reconhece: configure de novo.";
        string papel = ticket.PageMediaSize is { Width: double l, Height: double a }
            ? $"papel {l / 96 * 25.4:0.#} x {a / 96 * 25.4:0.#} mm"
            : "papel do driver";
        string corte = Corte(ticket) switch
        {
            "CUT_2INCH" => "corte de 2 polegadas",
            "CUT_STANDARD" => "corte padrão",
            null => "sem opção de corte",
            string outro => "corte " + outro,
        };
        return $"Guardada pela janela da impressora ({Decodificar(perfil)!.Length} bytes): {papel}, {corte}.";
    }

    /// <summary>
    /// Os bytes com que a janela do driver abre: os guardados ou, sem eles, a configuração que o
    /// programa monta para a tirinha ou para o padrão.
    /// </summary>
    public static byte[] Inicial(PrintQueue fila, string? perfil, bool tirinha)
    {
        if (Decodificar(perfil) is { } guardados) return guardados;
        using PrintTicketConverter conversor = new(fila.Name, PrintTicketConverter.MaxPrintSchemaVersion);
        return conversor.ConvertPrintTicketToDevMode(ServicoImpressao.CriarTicket(fila, tirinha), BaseDevModeType.UserDefault);
    }

    /// <summary>
    /// Passa o DEVMODE pelo driver da fila e devolve o que o driver deixou; com
    /// <paramref name="exibir"/>, abre a janela do driver sobre <paramref name="janela"/>.
    /// <c>null</c> quando a operadora cancela ou o driver recusa.
    /// </summary>
    public static byte[]? PassarPeloDriver(nint janela, string fila, byte[] devMode, bool exibir = false)
    {
        if (!OpenPrinter(fila, out nint impressora, nint.Zero)) return null;
        try
        {
            int tamanho = DocumentProperties(janela, impressora, fila, nint.Zero, nint.Zero, 0);
            if (tamanho <= 0) return null;
            // The input buffer is at least the driver's size, so a shorter stored DEVMODE is
            // padded with zeros rather than read past its end.
            byte[] preenchida = new byte[Math.Max(tamanho, devMode.Length)];
            devMode.CopyTo(preenchida, 0);
            nint entrada = Marshal.AllocHGlobal(preenchida.Length);
            nint saida = Marshal.AllocHGlobal(tamanho);
            try
            {
                Marshal.Copy(preenchida, 0, entrada, preenchida.Length);
                int modo = DmInBuffer | DmOutBuffer | (exibir ? DmInPrompt : 0);
                if (DocumentProperties(janela, impressora, fila, saida, entrada, modo) != IdOk) return null;
                // dmSize + dmDriverExtra give the DEVMODE's full length.
                int total = Math.Min(tamanho, (ushort)Marshal.ReadInt16(saida, 68) + (ushort)Marshal.ReadInt16(saida, 70));
                byte[] resultado = new byte[total];
                Marshal.Copy(saida, resultado, 0, total);
                return resultado;
            }
            finally
            {
                Marshal.FreeHGlobal(entrada);
                Marshal.FreeHGlobal(saida);
            }
        }
        finally { ClosePrinter(impressora); }
    }

    /// <summary>A configuração guardada (Base64 do DEVMODE) como PrintTicket da fila; <c>null</c> sem ela ou se o driver não a lê.</summary>
    public static PrintTicket? Ticket(PrintQueue fila, string? perfil)
    {
        if (Decodificar(perfil) is not { } devMode) return null;
        try
        {
            using PrintTicketConverter conversor = new(fila.Name, PrintTicketConverter.MaxPrintSchemaVersion);
            return conversor.ConvertDevModeToPrintTicket(devMode, PrintTicketScope.JobScope);
        }
        catch (Exception ex) when (ex is PrintSystemException or ArgumentException)
        {
            Cabine.Core.Infra.Log.Aviso($"A configuração guardada não serve para a fila {fila.Name}.", ex);
            return null;
        }
    }

    /// <summary>A opção de corte do ticket (o nome "CUT_..." do driver da DNP, ex.: "CUT_2INCH"); <c>null</c> sem ela.</summary>
    public static string? Corte(PrintTicket ticket)
    {
        using MemoryStream xml = ticket.GetXmlStream();
        foreach (XElement opcao in XDocument.Load(xml).Descendants(Psf + "Option"))
        {
            string nome = (string?)opcao.Attribute("name") ?? "";
            string local = nome[(nome.IndexOf(':') + 1)..];
            if (local.StartsWith("CUT_", StringComparison.Ordinal)) return local;
        }
        return null;
    }

    /// <summary>Os bytes de uma configuração guardada; <c>null</c> sem ela ou com texto que não é Base64.</summary>
    internal static byte[]? Decodificar(string? perfil)
    {
        if (string.IsNullOrEmpty(perfil)) return null;
        try { return Convert.FromBase64String(perfil); }
        catch (FormatException) { return null; }
    }
}
