/*
 * Appends timestamped lines, tagged with the process id, to one log file, renaming it to a ".1"
 * copy once it passes 2 MiB. Write failures never reach the caller.
 */
namespace Dorvivo;

using System.Text;

internal static class Logger
{
    private const long MaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Serializes writers within one process only; the watchdog and UI processes share the same
    /// file.
    /// </summary>
    private static readonly object Lock = new();

    public static string FilePath => Path.Combine(AppPaths.LogDir, "dorvivo.log");

    public static void Write(string message)
    {
        string line =
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Environment.ProcessId}] {message}{Environment.NewLine}";

        lock (Lock)
        {
            try
            {
                string path = FilePath;
                // The size check runs before appending, so the file can exceed MaxBytes by one
                // line, and overwrite keeps a single older copy.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    File.Move(path, path + ".1", overwrite: true);
                }

                File.AppendAllText(path, line, Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // La journalisation ne doit jamais faire échouer l'appelant.
            }
        }
    }
}
