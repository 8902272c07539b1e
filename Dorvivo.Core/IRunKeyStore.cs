using System;
using System.Collections.Generic;

namespace Dorvivo.Core;

/// <summary>Named string values, as under a fixed registry key.</summary>
public interface IRunKeyStore
{
    /// <summary>The value, or null when absent.</summary>
    string? Get(string name);

    void Set(string name, string value);

    void Delete(string name);
}

/// <summary>
/// An in-memory <see cref="IRunKeyStore"/>, with names compared case-insensitively.
/// </summary>
public sealed class MemoryRunKeyStore : IRunKeyStore
{
    /// <summary>
    /// Names compare ignoring case, but values are stored exactly as given.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string? Get(string name) => Values.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// The indexer replaces any existing value for the name rather than throwing.
    /// </summary>
    public void Set(string name, string value) => Values[name] = value;

    /// <summary>
    /// Removing an absent name is a no-op.
    /// </summary>
    public void Delete(string name) => Values.Remove(name);
}
