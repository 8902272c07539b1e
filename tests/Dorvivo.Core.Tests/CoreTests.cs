/*
 * Covers the helpers under the shell that need no UI: parsing an address into host and slug,
 * building and vetting screen URLs, PIN hashing and lockout, the corner-tap gesture, settings
 * persistence, the run-at-logon entry and the crash restart policy. Times are passed in as plain
 * numbers or fixed DateTimeOffsets, so no test waits on a clock.
 */
namespace Dorvivo.Core.Tests;

public class UrlTests
{
    /// <summary>
    /// The host and slug come out lowercased. With a path, the slug is the segment after a screen
    /// prefix, or the only segment, and any query or fragment is ignored.
    /// </summary>
    [Theory]
    [InlineData("chez-paul", "chez-paul.dorvivo.fr", "chez-paul")]
    [InlineData("https://chez-paul.dorvivo.fr/pos/chez-paul?x=1#top", "chez-paul.dorvivo.fr", "chez-paul")]
    [InlineData("HTTP://Dorvivo.fr/Le-Bistrot", "dorvivo.fr", "le-bistrot")]
    [InlineData("le-bistrot.dorvivo.fr", "le-bistrot.dorvivo.fr", "le-bistrot")]
    [InlineData("admin-preview.example/kds/essai", "admin-preview.example", "essai")]
    public void Parse_finds_host_and_slug(string input, string host, string slug) =>
        Assert.Equal(new DorvivoUrls.Target(host, slug), DorvivoUrls.Parse(input));

    /// <summary>
    /// Each rejected input covers one rule: empty input, a slug that starts with a dash, the www
    /// host, a foreign host, a lookalike suffix, and a screen prefix with no slug.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("-paul")]
    [InlineData("www.dorvivo.fr")]
    [InlineData("https://evil.example/pos/paul")]
    [InlineData("dorvivo.fr.evil.example")]
    [InlineData("dorvivo.fr/pos")]
    public void Parse_refuses_what_is_not_a_restaurant(string input) => Assert.Null(DorvivoUrls.Parse(input));

    [Fact]
    public void Build_gives_each_screen_and_only_allowed_https_urls_pass()
    {
        // A bare slug becomes an https URL on its own subdomain, and Call adds a suffix to the KDS
        // path. A full URL on a foreign host gives null rather than a URL.
        Assert.Equal("https://paul.dorvivo.fr/pos/paul", DorvivoUrls.Build(DeviceType.Pos, "paul"));
        Assert.Equal("https://paul.dorvivo.fr/kiosk/paul", DorvivoUrls.Build(DeviceType.Kiosk, "paul"));
        Assert.Equal("https://paul.dorvivo.fr/kds/paul/appel", DorvivoUrls.Build(DeviceType.Call, "https://paul.dorvivo.fr/kds/paul"));
        Assert.Null(DorvivoUrls.Build(DeviceType.Kds, "https://ailleurs.example/paul"));

        // Only https passes. An explicit :443 is accepted, but any other port, user info in the
        // URL, or a host that merely ends with the domain text is refused.
        Assert.True(DorvivoUrls.IsAllowedUrl("https://paul.dorvivo.fr:443/pos/paul"));
        Assert.False(DorvivoUrls.IsAllowedUrl("http://paul.dorvivo.fr/pos/paul"));
        Assert.False(DorvivoUrls.IsAllowedUrl("https://paul.dorvivo.fr:8443/"));
        Assert.False(DorvivoUrls.IsAllowedUrl("https://moi@paul.dorvivo.fr/"));
        Assert.False(DorvivoUrls.IsAllowedUrl("https://evildorvivo.fr/"));
        Assert.True(DorvivoUrls.IsExternalWebUrl("http://www.example.org/"));
        Assert.False(DorvivoUrls.IsExternalWebUrl("file:///C:/Windows"));
        // Parse trims the text and accepts a French name for the kitchen screen.
        Assert.Equal(DeviceType.Kds, DeviceTypes.Parse(" Cuisine "));
    }
}

public class PinTests
{
    [Fact]
    public void Hash_verifies_only_the_same_pin()
    {
        // With a fixed salt and 1000 iterations, the stored string reads version$iterations$hex
        // salt$hex hash, as the prefix check shows.
        var stored = PinHasher.Hash("4821", [1, 2, 3, 4], 1000);

        Assert.StartsWith("v1$1000$01020304$", stored);
        Assert.True(PinHasher.Verify("4821", stored));
        // Hash without a salt or iteration count still verifies, so Verify must read both back
        // from the stored string.
        Assert.True(PinHasher.Verify("4821", PinHasher.Hash("4821")));
        Assert.False(PinHasher.Verify("4822", stored));
        // Bad hex, an unknown version, zero iterations and a null PIN all make Verify return false
        // instead of throwing.
        Assert.False(PinHasher.Verify("4821", "v1$1000$zz$00"));
        Assert.False(PinHasher.Verify("4821", "v2$1000$01$02"));
        Assert.False(PinHasher.Verify("4821", "v1$0$01$02"));
        Assert.False(PinHasher.Verify(null, stored));
        // Eight digits are accepted, while three digits or a letter are refused.
        Assert.True(PinHasher.IsValidPin("12345678"));
        Assert.False(PinHasher.IsValidPin("123"));
        Assert.False(PinHasher.IsValidPin("12a4"));
    }

    [Fact]
    public void Hash_is_pbkdf2_sha256()
    {
        // RFC 7914 §11 test vector: PBKDF2-HMAC-SHA256("passwd", "salt", 1).
        var stored = PinHasher.Hash("passwd", "salt"u8.ToArray(), 1);
        Assert.Equal("55ac046e56e3089fec1691c22544b605f94185216dde0465e68b9d57c20dacbc", stored.Split('$')[3]);
    }

    [Fact]
    public void Five_wrong_pins_in_a_row_lock_for_a_minute()
    {
        int failures = 0;
        long until = 0;
        // The first four failures only raise the count, and the lock end stays 0.
        for (int i = 0; i < 4; i++) (failures, until) = PinLockout.OnFailure(failures, 1000);
        Assert.Equal((4, 0L), (failures, until));
        // The fifth failure resets the count to 0 and returns a lock end of now plus one minute:
        // 1000 + 60 000 = 61 000 ms.
        Assert.Equal((0, 61_000L), PinLockout.OnFailure(failures, 1000));
    }

    [Fact]
    public void Corner_taps_count_within_the_window_only()
    {
        // Five taps inside 3000 ms trigger the gesture. The taps at 0, 3500, 4000, 4500 and 5000
        // span 5000 ms, so they do not fire. At 6000 the tap at 0 has left the window, leaving
        // five taps across 2500 ms, so it fires. The false at 6100 shows the count restarts after
        // a trigger.
        var taps = new CornerTapDetector(5, 3000);
        Assert.False(taps.OnTap(0));
        for (long t = 3500; t <= 5000; t += 500) Assert.False(taps.OnTap(t));
        Assert.True(taps.OnTap(6000));
        Assert.False(taps.OnTap(6100));
        taps.Reset();
        // Four taps and then Reset: without the reset, the tap at 8005 would be the fifth tap
        // within the window.
        for (long t = 0; t < 4; t++) taps.OnTap(8000 + t);
        taps.Reset();
        Assert.False(taps.OnTap(8005));
    }
}

public class SettingsTests
{
    [Fact]
    public void Settings_round_trip_and_damage_means_unconfigured()
    {
        // IsConfigured needs a usage, an address and a PIN hash, and ScreenUrl is built from the
        // usage and the address.
        var s = new AppSettings { Usage = "kds", Address = "paul", PinHash = PinHasher.Hash("1234") };
        Assert.True(s.IsConfigured);
        Assert.Equal("https://paul.dorvivo.fr/kds/paul", s.ScreenUrl);

        // Locked was never set, yet it comes back true after the round trip.
        var back = AppSettings.Parse(s.ToJson());
        Assert.Equal((DeviceType.Kds, "paul", true), (back.Type, back.Address, back.Locked));
        Assert.Contains("\"pinHash\"", s.ToJson());
        // JSON that cannot be parsed gives an unconfigured object rather than an exception, and so
        // does a missing PIN hash.
        Assert.False(AppSettings.Parse("{ cassé").IsConfigured);
        Assert.False(new AppSettings { Usage = "pos", Address = "paul" }.IsConfigured);
    }

    [Fact]
    public void Preset_configures_a_fresh_device_once()
    {
        var fresh = new AppSettings();
        // The preset maps "caisse" to pos, trims the address, stores the PIN only as a hash, and
        // honours locked false.
        Assert.True(fresh.ApplyPreset(Preset.Parse("""{"usage": "caisse", "address": " paul ", "pin": "2468", "locked": false}""")));
        Assert.Equal(("pos", "paul", false), (fresh.Usage, fresh.Address, fresh.Locked));
        Assert.True(PinHasher.Verify("2468", fresh.PinHash));

        var hash = fresh.PinHash;
        // On a device that is already configured, the preset still returns true but leaves the
        // usage and hash untouched.
        Assert.True(fresh.ApplyPreset(Preset.Parse("""{"usage": "kds", "address": "autre", "pin": "1111"}""")));
        Assert.Equal(("pos", hash), (fresh.Usage, fresh.PinHash));

        var noPin = new AppSettings();
        // A PIN that is too short makes the call return false. The usage is still applied, Locked
        // stays true and no hash is set.
        Assert.False(noPin.ApplyPreset(Preset.Parse("""{"usage": "kiosk", "address": "paul", "pin": "12"}""")));
        Assert.Equal(("kiosk", true, null), (noPin.Usage, noPin.Locked, noPin.PinHash));
        // An unknown usage returns false, and text that is not JSON gives a null preset.
        Assert.False(new AppSettings().ApplyPreset(Preset.Parse("""{"usage": "bar", "address": "paul"}""")));
        Assert.Null(Preset.Parse("pas du json"));
    }

    [Fact]
    public void Store_saves_then_loads_and_reads_a_missing_file_as_unconfigured()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The subfolder does not exist yet. Load on the missing file gives an unconfigured object,
        // and Save must create the folder for the later Load to succeed.
        var store = new SettingsStore(Path.Combine(dir, "sous-dossier", "dorvivo.json"));
        Assert.False(store.Load().IsConfigured);

        store.Save(new AppSettings { Usage = "pos", Address = "paul", PinHash = "x" });
        store.Save(new AppSettings { Usage = "call", Address = "paul", PinHash = "x" });

        Assert.Equal(DeviceType.Call, store.Load().Type);
        // The second save replaces the first, and no .tmp file is left beside the target.
        Assert.False(File.Exists(store.Path + ".tmp"));
    }
}

public class AutoStartTests
{
    [Fact]
    public void Entry_is_written_repaired_after_a_move_and_removed()
    {
        var store = new MemoryRunKeyStore();
        // The entry is the quoted exe path plus --autostart, stored under the value name
        // "dorvivo". Repair returns false when there is no entry or when the entry already
        // matches.
        var auto = new AutoStart(store, @"C:\Dorvivo\Dorvivo.exe");
        Assert.False(auto.IsEnabled);
        Assert.False(auto.Repair());

        auto.Set(true);
        Assert.Equal("\"C:\\Dorvivo\\Dorvivo.exe\" --autostart", store.Get("dorvivo"));
        Assert.False(auto.Repair());

        var moved = new AutoStart(store, @"D:\Apps\Dorvivo.exe");
        // A second instance with a different exe path finds the stale entry, rewrites it and
        // reports true.
        Assert.True(moved.Repair());
        Assert.Equal("\"D:\\Apps\\Dorvivo.exe\" --autostart", store.Get(AutoStart.ValueName));

        moved.Set(false);
        Assert.False(moved.IsEnabled);
        // Set(false) removes the value entirely instead of blanking it.
        Assert.Empty(store.Values);
    }
}

public class WatchdogTests
{
    [Fact]
    public void Crashes_wait_longer_as_they_pile_up_within_two_minutes()
    {
        var policy = new WatchdogPolicy();
        var t = DateTimeOffset.UnixEpoch;
        // Exit code 0 means no restart (null), and exit code 75 means restart at once.
        Assert.Null(policy.OnExit(0, t));
        Assert.Equal(TimeSpan.Zero, policy.OnExit(75, t));

        // Eight crashes one second apart wait 2, 2, 2, 15, 15, 15, 60 and 60 seconds, so each
        // group of three crashes within two minutes raises the wait by one step.
        var waits = Enumerable.Range(0, 8).Select(i => policy.OnExit(1, t.AddSeconds(i))!.Value.TotalSeconds).ToArray();
        Assert.Equal([2, 2, 2, 15, 15, 15, 60, 60], waits);

        // Five minutes later the earlier crashes have left the two-minute window, so the wait
        // drops back to 2 s.
        Assert.Equal(TimeSpan.FromSeconds(2), policy.OnExit(1, t.AddMinutes(5)));
    }
}
