/*
 * Checks how BridgeConfig reads its JSON settings. Values that are given override the defaults,
 * damaged or missing input falls back to the defaults with an error text where one applies, and
 * the enabled setting decides per device type whether the bridge runs.
 */
using Dorvivo.Core.Bridge;

namespace Dorvivo.Core.Tests;

public class ConfigTests
{
    [Fact]
    public void Json_is_merged_into_the_defaults()
    {
        // The input has a leading comment, a trailing comma and the port as a string, so parsing
        // must tolerate all three: "17400" still becomes 17400, and the empty origin is dropped
        // from the list.
        var cfg = BridgeConfig.FromJson("""
            // réglages du comptoir
            {"port": "17400", "printer": {"name": "Comptoir", "cut": false,}, "display": {"welcome": ["BIENVENUE"]}, "allowedOrigins": ["https://a.example", ""]}
            """);

        Assert.Null(cfg.LoadError);
        Assert.Equal(17400, cfg.Port);
        // Only the name and cut are given, so columns, codepage and printer type keep their
        // defaults of 48, cp858 and auto.
        Assert.Equal(("Comptoir", 48, "cp858", "auto", false), (cfg.PrinterName, cfg.Columns, cfg.Codepage, cfg.PrinterType, cfg.Cut));
        // A welcome array with one entry fills the first line and leaves the second line empty.
        Assert.Equal(("BIENVENUE", ""), cfg.Welcome);
        Assert.Equal(["https://a.example"], cfg.AllowedOrigins);
        Assert.Equal(("epson", 20, 9100), (cfg.DisplayProtocol, cfg.DisplayColumns, cfg.PrinterPort));
    }

    [Fact]
    public void Damaged_or_missing_files_fall_back_to_the_defaults()
    {
        // Truncated JSON sets LoadError but still yields a usable config with the default port.
        var bad = BridgeConfig.FromJson("{\"port\": ");
        Assert.NotNull(bad.LoadError);
        Assert.Equal(BridgeConfig.DefaultPort, bad.Port);
        Assert.Equal("objet JSON attendu", BridgeConfig.FromJson("[1]").LoadError);

        // A fresh GUID file name under the temp folder is certain not to exist, and a missing file
        // is not treated as an error.
        var missing = BridgeConfig.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        Assert.Null(missing.LoadError);
        Assert.Equal(("DORVIVO", "Caisse prete"), missing.Welcome);

        // An empty welcome array keeps the default first line but clears the second.
        Assert.Equal(("DORVIVO", ""), BridgeConfig.FromJson("""{"display": {"welcome": []}}""").Welcome);
    }

    [Theory]
    [InlineData("\"auto\"", true, false)]
    [InlineData("true", true, true)]
    [InlineData("\"oui\"", true, true)]
    [InlineData("\"1\"", true, true)]
    [InlineData("false", false, false)]
    [InlineData("\"non\"", false, false)]
    [InlineData("0", false, false)]
    public void Enabled_follows_the_setting_or_the_usage(string value, bool forPos, bool forKds)
    {
        // The $$ raw string keeps single braces literal, and {{value}} inserts the raw JSON token.
        var cfg = BridgeConfig.FromJson($$"""{"enabled": {{value}}}""");
        // "auto" enables the bridge for POS but not for KDS. A null device type gives the same
        // answer as KDS, so an unset usage counts as not needing the bridge.
        Assert.Equal((forPos, forKds), (cfg.IsEnabledFor(DeviceType.Pos), cfg.IsEnabledFor(DeviceType.Kds)));
        Assert.Equal(forKds, cfg.IsEnabledFor(null));
    }
}
