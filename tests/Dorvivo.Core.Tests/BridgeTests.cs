/*
 * End-to-end tests that start the bridge's HTTP server on a free loopback port and drive it with
 * HttpClient or a raw TCP client. They check both the HTTP answers and the bytes that reach the
 * devices. A printer is either a TcpPrinter listener that records what it receives or a
 * RecordingIo that captures writes. Each test builds its own Bridge from a JSON configuration and
 * disposes it, so no server or detection state is shared between tests. The cases cover status,
 * print formats, drawer, display, test ticket, CORS, the host, origin and token guard, malformed
 * requests, connection rules and device errors.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Dorvivo.Core.Bridge;
using Dorvivo.Win;

namespace Dorvivo.Core.Tests;

/// <summary>BridgeServer + BridgeService + Hardware on 127.0.0.1, joined as MainForm joins them.</summary>
sealed class Bridge : IDisposable
{
    public readonly int Port;
    public readonly Hardware Hw;
    private readonly BridgeServer _server;
    public readonly HttpClient Http;

    public Bridge(string json, IDeviceIo? io = null, bool detect = true)
    {
        // Binding to port 0 lets the system pick a free port, which is released at once so the
        // bridge server can bind that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var cfg = BridgeConfig.FromJson(json);
        // Without an io argument the Windows implementation is used, which the network-printer
        // tests need only for its TCP writes.
        Hw = new Hardware(cfg, io ?? new WindowsDeviceIo());
        _server = new BridgeServer(new BridgeService(cfg, Hw, Port), Port);
        _server.Start();
        // detect false lets a test observe the state before any detection has run.
        if (detect) Hw.Detect();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
    }

    /// <summary>
    /// Builds a config with a network printer on the given port and no display. extra is inserted
    /// just before the final brace, so it must begin with a comma.
    /// </summary>
    public static string NetworkPrinter(int port, string extra = "") =>
        $$"""{"printer": {"type": "network", "host": "127.0.0.1", "port": {{port}}}, "display": {"type": "none"}{{extra}}}""";

    public async Task<(int Status, JsonObject? Body, HttpResponseMessage Res)> Send(string method, string path,
        string? body = null, params (string Name, string Value)[] headers)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), path);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        foreach (var (n, v) in headers)
            if (n == "Host") req.Headers.Host = v; else req.Headers.Add(n, v);
        var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // An empty body, as for HEAD, gives null, and so does valid JSON that is not an object.
        return ((int)res.StatusCode, text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null, res);
    }

    public void Dispose()
    {
        Http.Dispose();
        _server.Dispose();
    }
}

public class BridgeTests
{
    /// <summary>
    /// Expected byte sequences for the start of each ticket, for its cut, and for the drawer pulse
    /// sent when no drawer pin is configured; the tests compare them byte for byte.
    /// </summary>
    static readonly byte[] Init = [0x1B, (byte)'@', 0x1B, (byte)'t', 0x13];
    static readonly byte[] Cut = [0x1D, (byte)'V', 66, 3];
    static readonly byte[] DrawerPin2 = [0x1B, (byte)'p', 0, 25, 250];

    /// <summary>
    /// Sliding-window search: a 5-byte hay and a 2-byte needle are compared at starts 0 to 3. A
    /// needle longer than hay gives Range a negative count, which throws.
    /// </summary>
    static bool Contains(byte[] hay, byte[] needle) =>
        Enumerable.Range(0, hay.Length - needle.Length + 1).Any(i => hay.AsSpan(i, needle.Length).SequenceEqual(needle));

    [Fact]
    public async Task Status_reports_the_devices_and_refresh_detects_first()
    {
        using var printer = new TcpPrinter();
        // Detection is skipped, so the first status reports "aucun" until refresh=1 runs
        // detection.
        using var bridge = new Bridge(Bridge.NetworkPrinter(printer.Port), detect: false);

        var (status, body, _) = await bridge.Send("GET", "/status");
        Assert.Equal(200, status);
        Assert.Equal("dorvivo-bridge", (string?)body!["app"]);
        Assert.Equal("aucun", (string?)body["printerLabel"]);

        (status, body, _) = await bridge.Send("GET", "/?refresh=1");
        Assert.Equal(200, status);
        Assert.Equal($"réseau 127.0.0.1:{printer.Port}", (string?)body!["printerLabel"]);
        Assert.NotNull((string?)body["detectedAt"]);

        // HEAD answers with the status headers and a Content-Length but no body, so Send returns a
        // null object.
        var (headStatus, headBody, res) = await bridge.Send("HEAD", "/status");
        Assert.Equal(200, headStatus);
        Assert.Null(headBody);
        Assert.True(res.Content.Headers.ContentLength > 0);
    }

    [Fact]
    public async Task Print_blocks_reach_the_network_printer_as_escpos()
    {
        using var printer = new TcpPrinter();
        using var bridge = new Bridge(Bridge.NetworkPrinter(printer.Port));

        var (status, body, _) = await bridge.Send("POST", "/print",
            """{"blocks": [{"t": "text", "text": "Café 12,50 €", "align": "center", "bold": true}, {"t": "cut"}]}""");

        Assert.Equal(200, status);
        Assert.True((bool?)body!["ok"]);
        var bytes = printer.Received();
        // The byte count in the answer must equal what the printer received.
        Assert.Equal((int?)body["bytes"], bytes.Length);
        Assert.Equal(Init, bytes[..5]);
        // The text line arrives re-encoded with one byte per non-ASCII character and ends with a
        // line feed.
        Assert.True(Contains(bytes, [(byte)'C', (byte)'a', (byte)'f', 0x82, (byte)' ', (byte)'1', (byte)'2', (byte)',', (byte)'5', (byte)'0', (byte)' ', 0xD5, 0x0A]));
        // The alignment and bold settings of the block come before its text.
        Assert.True(Contains(bytes, [0x1B, (byte)'a', 1, 0x1B, (byte)'E', 1]));
        Assert.Equal(Cut, bytes[^4..]);
    }

    [Fact]
    public async Task Print_text_opens_the_drawer_first_and_repeats_each_copy()
    {
        using var printer = new TcpPrinter();
        using var bridge = new Bridge(Bridge.NetworkPrinter(printer.Port));

        var (status, _, _) = await bridge.Send("POST", "/print", """{"text": "Bonjour\n", "copies": 2, "openDrawer": true}""");

        Assert.Equal(200, status);
        var bytes = printer.Received();
        // With two copies the stream must be two identical halves, so splitting at Length / 2
        // compares them, and each half carries the drawer pulse.
        var half = bytes.Length / 2;
        Assert.Equal(bytes[..half], bytes[half..]);
        // In each copy the pulse comes before Init.
        Assert.Equal(DrawerPin2, bytes[..5]);
        Assert.Equal(Init, bytes[5..10]);
        // The text is sent as ASCII, followed by a fixed trailer before the cut.
        Assert.True(Contains(bytes[..half], [.. Encoding.ASCII.GetBytes("Bonjour\n"), 0x1B, (byte)'a', 0, 0x0A, 0x0A]));
        Assert.Equal(Cut, bytes[(half - 4)..half]);
    }

    [Fact]
    public async Task Print_raw_sends_the_decoded_bytes_as_they_are()
    {
        using var printer = new TcpPrinter();
        using var bridge = new Bridge(Bridge.NetworkPrinter(printer.Port));

        // The base64 payload must reach the printer as exactly its decoded bytes, with no Init or
        // cut added.
        var (status, _, _) = await bridge.Send("POST", "/print", """{"raw": "AQID/w=="}""");

        Assert.Equal(200, status);
        Assert.Equal(new byte[] { 1, 2, 3, 255 }, printer.Received());
    }

    [Fact]
    public async Task Drawer_sends_the_pulse_of_the_configured_pin()
    {
        using var printer = new TcpPrinter();
        // The Replace inserts drawerPin into the printer object, just before its port key.
        using var bridge = new Bridge(Bridge.NetworkPrinter(printer.Port).Replace("\"port\"", "\"drawerPin\": \"5\", \"port\""));

        var (status, body, _) = await bridge.Send("POST", "/drawer");

        Assert.Equal(200, status);
        Assert.Equal("network", (string?)body!["printer"]!["type"]);
        // A drawer request sends only the pulse, which differs from DrawerPin2 in its third byte.
        Assert.Equal(new byte[] { 0x1B, (byte)'p', 1, 25, 250 }, printer.Received());
    }

    [Fact]
    public async Task Display_writes_both_lines_to_the_serial_display()
    {
        var io = new RecordingIo();
        // The path is given in lowercase. The answer and the recorded write show it as COM3, with
        // the baud at 9600.
        using var bridge = new Bridge("""{"printer": {"type": "none"}, "display": {"type": "serial", "path": "com3", "protocol": "cd5220"}}""", io);

        var (status, body, _) = await bridge.Send("POST", "/display", """{"line1": "Total", "line2": "12,50 €"}""");

        Assert.Equal(200, status);
        Assert.Equal("COM3", (string?)body!["display"]!["path"]);
        var (kind, target, data) = Assert.Single(io.Writes);
        Assert.Equal(("serial", "COM3@9600"), (kind, target));
        // Each line is padded to 20 characters and the euro sign is sent as EUR, since the display
        // gets ASCII.
        Assert.Equal([0x1B, (byte)'@', 12, 0x1B, (byte)'Q', (byte)'A', .. Encoding.ASCII.GetBytes("Total".PadRight(20)), 0x0D,
            0x1B, (byte)'Q', (byte)'B', .. Encoding.ASCII.GetBytes("12,50 EUR".PadRight(20)), 0x0D], data);
        // LastDisplay keeps the lines as received, euro sign included.
        Assert.Equal(("Total", "12,50 €"), bridge.Hw.LastDisplay);
    }

    [Fact]
    public async Task Test_prints_the_ticket_and_reports_printer_and_display_apart()
    {
        using var printer = new TcpPrinter();
        using var bridge = new Bridge(Bridge.NetworkPrinter(printer.Port));

        var (status, body, _) = await bridge.Send("POST", "/test");

        Assert.Equal(200, status);
        Assert.True((bool?)body!["ok"]);
        Assert.True((bool?)body["printer"]!["ok"]);
        // The overall ok stays true although the display part failed, because no display is
        // configured.
        Assert.False((bool?)body["display"]!["ok"]);
        Assert.Equal("aucun afficheur client détecté", (string?)body["display"]!["message"]);
        var ticket = printer.Received();
        Assert.True(Contains(ticket, Encoding.ASCII.GetBytes("Ticket de test de la caisse")));
        Assert.Equal(Cut, ticket[^4..]);
    }

    [Fact]
    public async Task Detect_runs_detection_again_and_answers_the_status()
    {
        using var printer = new TcpPrinter();
        using var bridge = new Bridge(Bridge.NetworkPrinter(printer.Port), detect: false);

        var (status, body, _) = await bridge.Send("POST", "/detect");

        Assert.Equal(200, status);
        Assert.Equal("network", (string?)body!["printer"]!["type"]);
        // POST /detect sets DetectedAt even though the bridge was built without detection.
        Assert.NotNull(bridge.Hw.DetectedAt);
    }

    [Fact]
    public async Task The_screen_the_program_opens_is_an_allowed_origin_with_the_cors_headers()
    {
        // With RecordingIo in place, the printer on port 1 is never actually contacted.
        using var bridge = new Bridge(Bridge.NetworkPrinter(1), new RecordingIo());
        // The origin comes from the URL the program builds for a POS device, so the test follows
        // whatever address Build produces.
        var origin = new Uri(DorvivoUrls.Build(DeviceType.Pos, "chez-paul")!).GetLeftPart(UriPartial.Authority);

        // A preflight carrying Access-Control-Request-Private-Network must be answered with the
        // private-network allow header.
        var (status, _, res) = await bridge.Send("OPTIONS", "/print", null,
            ("Origin", origin), ("Access-Control-Request-Private-Network", "true"));

        Assert.Equal(204, status);
        Assert.Equal("https://chez-paul.dorvivo.fr", res.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("X-Dorvivo-Bridge-Token", res.Headers.GetValues("Access-Control-Allow-Headers").Single());
        Assert.Equal("true", res.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

        (status, _, res) = await bridge.Send("POST", "/print", """{"text": "x"}""", ("Origin", origin));
        Assert.Equal(200, status);
        Assert.Equal(origin, res.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task Guard_refuses_foreign_hosts_and_origins_and_a_missing_token()
    {
        using var printer = new TcpPrinter();
        // Adds a token and an allowed origin written with a trailing slash. The later check shows
        // the origin still matches without it.
        using var bridge = new Bridge(Bridge.NetworkPrinter(printer.Port,
            ", \"token\": \"s3cret\", \"allowedOrigins\": [\"https://caisse.example/\"]"));

        // A Host header naming another host is refused even on the right port.
        var (status, body, _) = await bridge.Send("GET", "/status", null, ("Host", "evil.example:" + bridge.Port));
        Assert.Equal((403, "HOST_REFUSED"), (status, (string?)body!["error"]));
        // Each refused origin is one step from an allowed one: a foreign host, plain http, and a
        // host that only begins with dorvivo.fr.
        foreach (var origin in new[] { "https://evil.example", "http://chez-paul.dorvivo.fr", "https://dorvivo.fr.evil.example" })
        {
            (status, body, _) = await bridge.Send("GET", "/status", null, ("Origin", origin));
            Assert.Equal((403, "ORIGIN_REFUSED"), (status, (string?)body!["error"]));
        }
        (status, _, var res) = await bridge.Send("GET", "/status", null, ("Origin", "https://caisse.example"), ("Host", "localhost:" + bridge.Port));
        Assert.Equal(200, status);
        Assert.Equal("https://caisse.example", res.Headers.GetValues("Access-Control-Allow-Origin").Single());

        (status, body, _) = await bridge.Send("POST", "/drawer");
        Assert.Equal((401, "TOKEN_REQUIRED"), (status, (string?)body!["error"]));
        (status, _, _) = await bridge.Send("POST", "/drawer", null, ("X-Dorvivo-Bridge-Token", "s3cret"));
        Assert.Equal(200, status);
    }

    [Fact]
    public async Task Bad_requests_get_400_404_or_405()
    {
        using var bridge = new Bridge(Bridge.NetworkPrinter(1), new RecordingIo());

        // Truncated JSON, an array instead of an object, invalid base64, and a body with none of
        // blocks, text or raw all give 400.
        Assert.Equal(400, (await bridge.Send("POST", "/print", "{\"blocks\": [")).Status);
        Assert.Equal(400, (await bridge.Send("POST", "/print", "[1, 2]")).Status);
        var (status, body, _) = await bridge.Send("POST", "/print", """{"raw": "pas du base64 !"}""");
        Assert.Equal((400, "raw : base64 invalide"), (status, (string?)body!["message"]));
        (status, body, _) = await bridge.Send("POST", "/print", """{"copies": 2}""");
        Assert.Equal((400, "blocks, text ou raw attendu"), (status, (string?)body!["message"]));
        // A known path with the wrong method, or an unknown path, gives 404, while PUT gives 405.
        Assert.Equal(404, (await bridge.Send("GET", "/print")).Status);
        Assert.Equal(404, (await bridge.Send("POST", "/nulle-part")).Status);
        Assert.Equal(405, (await bridge.Send("PUT", "/print", "{}")).Status);
    }

    [Fact]
    public async Task Server_keeps_the_connection_alive_and_refuses_chunked_or_oversized_bodies()
    {
        using var bridge = new Bridge(Bridge.NetworkPrinter(1), new RecordingIo());
        using var tcp = new TcpClient("127.0.0.1", bridge.Port);
        var stream = tcp.GetStream();
        // Latin1 maps each byte to one char, so a Content-Length in bytes equals the number of
        // chars to read.
        var reader = new StreamReader(stream, Encoding.Latin1);

        async Task<string> Exchange(string request)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
            var head = new StringBuilder();
            string? line;
            int length = 0;
            // Reads header lines up to the empty line ending the head, noting Content-Length. It
            // then reads exactly that many chars so the next response starts cleanly.
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
            {
                head.AppendLine(line);
                if (line.StartsWith("Content-Length:")) length = int.Parse(line[15..]);
            }
            var body = new char[length];
            await reader.ReadBlockAsync(body, 0, length);
            return head.ToString() + new string(body);
        }

        // Two requests on the same connection show it is kept alive after the first response.
        Assert.StartsWith("HTTP/1.1 200", await Exchange("GET /status HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 200", await Exchange("GET /status HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
        var chunked = await Exchange("POST /print HTTP/1.1\r\nHost: 127.0.0.1\r\nTransfer-Encoding: chunked\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 400", chunked);
        Assert.Contains("Content-Length attendu", chunked);

        // The oversized request is sent on a new connection. 1048577 is one byte over 1 MiB, and
        // it is refused from the Content-Length alone, since no body is sent.
        using var tcp2 = new TcpClient("127.0.0.1", bridge.Port);
        stream = tcp2.GetStream();
        reader = new StreamReader(stream, Encoding.Latin1);
        Assert.Contains("trop volumineuse",
            await Exchange("POST /print HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 1048577\r\n\r\n"));
    }

    [Fact]
    public async Task Device_errors_answer_503_without_device_and_502_when_it_fails()
    {
        // A network printer without a host, and no display: missing devices must give 503.
        using (var none = new Bridge("""{"printer": {"type": "network"}, "display": {"type": "none"}}"""))
        {
            var (status, body, _) = await none.Send("POST", "/print", """{"text": "x"}""");
            Assert.Equal((503, "NO_PRINTER"), (status, (string?)body!["error"]));
            (status, body, _) = await none.Send("POST", "/display", """{"line1": "x"}""");
            Assert.Equal((503, "NO_DISPLAY"), (status, (string?)body!["error"]));
        }

        // A port bound and released is expected to have no listener, so the print fails with 502.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var bridge = new Bridge(Bridge.NetworkPrinter(port));
        var (code, error, _) = await bridge.Send("POST", "/print", """{"text": "x"}""");
        Assert.Equal((502, "DEVICE_ERROR"), (code, (string?)error!["error"]));
        Assert.False(string.IsNullOrEmpty((string?)error["message"]));
        // The failure is also recorded in the hardware's error list with where set to print.
        Assert.Equal("print", (string?)bridge.Hw.Errors.Last()["where"]);
    }
}
