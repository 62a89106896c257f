using System.Runtime.InteropServices;

namespace Cabine.Core.Infra;

/// <summary>O som curto que confirma um toque nos botões do convidado.</summary>
public static class SomAcao
{
    /// <summary>Toca o som padrão do Windows; em outro sistema, não faz nada.</summary>
    public static void Tocar()
    {
        if (!OperatingSystem.IsWindows()) return;
        try { MessageBeep(0); }
        catch (Exception ex) { Log.Aviso("Falha ao tocar o som.", ex); }
    }

    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint tipo);
}
