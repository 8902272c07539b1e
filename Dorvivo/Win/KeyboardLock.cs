/*
 * Installs a Windows low-level keyboard hook whose callback drops the keys used to switch away
 * from the foreground window while the Active predicate returns true, and passes every other key
 * on. Install and Dispose bracket the hook's lifetime. The delegate is stored in a field so the
 * garbage collector cannot collect it while native code still calls it.
 */
using System.Runtime.InteropServices;

namespace Dorvivo.Win;

/// <summary>
/// A low-level keyboard hook that swallows the Windows keys, Alt+Tab, Alt+Esc and Ctrl+Esc while
/// <see cref="Active"/> says so, so that nobody leaves the kiosk from the keyboard.
/// </summary>
internal sealed class KeyboardLock : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int LLKHF_ALTDOWN = 0x20;

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    private HookProc? _proc;                         // kept alive as long as the hook
    private IntPtr _hook;

    public Func<bool> Active { get; set; } = () => false;

    public void Install()
    {
        // A second Install does nothing while a hook is set.
        if (_hook != IntPtr.Zero) return;
        _proc = OnKey;
        try { _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            Logger.Write("Verrouillage du clavier indisponible : " + e.Message);   // not Windows
        }
    }

    private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must be passed on untouched. Active is asked on every key, so locking can
        // change without reinstalling the hook.
        if (code >= 0 && Active())
        {
            // lParam points to a KBDLLHOOKSTRUCT, with the virtual-key code at offset 0 and the
            // flags at offset 8, where LLKHF_ALTDOWN marks Alt held.
            var key = (Keys)Marshal.ReadInt32(lParam);
            bool alt = (Marshal.ReadInt32(lParam, 8) & LLKHF_ALTDOWN) != 0;
            // Ctrl is not in the flags, so its state comes from GetKeyState, where the high bit
            // set means down.
            bool ctrl = (GetKeyState((int)Keys.ControlKey) & 0x8000) != 0;
            // Returning non-zero without calling the next hook keeps the key from reaching other
            // applications.
            if (key is Keys.LWin or Keys.RWin || (alt && key is Keys.Tab or Keys.Escape) || (ctrl && key == Keys.Escape))
                return (IntPtr)1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int key);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);
}
