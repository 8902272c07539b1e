using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorvivo.Core;

/// <summary>
/// The device's chosen configuration: usage, location, unlocking PIN and lock, persisted as
/// JSON outside the page.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Used only for writing. Indentation does not affect what Parse accepts.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Whether the chosen device and address are locked against change.
    /// On by default.
    /// </summary>
    [JsonPropertyName("locked")]
    public bool Locked { get; set; } = true;

    /// <summary>
    /// The chosen device, stored as its id (see <see cref="DeviceTypes"/>) rather than as an
    /// enumeration value, so the file stays readable and survives reordering.
    /// </summary>
    [JsonPropertyName("usage")]
    public string? Usage { get; set; }

    /// <summary>
    /// The chosen location. Stored exactly as given; <see cref="ScreenUrl"/> is what gets loaded.
    /// </summary>
    [JsonPropertyName("address")]
    public string? Address { get; set; }

    /// <summary>
    /// A hash of the unlocking PIN — never the PIN itself.
    /// </summary>
    [JsonPropertyName("pinHash")]
    public string? PinHash { get; set; }

    /// <summary>
    /// The page as last seen.
    /// </summary>
    [JsonPropertyName("screen")]
    public string? Screen { get; set; }

    /// <summary>
    /// Whether developer tools can be opened despite the lock. Off by default.
    /// </summary>
    [JsonPropertyName("devTools")]
    public bool DevTools { get; set; }

    /// <summary>
    /// Consecutive wrong PINs, counted so attempting can be throttled.
    /// </summary>
    [JsonPropertyName("pinFailures")]
    public int PinFailures { get; set; }

    /// <summary>
    /// Until when attempting is refused, as a Unix timestamp; 0 when it is not.
    /// </summary>
    [JsonPropertyName("pinLockedUntil")]
    public long PinLockedUntil { get; set; }

    /// <summary>Settings read from JSON; empty or damaged JSON gives settings with nothing chosen.</summary>
    public static AppSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new AppSettings();
        }

        try
        {
            // The JSON literal null deserializes to null, which also falls back to empty settings.
            // Default options are used here, so keys must match the JsonPropertyName spellings
            // exactly.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (JsonException)
        {
            // A damaged file gives no reason to bar the machine from ever starting.
            return new AppSettings();
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>The chosen device, or none when the usage has never been written.</summary>
    [JsonIgnore]
    public DeviceType? Type => DeviceTypes.Parse(Usage);

    /// <summary>
    /// What gets loaded, built from the device and the address. <see langword="null"/> when no
    /// device is chosen.
    /// </summary>
    [JsonIgnore]
    public string? ScreenUrl =>
        Type is { } type ? DorvivoUrls.Build(type, Address) : null;

    /// <summary>Whether a configuration worth locking exists at all: a screen to load and a PIN.</summary>
    [JsonIgnore]
    public bool IsConfigured => ScreenUrl != null && PinHash != null;

    /// <summary>
    /// Fills in a first configuration from a <see cref="Preset"/>.
    /// <para/>
    /// Only ever a first one: <paramref name="preset"/> is ignored unless
    /// <see cref="IsConfigured"/> is still <see langword="false"/>, and it is applied only when
    /// it names a valid usage and location.
    /// <para/>
    /// Returns whether the device is configured afterwards.
    /// </summary>
    public bool ApplyPreset(Preset? preset)
    {
        // A device that is already configured is never overwritten by a preset; the call only
        // reports the current state.
        if (preset == null || IsConfigured)
        {
            return IsConfigured;
        }

        var type = DeviceTypes.Parse(preset.Usage);
        var address = preset.Address?.Trim();
        // All or nothing: nothing is written unless the usage parses and the trimmed address is
        // non-empty and parses as a location.
        if (type == null || string.IsNullOrEmpty(address) || DorvivoUrls.Parse(address) == null)
        {
            return false;
        }

        // The id is re-derived from the parsed type rather than copied from the preset text.
        Usage = DeviceTypes.Id(type.Value);
        Address = address;
        // An absent "locked" keeps the current value, which is true on a new instance.
        if (preset.Locked is { } locked)
        {
            Locked = locked;
        }

        // A missing or invalid PIN leaves PinHash untouched. On a fresh device, usage and address
        // are still written, but the call returns false because no PIN hash exists yet.
        if (PinHasher.IsValidPin(preset.Pin))
        {
            PinHash = PinHasher.Hash(preset.Pin!);
        }

        return IsConfigured;
    }
}

/// <summary>
/// A preconfiguration, for rolling out the same settings unsupervised.
/// </summary>
public sealed class Preset
{
    /// <summary>
    /// The <see cref="AppSettings.Usage"/> id.
    /// </summary>
    [JsonPropertyName("usage")]
    public string? Usage { get; set; }

    /// <summary>
    /// A location, per <see cref="AppSettings.ApplyPreset"/>. Only together with the usage,
    /// since one without the other is not a configuration.
    /// </summary>
    [JsonPropertyName("address")]
    public string? Address { get; set; }

    /// <summary>
    /// The PIN to set along with the preset's usage and location. Optional.
    /// </summary>
    [JsonPropertyName("pin")]
    public string? Pin { get; set; }

    /// <summary>
    /// Whether to lock from the start. Absent from a preset, the machine keeps the choice it
    /// had — locked by default.
    /// </summary>
    [JsonPropertyName("locked")]
    public bool? Locked { get; set; }

    /// <summary>A preset that could be read, or <see langword="null"/> when the text holds none.</summary>
    public static Preset? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Preset>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// <see cref="AppSettings"/> on disk — one file for the whole app.
/// </summary>
public sealed class SettingsStore
{
    public SettingsStore(string path) => Path = path;

    public string Path { get; }

    public AppSettings Load()
    {
        try
        {
            return File.Exists(Path) ? AppSettings.Parse(File.ReadAllText(Path)) : new AppSettings();
        }
        catch (IOException)
        {
            // Not there is the same as unreadable: the device simply asks for its setup again.
            return new AppSettings();
        }
        catch (UnauthorizedAccessException)
        {
            // A permission error is handled like a missing file: the device comes up unconfigured.
            return new AppSettings();
        }
    }

    /// <summary>
    /// Write-then-rename, so a reader never sees a half-written file.
    /// </summary>
    public void Save(AppSettings settings)
    {
        // Creates the parent folder on first save; this does nothing if it already exists.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // The temporary file sits beside the target, so the move stays in the same directory.
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, settings.ToJson());
        // If anything fails before this line, the previous file is left intact. overwrite replaces
        // it in one step.
        File.Move(tmp, Path, overwrite: true);
    }
}
