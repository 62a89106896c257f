/*
 * Wraps small Windows integrations the booth needs: keeping the PC and display awake, having
 * Windows restart the program after an update, adding or removing the current-user startup entry,
 * and opening a folder in Explorer. Every method catches its own errors and only logs a warning,
 * so callers never see a failure.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Cabine.Core.Infra;
using Microsoft.Win32;

namespace Cabine.App.Infra;

internal static class Sistema
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    public static void ManterAcordado()
    {
        // With the continuous flag the request stays in force for the calling thread until that
        // thread changes it or ends.
        try { SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired); }
        catch (Exception e) { Log.Aviso("Não foi possível impedir a suspensão do Windows.", e); }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? linhaComando, int flags);

    /// <summary>
    /// Faz o Windows reabrir o programa depois de uma atualização do sistema. Sem isso, uma reinicialização de
    /// manutenção noturna deixaria a cabine apagada até alguém sentar na frente dela.
    /// </summary>
    public static void RegistrarReinicioAutomatico()
    {
        // Flags 0 exclude no restart case; the argument tells the new process it was restarted.
        try { RegisterApplicationRestart("--reiniciado", 0); }
        catch (Exception e) { Log.Aviso("Não foi possível registrar o reinício automático.", e); }
    }

    public static void IniciarComWindows(bool ligar)
    {
        try
        {
            // Opened for writing; if the Run key is missing nothing is changed.
            using var chave = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (chave == null) return;
            // The path is quoted so that a folder with spaces still starts; removing a missing
            // value doesn't throw.
            if (ligar) chave.SetValue("CabineFotos", "\"" + Environment.ProcessPath + "\"");
            else chave.DeleteValue("CabineFotos", false);
        }
        catch (Exception e) { Log.Aviso("Não foi possível ajustar o início com o Windows.", e); }
    }

    public static void AbrirPasta(string pasta)
    {
        try
        {
            // Created first, so Explorer opens the folder even before it exists; the quotes keep
            // paths with spaces whole.
            Directory.CreateDirectory(pasta);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + pasta + "\"") { UseShellExecute = true });
        }
        catch (Exception e) { Log.Aviso("Não foi possível abrir a pasta " + pasta + ".", e); }
    }
}
