/*
 * Reads, writes and removes named string values in the current user's Run key, opening the key for
 * each call and closing it right after.
 */
using Dorvivo.Core;
using Microsoft.Win32;

namespace Dorvivo.Win;

/// <summary>The current user's Run key (HKCU\…\Run): what Windows starts at logon.</summary>
internal sealed class RegistryRunKeyStore : IRunKeyStore
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string? Get(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return key?.GetValue(name) as string;
    }

    public void Set(string name, string value)
    {
        // CreateSubKey opens the key for writing, creating it if absent.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue(name, value);
    }

    public void Delete(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        // A missing key or value is ignored, so deleting twice does nothing.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
