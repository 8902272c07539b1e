using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dorvivo.Win;

/// <summary>The few Windows calls of the screen: keeping the machine awake, opening through the shell.</summary>
internal static class Native
{
    private const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;

    /// <summary>Keeps the display and the system on while <paramref name="on"/>.</summary>
    public static void KeepAwake(bool on)
    {
        // ES_CONTINUOUS keeps the flags until the next call; passing it alone clears the display
        // and system requirements.
        try { SetThreadExecutionState(on ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED : ES_CONTINUOUS); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            Logger.Write("Mise en veille non bloquée : " + e.Message);   // not Windows
        }
    }

    /// <summary>Opens a file, a web address or an ms-settings: link as the shell would.</summary>
    public static void ShellOpen(string target)
    {
        // UseShellExecute is needed for web addresses and ms-settings: links. The process object
        // is released at once, and failures are logged, not thrown.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Logger.Write("Ouverture impossible (" + target + ") : " + e.Message); }
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
