using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dorvivo.Core.Bridge;

/// <summary>Périphérique détecté (imprimante ou afficheur client).</summary>
/// <param name="Type"><c>network</c>, <c>usb</c> (spooler Windows) ou <c>serial</c></param>
/// <param name="Path">Nom Windows ou port COM</param>
/// <param name="Host">IP (réseau)</param>
/// <param name="Port">port TCP (réseau)</param>
/// <param name="Baud">débit (série)</param>
/// <param name="Protocol">afficheur : <c>epson</c> ou <c>pole</c></param>
public sealed record DeviceInfo(
    string Type,
    string? Path = null,
    string? Host = null,
    int? Port = null,
    int? Baud = null,
    string? Protocol = null)
{
    public JsonObject ToJson()
    {
        var j = new JsonObject { ["type"] = Type };
        if (Type == "network")
        {
            j["host"] = Host;
            j["port"] = Port;
        }
        else
        {
            j["path"] = Path;
            if (Baud is { } b) j["baud"] = b;
            if (Protocol != null) j["protocol"] = Protocol;
        }
        return j;
    }

    public static string Describe(DeviceInfo? d)
    {
        if (d == null) return "aucun";
        if (d.Type == "network") return $"réseau {d.Host}:{d.Port}";
        var vitesse = d.Type == "serial" && d.Baud is { } baud ? $" {baud} bauds" : "";
        var modele = d.Protocol != null ? " (" + d.Protocol + ")" : "";
        return $"{d.Type} {d.Path}{vitesse}{modele}";
    }
}

/// <summary>Périphérique absent.</summary>
public sealed class NoDeviceException(string message) : Exception(message);

/// <summary>Périphérique en échec persistant (IOException, timeout, accès refusé).</summary>
public sealed class DeviceException(string message) : Exception(message);

/// <summary>
/// Hardware — détection et pilotage des périphériques (pont d'impression
/// Dorvivo.Bridge). Toutes les mises à jour du statut passent par un verrou
/// unique pour qu'une réponse /status et une réponse /print ne puissent pas se
/// croiser.
/// </summary>
public sealed partial class Hardware
{
    // Délai d'écriture série : une écriture qui n'a pas abouti en 10 s est
    // déclarée perdue.
    public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(10);

    // Sondage d'imprimante principale (ESC/POS) branchée directement au port
    // COM, une vitesse de ligne à la fois (l'appareil ne parle qu'à la sienne).
    // 2 s par vitesse : une imprimante réelle répond en moins de 100 ms.
    public static TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Probe order; detection keeps the first speed that answers.
    /// </summary>
    private static readonly int[] ProbeBauds = [9600, 19200, 38400, 115200];

    private readonly object _lock = new();
    private readonly object _detectLock = new();
    private readonly Func<DateTime> _now;

    public Hardware(BridgeConfig cfg, IDeviceIo io, Func<DateTime>? clock = null)
    {
        Config = cfg;
        Io = io;
        _now = clock ?? (() => DateTime.Now);
    }

    public BridgeConfig Config { get; }
    private IDeviceIo Io { get; }
    public DeviceInfo? Printer { get; private set; }
    public DeviceInfo? Display { get; private set; }
    public string? DetectedAt { get; private set; }
    public (string L1, string L2)? LastDisplay { get; private set; }

    private readonly LinkedList<JsonObject> _errors = new();
    /// <summary>
    /// Returns a copy taken under the lock, so callers enumerate without racing Error.
    /// </summary>
    public IReadOnlyList<JsonObject> Errors { get { lock (_errors) return [.. _errors]; } }
    public event Action<string>? Log;

    /// <summary>
    /// Only the 20 most recent errors are kept, and the oldest are dropped first.
    /// </summary>
    public void Error(string where, string message)
    {
        Log?.Invoke("ERREUR " + where + " : " + message);
        lock (_errors)
        {
            _errors.AddLast(new JsonObject { ["at"] = Stamp(), ["where"] = where, ["message"] = message });
            while (_errors.Count > 20) _errors.RemoveFirst();
        }
    }

    /// <summary>
    /// Local clock time with no offset, using invariant digits whatever the locale.
    /// </summary>
    private string Stamp() => _now().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    // Ports série ordinaires : COM suivi d'un numéro
    [GeneratedRegex(@"^COM\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex ComRe();

    /// <summary>
    /// Surrounding spaces and case are ignored: " com3 " matches.
    /// </summary>
    public static bool IsComPort(string? s) => s != null && ComRe().IsMatch(s.Trim());

    /// <summary>Choisit l'imprimante ticket parmi celles du système. Les
    /// imprimantes bureautiques (laser, jet) et les virtuelles sont écartées — un
    /// ticket ne doit jamais partir en page A4.</summary>
    public static SpoolerPrinter? PickReceiptPrinter(IEnumerable<SpoolerPrinter> printers)
    {
        // Virtual and remote-session printers are removed before any keyword matching.
        var pos = printers.Where(p => !IsVirtual(p)).ToList();
        var keywords = new[]
        {
            "receipt", "ticket", "pos", "esc/pos", "escpos", "thermal", "thermique", "80mm", "80 mm", "58mm",
            "aures", "odp", "epson tm", "tm-", "star tsp", "tsp1", "tsp6", "bixolon",
            "srp-", "citizen ct", "sewoo", "xprinter", "xp-", "posiflex", "hprt", "rongta",
            "custom kube", "metapace", "generic / text only"
        };
        var pick = pos.FirstOrDefault(p =>
        {
            var hay = (p.Name + " | " + p.Driver).ToLowerInvariant();
            // "pos" must be a whole word so names like "postscript" or "composite" do not count;
            // other keywords match as substrings. When several printers match, spooler order
            // decides.
            return keywords.Any(k => k == "pos" ? Regex.IsMatch(hay, @"\bpos\b") : hay.Contains(k));
        });
        // Fallback: the first printer on a USB or COM port whose name and driver show no office
        // brand or page language. Spooler ports like "COM3:" lose the colon before the check.
        return pick ?? pos.FirstOrDefault(p =>
            (p.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || IsComPort(p.Port.TrimEnd(':'))) &&
            !Regex.IsMatch((p.Name + " " + p.Driver).ToLowerInvariant(),
                "laserjet|deskjet|officejet|pixma|mfc-|ecotank|workforce|brother|canon|lexmark|xerox|ricoh|kyocera|samsung|pcl|postscript"));
    }

    private static bool IsVirtual(SpoolerPrinter p)
    {
        var hay = (p.Name + " " + p.Driver + " " + p.Port).ToLowerInvariant();
        return hay.Contains("pdf") || hay.Contains("xps") || hay.Contains("onenote") || hay.Contains("fax") ||
            hay.Contains("portprompt") || hay.Contains("nul:") ||
            hay.Contains("anydesk") || hay.Contains("rustdesk") || hay.Contains("teamviewer") ||
            hay.Contains("redirected") || hay.Contains("redirigée") || hay.Contains("send to") ||
            hay.Contains("envoyer vers");
    }

    /// <summary>Ports COM candidats dans l'ordre de sondage : les ports
    /// Bluetooth (<c>\Device\BthModem</c>) sont écartés et les doublons fusionnés ;
    /// les ports natifs (<c>\Device\Serial</c>) passent après les autres, puis par
    /// numéro croissant.</summary>
    public static List<string> OrderSerialPorts(IEnumerable<SerialPortInfo> ports) => ports
        .Where(p => IsComPort(p.Name) && !IsBluetoothModem(p))
        .GroupBy(p => p.Name.ToUpperInvariant()).Select(g => g.First())
        .OrderBy(p => IsSerialDevice(p) ? 1 : 0)
        .ThenBy(p => ParsePortNumber(p.Name)).ThenBy(p => p.Name.ToUpperInvariant())
        .Select(p => p.Name).ToList();

    /// <summary>
    /// Keeps digits only: "COM12" gives 12. No digits, or a number too large for int, gives 999,
    /// which sorts last.
    /// </summary>
    internal static int ParsePortNumber(string n) => int.TryParse(Regex.Replace(n, @"\D", ""), out var v) ? v : 999;

    internal static bool IsSerialDevice(SerialPortInfo p) =>
        p.Device.StartsWith(@"\Device\Serial", StringComparison.OrdinalIgnoreCase);

    internal static bool IsBluetoothModem(SerialPortInfo p) =>
        p.Device.StartsWith(@"\Device\BthModem", StringComparison.OrdinalIgnoreCase);

    /// <summary>Réponse à DLE EOT 1 : un octet d'état ESC/POS a les bits 1 et 4
    /// à un, les bits 0 et 7 à zéro.</summary>
    public static bool IsEscPosStatus(byte[] reply) => reply.Any(b => (b & 0b1001_0011) == 0b0001_0010);

    /// <summary>Envoie DLE EOT 1 à chaque vitesse et renvoie la première qui
    /// obtient un octet d'état ESC/POS ; null sinon, ou dès qu'une vitesse dépasse
    /// le délai ou échoue.</summary>
    public int? ProbeEscPos(string port, IEnumerable<int>? bauds = null)
    {
        // Bauds are tried in order, and the first status byte wins.
        foreach (var baud in bauds ?? ProbeBauds)
        {
            try
            {
                // Query's own 350 ms read timeout keeps each answer short. ProbeTimeout is the
                // outer bound if the port hangs on open or write.
                var t = Task.Run(() => Io.Query(port, baud, [EscPos.DLE, EscPos.EOT, 0x01], TimeSpan.FromMilliseconds(350)));
                if (!t.Wait(ProbeTimeout)) return null;
                // An empty reply (silence) is not a failure; the loop moves on to the next speed.
                if (IsEscPosStatus(t.Result)) return baud;
            }
            catch (AggregateException e) when (e.InnerException is IOException or UnauthorizedAccessException or TimeoutException or InvalidOperationException or ArgumentException)
            {
                // Exception types not listed here are not caught and reach the caller.
                return null;
            }
        }
        return null;
    }

    /// <inheritdoc cref="DetectCore"/>
    public (DeviceInfo? Printer, DeviceInfo? Display) Detect()
    {
        // The lock also covers probing, which can take up to ProbeTimeout per speed on each port.
        lock (_detectLock) return DetectCore();
    }

    /// <summary>Détecte imprimante et afficheur selon la configuration ;
    /// seules les mises à jour passent par <c>_lock</c>. <c>_detectLock</c>
    /// sérialise deux détections concurrentes, qui sinon sonderaient les mêmes
    /// ports en parallèle.</summary>
    private (DeviceInfo? Printer, DeviceInfo? Display) DetectCore()
    {
        DeviceInfo? printer = null, display = null;
        IReadOnlyList<SpoolerPrinter> printers = Array.Empty<SpoolerPrinter>();
        var serialPorts = new List<string>();
        // A failing listing is logged and detection continues with an empty list, so one source
        // failing never blocks the other.
        try { printers = Io.ListPrinters(); } catch (Exception e) { Error("détection", "imprimantes Windows : " + e.Message); }
        try { serialPorts = OrderSerialPorts(Io.ListSerialPorts()); } catch (Exception e) { Error("détection", "ports série : " + e.Message); }

        // Imprimante ----------------------------------------------------------
        var pType = Config.PrinterType;
        var pName = Config.PrinterName.Trim();
        // In auto mode a configured host makes the printer network. An empty host in network mode
        // leaves the printer null.
        if (pType == "network" || (pType == "auto" && Config.PrinterHost.Length > 0))
        {
            if (Config.PrinterHost.Length > 0)
                printer = new DeviceInfo("network", Host: Config.PrinterHost, Port: Config.PrinterPort);
        }
        else if (pType == "usb")
        {
            // Imprimante ticket Windows via le spooler.
            var target = pName.Length > 0 ? pName : PickReceiptPrinter(printers)?.Name;
            // An explicit name wins even if the spooler does not list it.
            if (!string.IsNullOrEmpty(target)) printer = new DeviceInfo("usb", Path: target);
        }
        else if (pType == "serial")
        {
            if (pName.Length > 0)
                printer = new DeviceInfo("serial", Path: pName.ToUpperInvariant(), Baud: Config.PrinterBaud);
        }
        else if (pType == "auto")
        {
            if (pName.Length > 0)
            {
                // Nom déclaré : COMx → liaison série, sinon file d'attente du spooler
                printer = IsComPort(pName)
                    ? new DeviceInfo("serial", Path: pName.ToUpperInvariant(), Baud: Config.PrinterBaud)
                    : new DeviceInfo("usb", Path: pName);
            }
            else
            {
                // 1) imprimante ticket du spooler ; 2) imprimante principale
                // branchée directement au port COM, par sondage ESC/POS.
                var rp = PickReceiptPrinter(printers);
                if (rp != null) printer = new DeviceInfo("usb", Path: rp.Name);
                else
                {
                    // The configured display port is never probed as a printer. With display type
                    // none, every port is probed.
                    var displayPort = Config.DisplayType == "none" ? null : Config.DisplayPath.Trim().ToUpperInvariant();
                    foreach (var port in serialPorts)
                    {
                        if (port == displayPort) continue; // l'afficheur n'est jamais l'imprimante
                        var baud = ProbeEscPos(port);
                        if (baud != null) { printer = new DeviceInfo("serial", Path: port, Baud: baud.Value); break; }
                    }
                }
            }
        }

        // Afficheur ------------------------------------------------------------
        var dType = Config.DisplayType;
        var protocol = Config.DisplayProtocol;
        var dPath = Config.DisplayPath.Trim().ToUpperInvariant();
        if (dType == "serial" || dType == "auto")
        {
            if (dPath.Length > 0)
                display = new DeviceInfo("serial", Path: dPath, Baud: Config.DisplayBaud, Protocol: protocol);
        }
        // auto sans port déclaré : le premier port COM restant (hors imprimante et
        // Bluetooth). Si aucune imprimante n'a été trouvée, un port qui répond
        // comme une imprimante ESC/POS n'est pas pris pour l'afficheur.
        if (dType == "auto" && display == null)
        {
            foreach (var port in serialPorts)
            {
                // Case-insensitive, so a configured "com3" still excludes port COM3.
                if (printer?.Path != null && string.Equals(printer.Path, port, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (printer == null && ProbeEscPos(port, new[] { Config.DisplayBaud }) != null) continue;
                display = new DeviceInfo("serial", Path: port, Baud: Config.DisplayBaud, Protocol: protocol);
                break;
            }
        }

        // Printer, Display and DetectedAt change together under _lock, so a status reader never
        // sees a half-updated detection.
        lock (_lock)
        {
            Printer = printer;
            Display = display;
            DetectedAt = Stamp();
        }
        Log?.Invoke("Imprimante : " + DeviceInfo.Describe(printer) + " ; afficheur : " + DeviceInfo.Describe(display));
        return (printer, display);
    }

    private void Send(DeviceInfo p, byte[] data)
    {
        switch (p.Type)
        {
            case "network":
                // Raw TCP defaults to port 9100 when none is set; 5 s bounds connect and send.
                Io.WriteNetwork(p.Host!, p.Port ?? 9100, data, TimeSpan.FromSeconds(5));
                break;
            case "usb":
                Io.WriteSpooler(p.Path!, data, "Dorvivo ticket");
                break;
            default:
                // Any type other than network or usb is written as serial, at 9600 baud by
                // default.
                Io.WriteSerial(p.Path!, p.Baud ?? 9600, data, WriteTimeout);
                break;
        }
    }

    /// <summary>Échec réseau ou périphérique — déclenche la re-détection automatique.</summary>
    private static bool IsDeviceFailure(Exception e) =>
        e is IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException
            or System.ComponentModel.Win32Exception or DeviceException;

    /// <summary>Envoie vers l'imprimante détectée ; en cas d'échec, re-détecte et nouvelle
    /// tentative (imprimante débranchée/rebranchée, etc.). Lève
    /// <see cref="NoDeviceException"/> si aucune imprimante n'est active, et
    /// <see cref="DeviceException"/> si elle reste en échec après la
    /// re-détection (IOException, timeout).</summary>
    public DeviceInfo PrintBytes(byte[] data)
    {
        Exception? lastError = null;
        // The first attempt runs under _lock, so concurrent prints and display writes never
        // interleave on a device.
        lock (_lock)
        {
            if (Printer is { } p)
            {
                // Only device failures fall through to re-detection; other exceptions propagate at
                // once.
                try { Send(p, data); return p; }
                catch (Exception e) when (IsDeviceFailure(e)) { lastError = e; }
            }
        }
        // Auto-détection réservée aux imprimantes USB spooler et au mode auto :
        // un mode network/serial figé déclare la cible, on y reste fidèle.
        if (Config.PrinterType is "auto" or "usb") Detect();  // re-détection à la demande et nouvelle tentative
        lock (_lock)
        {
            // The message carries the first failure when there was one.
            if (Printer is not { } p2) throw new NoDeviceException("aucune imprimante détectée" + (lastError != null ? " (" + lastError.Message + ")" : ""));
            // The second attempt is the last: a failure becomes DeviceException with no further
            // retry.
            try { Send(p2, data); return p2; }
            catch (Exception e) when (IsDeviceFailure(e)) { throw new DeviceException(e.Message); }
        }
    }

    public byte[] Render(JsonArray blocks) =>
        EscPos.Render(blocks, Config.Columns, Config.Codepage, Config.DrawerPin, Config.Cut);

    /// <summary>
    /// The drawer pulse goes through PrintBytes, so it shares its retry and re-detection.
    /// </summary>
    public DeviceInfo OpenDrawer() => PrintBytes(EscPos.Drawer(Config.DrawerPin));

    /// <summary>Écrit deux lignes sur l'afficheur client, protocole selon le modèle
    /// détecté (<c>epson</c> par défaut). Lève <see cref="NoDeviceException"/>
    /// si absent et <see cref="DeviceException"/> s'il reste en échec (port en
    /// panne, accès refusé).</summary>
    public DeviceInfo Show(string line1, string line2)
    {
        // The write happens under _lock, and LastDisplay only changes after a successful write.
        lock (_lock)
        {
            var dev = Display ?? throw new NoDeviceException("aucun afficheur client détecté");
            var data = EscPos.DisplayBytes(line1, line2, dev.Protocol ?? "epson", Config.DisplayCharset, Config.DisplayColumns);
            // Display writes use a 3 s timeout, shorter than the printer's WriteTimeout.
            try { Io.WriteSerial(dev.Path!, dev.Baud ?? 9600, data, TimeSpan.FromSeconds(3)); }
            catch (Exception e) when (IsDeviceFailure(e)) { throw new DeviceException(e.Message); }
            LastDisplay = (line1, line2);
            return dev;
        }
    }
}
