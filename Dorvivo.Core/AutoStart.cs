using System;

namespace Dorvivo.Core;

/// <summary>
/// Boot startup, kept as a Run-key entry.
/// </summary>
public sealed class AutoStart
{
    private IRunKeyStore _store;
    private string _exe;

    /// <summary>The Run-key value name.</summary>
    public const string ValueName = "Dorvivo";

    /// <summary>The flag the registered command carries — see <see cref="Command"/>.</summary>
    public const string Argument = "--autostart";

    public AutoStart(IRunKeyStore store, string exePath)
    {
        _store = store;
        _exe = exePath;
    }

    /// <summary>
    /// The value written to the Run key — the quoted executable path followed by
    /// <see cref="Argument"/>.
    /// </summary>
    public string Command => "\"" + _exe + "\" " + Argument;

    /// <summary>
    /// A whitespace-only value counts as disabled, the same test Repair uses to treat an entry as
    /// absent.
    /// </summary>
    public bool IsEnabled => !string.IsNullOrWhiteSpace(_store.Get(ValueName));

    public void Enable() => _store.Set(ValueName, Command);

    public void Disable() => _store.Delete(ValueName);

    /// <summary>Enables or disables the entry.</summary>
    public void Set(bool enabled)
    {
        if (enabled) Enable();
        else Disable();
    }

    /// <summary>
    /// Rewrites a present entry to the current <see cref="Command"/>; an absent one is not
    /// recreated.
    /// <para/>
    /// Returns whether anything was rewritten.
    /// </summary>
    public bool Repair()
    {
        // The comparison trims and ignores case, so a stored command differing from Command only
        // in case or surrounding spaces is left alone.
        var stored = _store.Get(ValueName);
        // Only an entry that is missing or already holds the current command needs nothing.
        if (string.IsNullOrWhiteSpace(stored)
            || string.Equals(stored.Trim(), Command, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Overwrites in place. This runs only when some non-blank entry exists, so Repair never
        // enables autostart on its own.
        _store.Set(ValueName, Command);
        return true;
    }
}
