/*
 * Works out where the program keeps its files. Machine-wide data goes under common application
 * data only when a real test write there succeeds; otherwise it falls back to the per-user local
 * folder. ConfigDir makes that choice once and caches it. Settings, logs and the fallback bridge
 * file build on ConfigDir, while the preset is always on the machine side and web profiles are
 * always in the local folder.
 */
namespace Dorvivo;

internal static class AppPaths
{
    public static string ProgramDataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorvivo");

    public static string LocalDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorvivo");

    /// <summary>
    /// Filled on the first read of ConfigDir and never checked again, so a permission change during
    /// the run has no effect.
    /// </summary>
    private static string? _configDir;

    // Partie machine si le dossier est accessible en écriture,
    // sinon partie LocalAppData pour l'utilisateur courant.
    public static string ConfigDir => _configDir ??= Writable(ProgramDataDir) ? ProgramDataDir : LocalDir;

    public static string SettingsFile => Path.Combine(ConfigDir, "dorvivo.json");

    /// <summary>
    /// Read from the machine folder whatever ConfigDir resolved to.
    /// </summary>
    public static string PresetFile => Path.Combine(ProgramDataDir, "preset.json");

    // Côté partie machine quand le fichier y existe ;
    // à défaut, dans le dossier de configuration.
    public static string BridgeFile
    {
        get
        {
            string machine = Path.Combine(ProgramDataDir, "bridge.json");
            // Example: ProgramDataDir is not writable but holds bridge.json; that file is still
            // returned, and ConfigDir is not even resolved.
            return File.Exists(machine) ? machine : Path.Combine(ConfigDir, "bridge.json");
        }
    }

    public static string LogDir => Path.Combine(ConfigDir, "logs");

    public static string WebProfileDir(string usage) => Path.Combine(LocalDir, usage);

    /// <summary>
    /// Creating LogDir resolves ConfigDir, which runs the write probe. Failures are swallowed so
    /// startup continues, and Logger then drops its lines.
    /// </summary>
    public static void EnsureDirectories()
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            Directory.CreateDirectory(LocalDir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Écriture réelle : CreateDirectory ne dit rien d'un dossier déjà existant.
    private static bool Writable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // The process id keeps the watchdog and UI processes from deleting each other's probe
            // file.
            string probe = Path.Combine(dir, $".ecriture-{Environment.ProcessId}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any failure, including the explorer launch, is logged rather than thrown.
    /// </summary>
    public static void OpenFolder(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception e)
        {
            Logger.Write("Ouverture du dossier impossible : " + e.Message);
        }
    }
}
