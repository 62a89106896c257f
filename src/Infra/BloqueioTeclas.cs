/*
 * Installs a system-wide low-level keyboard hook whose callback, Tratar, swallows the Windows keys
 * and the alt+tab, alt+esc and ctrl+esc combinations while Ativo is true, and passes every other
 * key on. Instalar must run before any blocking happens, and Dispose removes the hook.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Cabine.Core.Infra;

namespace Cabine.App.Infra;

/// <summary>
/// Gancho de teclado de baixo nível que impede o foco de sair do quiosque:
/// bloqueia a tecla Windows e os atalhos alt+tab, alt+esc e ctrl+esc.
/// </summary>
internal sealed class BloqueioTeclas : IDisposable
{
    /// <summary>
    /// The standard Win32 hook id and virtual-key codes used by Tratar.
    /// </summary>
    private const int WhKeyboardLl = 13;
    private const int VkTab = 0x09;
    private const int VkEscape = 0x1B;
    private const int VkLwin = 0x5B;
    private const int VkRwin = 0x5C;
    private const int VkControl = 0x11;
    /// <summary>
    /// The KBDLLHOOKSTRUCT flag bit that is set when Alt is held down.
    /// </summary>
    private const int LlkhfAltdown = 0x20;

    /// <summary>
    /// The delegate is kept in a field so the collector cannot reclaim it while the native hook
    /// still points at it.
    /// </summary>
    private readonly ProcTeclado _proc;
    private nint _gancho;

    /// <summary>
    /// When set to false, all keys pass through without removing the hook.
    /// </summary>
    public bool Ativo { get; set; } = true;

    public BloqueioTeclas()
    {
        _proc = Tratar;
    }

    public void Instalar()
    {
        try
        {
            using ProcessModule? modulo = Process.GetCurrentProcess().MainModule;
            // Thread id 0 makes the hook global. Its callbacks arrive through the installing
            // thread's message loop, so that thread must pump messages.
            _gancho = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(modulo?.ModuleName), 0);
            // A zero handle means no hook. The kiosk keeps running and the failure is only logged.
            if (_gancho == nint.Zero)
            {
                Log.Aviso("Não foi possível bloquear a tecla Windows.", null);
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível bloquear a tecla Windows.", ex);
        }
    }

    public void Dispose()
    {
        // Unhooks at most once. Later calls do nothing.
        if (_gancho != nint.Zero)
        {
            UnhookWindowsHookEx(_gancho);
            _gancho = nint.Zero;
        }
    }

    private nint Tratar(int codigo, nint wParam, nint lParam)
    {
        // Negative codes must go straight to the next hook, as the hook protocol requires.
        if (codigo >= 0 && Ativo)
        {
            var info = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            bool alt = (info.Flags & LlkhfAltdown) != 0;
            // The struct has no Ctrl flag, so the live key state is read instead. The high bit
            // means the key is down.
            bool ctrl = (GetAsyncKeyState(VkControl) & 0x8000) != 0;
            int vk = info.VkCode;

            bool bloqueia = vk is VkLwin or VkRwin
                || (alt && vk is VkTab or VkEscape)
                || (ctrl && vk == VkEscape);

            if (bloqueia)
            {
                // A nonzero return keeps the key from reaching other hooks and windows.
                return 1; // engole a tecla sem repassar
            }
        }

        return CallNextHookEx(_gancho, codigo, wParam, lParam);
    }

    /// <summary>
    /// Mirrors the native KBDLLHOOKSTRUCT field order so PtrToStructure reads it correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public int VkCode;
        public int ScanCode;
        public int Flags;
        public int Time;
        public nint ExtraInfo;
    }

    private delegate nint ProcTeclado(int codigo, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, ProcTeclado lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string lpModuleName);
}
