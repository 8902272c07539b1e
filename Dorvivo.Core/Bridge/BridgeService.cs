/*
 * Answers the bridge's local HTTP requests and returns JSON describing the printer and display.
 * Handle first runs Guard to check the Host and Origin headers, then dispatches on the HTTP
 * method. POST requests also pass the token check and body parsing before they reach the print,
 * drawer, display, test and detect routes on the shared Hardware instance. Device exceptions
 * become 503 or 502 responses. Every JSON reply goes through JsonResponse, which adds the CORS
 * headers only for allowed origins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Net.Sockets;

namespace Dorvivo.Core.Bridge;

/// <summary>
/// Service HTTP local : /status, /print, /drawer, /display, /test, /detect.
/// </summary>
public sealed class BridgeService
{
    /// <summary>
    /// Reported by Status and printed on the test ticket built in RunTest.
    /// </summary>
    public const string Version = "1.0.0";
    /// <summary>Taille maximale du corps d'une requête (1 Mio).</summary>
    public const int MaxBody = 1048576;

    private readonly BridgeConfig cfg;
    private readonly Hardware hw;
    private readonly int listenPort;

    public BridgeService(BridgeConfig cfg, Hardware hw, int listenPort)
    {
        this.cfg = cfg;
        this.hw = hw;
        this.listenPort = listenPort;
    }

    /// <summary>
    /// Raised for refused origins, opened drawers and printed tickets. Handlers are optional
    /// because every call site uses the null-conditional form.
    /// </summary>
    public event Action<string>? Log;

    public Hardware Hardware => hw;

    public int ListenPort => listenPort;

    // --- CORS / sécurité ----------------------------------------------------

    private void Corsify(BridgeRequest req, BridgeResponse res)
    {
        // The CORS headers are added only when an Origin is present and allowed. The specific
        // origin is echoed rather than a wildcard, so Vary: Origin keeps caches from reusing one
        // origin's reply for another.
        var origin = req.Header("Origin");
        if (string.IsNullOrEmpty(origin) || !CorsPolicy.OriginAllowed(origin, cfg.AllowedOrigins)) return;
        res.Headers.Add(new("Access-Control-Allow-Origin", origin));
        res.Headers.Add(new("Vary", "Origin"));
        res.Headers.Add(new("Access-Control-Allow-Methods", "GET, POST, OPTIONS"));
        res.Headers.Add(new("Access-Control-Allow-Headers", "Content-Type, X-Dorvivo-Bridge-Token"));
        res.Headers.Add(new("Access-Control-Max-Age", "600"));
        // The private-network permission is granted only when the preflight explicitly requests
        // it.
        if (string.Equals(req.Header("Access-Control-Request-Private-Network"), "true", StringComparison.OrdinalIgnoreCase))
            res.Headers.Add(new("Access-Control-Allow-Private-Network", "true"));
    }

    private BridgeResponse JsonResponse(BridgeRequest req, int status, JsonObject payload)
    {
        // The body is serialized even for HEAD, so Content-Length announces the GET size while the
        // HEAD body stays empty.
        var body = Encoding.UTF8.GetBytes(payload.ToJsonString(JsonOut));
        var res = new BridgeResponse
        {
            Status = status,
            Body = req.Method == "HEAD" ? Array.Empty<byte>() : body,
            Close = status >= 400
        };
        res.Headers.Add(new("Content-Type", "application/json; charset=utf-8"));
        res.Headers.Add(new("Content-Length", body.Length.ToString()));
        res.Headers.Add(new("Cache-Control", "no-store"));
        // Error replies (status 400 and above) both set Close and send Connection: close, so the
        // connection ends after any refusal.
        if (status >= 400) res.Headers.Add(new("Connection", "close"));
        Corsify(req, res);
        return res;
    }

    /// <summary>
    /// Every error payload has the shape {"ok":false,"error":code}, with "message" added only when
    /// one is given.
    /// </summary>
    private static JsonObject Err(string code, string? message = null)
    {
        var o = new JsonObject { ["ok"] = false, ["error"] = code };
        if (message != null) o["message"] = message;
        return o;
    }

    private BridgeResponse? Guard(BridgeRequest req)
    {
        // DNS rebinding + navigation : un site malveillant peut atteindre 127.0.0.1 sous son propre nom
        if (!CorsPolicy.HostAllowed(req.Header("Host"), listenPort))
            return JsonResponse(req, 403, Err("HOST_REFUSED"));
        // A missing Origin, as sent by non-browser clients, passes through. Only a present but
        // unlisted origin is refused.
        var origin = req.Header("Origin");
        if (!string.IsNullOrEmpty(origin) && !CorsPolicy.OriginAllowed(origin, cfg.AllowedOrigins))
        {
            Log?.Invoke("Origine refusée : " + origin);
            return JsonResponse(req, 403, Err("ORIGIN_REFUSED"));
        }
        return null;
    }

    private bool TokenOk(BridgeRequest req)
    {
        var tok = cfg.Token;
        // With no token configured (length zero), every POST is accepted.
        if (tok.Length == 0) return true;
        var hdr = req.Header("X-Dorvivo-Bridge-Token") ?? "";
        // Comparaison à temps constant (CryptographicOperations.FixedTimeEquals) : sinon un site
        // malveillant peut deviner le jeton lettre par lettre en mesurant le temps de réponse du
        // bridge en boucle locale. `String.Equals` s'arrête à la première différence → side-channel.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hdr), Encoding.UTF8.GetBytes(tok));
    }

    // --- Routage ------------------------------------------------------------

    public BridgeResponse Handle(BridgeRequest req)
    {
        // Guard runs before the method switch, so preflights and GET status calls are also subject
        // to the Host and Origin checks.
        var blocked = Guard(req);
        if (blocked != null) return blocked;

        switch (req.Method)
        {
            case "OPTIONS":
            {
                // A preflight returns 204 without checking the token. Only POST requires it.
                var res = new BridgeResponse { Status = 204 };
                Corsify(req, res);
                res.Headers.Add(new("Content-Length", "0"));
                return res;
            }
            case "GET":
            case "HEAD":
            {
                string path = req.Path;
                if (path == "/" || path == "/status")
                {
                    // This is a plain substring test on the raw target. For example,
                    // "/status?refresh=1" re-runs detection before the status is built, and a HEAD
                    // request does the same.
                    if (req.Target.Contains("refresh=1")) hw.Detect();
                    return JsonResponse(req, 200, Status());
                }
                return JsonResponse(req, 404, Err("NOT_FOUND"));
            }
            case "POST":
                return Post(req);
            default:
                return JsonResponse(req, 405, Err("METHOD_NOT_ALLOWED"));
        }
    }

    private BridgeResponse Post(BridgeRequest req)
    {
        // The token is checked before the body is parsed, so an unauthenticated request never
        // reaches the JSON parser.
        if (!TokenOk(req)) return JsonResponse(req, 401, Err("TOKEN_REQUIRED"));

        JsonObject body;
        // Only parsing and decoding failures become a 400. A FormatException from ParseBody
        // exposes its own message, and the other exceptions are reported generically.
        try { body = ParseBody(req.Body); }
        catch (Exception e) when (e is JsonException or FormatException or DecoderFallbackException or ArgumentException)
        { return JsonResponse(req, 400, Err("BAD_REQUEST", e is FormatException ? e.Message : "JSON invalide")); }

        string path = req.Path;
        try
        {
            switch (path)
            {
                case "/print":
                    return Print(req, body);
                case "/drawer":
                {
                    var d = hw.OpenDrawer();
                    Log?.Invoke("Tiroir ouvert (" + DeviceInfo.Describe(d) + ")");
                    return JsonResponse(req, 200, new JsonObject { ["ok"] = true, ["printer"] = d.ToJson() });
                }
                case "/display":
                {
                    var d = hw.Show(Json.Str(body["line1"]), Json.Str(body["line2"]));
                    return JsonResponse(req, 200, new JsonObject { ["ok"] = true, ["display"] = d.ToJson() });
                }
                case "/test":
                    return JsonResponse(req, 200, RunTest());
                case "/detect":
                    hw.Detect();
                    return JsonResponse(req, 200, Status());
                default:
                    return JsonResponse(req, 404, Err("NOT_FOUND"));
            }
        }
        catch (NoDeviceException e)
        {
            // The error is recorded under the route name without slashes. For example, "/print" is
            // recorded as "print".
            hw.Error(path.Trim('/'), e.Message);
            // Every route except /display reports NO_PRINTER, including /drawer. /test rarely
            // reaches this handler because RunTest catches device errors itself.
            return JsonResponse(req, 503, Err(path == "/display" ? "NO_DISPLAY" : "NO_PRINTER", e.Message));
        }
        catch (Exception e) when (e is DeviceException or IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException)
        {
            hw.Error(path.Trim('/'), e.Message);
            return JsonResponse(req, 502, Err("DEVICE_ERROR", e.Message));
        }
    }

    // --- Corps de requête ---------------------------------------------------

    /// <summary>
    /// Parse le corps d'une requête dont les octets sont déjà lus en entier. Le décodage UTF-8
    /// est strict (continuation tronquée ⇒ erreur).
    /// </summary>
    internal static JsonObject ParseBody(byte[] raw)
    {
        // The size is checked first, then emptiness. A body made only of whitespace also yields an
        // empty object.
        if (raw.Length > MaxBody) throw new FormatException("requête trop volumineuse");
        if (raw.Length == 0) return new JsonObject();
        // Strict decoding throws DecoderFallbackException on invalid or truncated UTF-8, which
        // Post maps to a 400.
        var text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(raw);
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        // Parsing "[1]" or "null" produces no JsonObject, so both are rejected as "objet JSON
        // attendu".
        return JsonNode.Parse(text) as JsonObject
            ?? throw new FormatException("objet JSON attendu");
    }

    private BridgeResponse Print(BridgeRequest req, JsonObject body)
    {
        // The copy count is clamped to the range 1 to 3. For example, 5 becomes 3, 0 becomes 1,
        // and a missing value becomes 1.
        int copies = Math.Min(3, Math.Max(1, Json.Int(body["copies"], 1)));

        // le contenu, par ordre de priorité : brut (raw) > blocs > text
        byte[] content;
        // raw is tested first, so a body containing both raw and blocks prints the decoded bytes
        // and ignores the blocks.
        if (Json.Truthy(body["raw"]))
        {
            try { content = Convert.FromBase64String(Json.Str(body["raw"])); }
            catch (FormatException) { return JsonResponse(req, 400, Err("BAD_REQUEST", "raw : base64 invalide")); }
        }
        else if (body["blocks"] is JsonArray blocks)
        {
            content = hw.Render(blocks);
        }
        else if (body["text"] is JsonValue tv && tv.TryGetValue<string>(out var txt))
        {
            content = hw.Render(EscPos.TextToBlocks(txt));
        }
        else
        {
            return JsonResponse(req, 400, Err("BAD_REQUEST", "blocks, text ou raw attendu"));
        }

        // The drawer pulse is prepended before the copies are made, so every copy starts with it.
        // For example, a 5-byte pulse and 100 bytes of content give 105 bytes, and two copies give
        // 210.
        if (Json.Truthy(body["openDrawer"]))
        {
            var drawer = EscPos.Drawer(cfg.DrawerPin);
            var merged = new byte[drawer.Length + content.Length];
            drawer.CopyTo(merged, 0);
            content.CopyTo(merged, drawer.Length);
            content = merged;
        }

        // The copies are placed back to back in a single buffer and sent in one PrintBytes call.
        var bytes = new byte[content.Length * copies];
        for (int i = 0; i < copies; i++) content.CopyTo(bytes, i * content.Length);

        var dev = hw.PrintBytes(bytes);
        Log?.Invoke($"Ticket imprimé ({bytes.Length} octets, {DeviceInfo.Describe(dev)})");
        return JsonResponse(req, 200, new JsonObject { ["ok"] = true, ["printer"] = dev.ToJson(), ["bytes"] = bytes.Length });
    }

    // --- Statut -------------------------------------------------------------

    public JsonObject Status()
    {
        // Both values are read once so that the whole payload is built from the same snapshot.
        var last = hw.LastDisplay;
        var errs = hw.Errors;
        return new JsonObject
        {
            ["ok"] = true,
            ["app"] = "dorvivo-bridge",
            ["version"] = Version,
            ["os"] = "windows",
            ["printer"] = hw.Printer?.ToJson(),
            ["display"] = hw.Display?.ToJson(),
            ["printerLabel"] = DeviceInfo.Describe(hw.Printer),
            ["displayLabel"] = DeviceInfo.Describe(hw.Display),
            ["columns"] = cfg.Columns,
            ["detectedAt"] = hw.DetectedAt,
            ["lastDisplay"] = last == null ? null : new JsonArray(last.Value.L1, last.Value.L2),
            ["errors"] = new JsonArray(errs.Skip(Math.Max(0, errs.Count - 10)).Select(e => e.DeepClone()).ToArray())
        };
    }

    public JsonObject RunTest()
    {
        // Both devices start as ok=false, so each entry is replaced only after that device's step
        // succeeds.
        var res = new JsonObject
        {
            ["ok"] = true,
            ["printer"] = new JsonObject { ["ok"] = false },
            ["display"] = new JsonObject { ["ok"] = false }
        };

        // The printer and display are tried independently, so a printer failure does not prevent
        // the display test.
        try
        {
            // The test ticket carries the printer label, Version and the local time.
            var bytes = hw.Render(EscPos.TestTicketBlocks(DeviceInfo.Describe(hw.Printer), Version, DateTime.Now));
            var dev = hw.PrintBytes(bytes);
            res["printer"] = new JsonObject { ["ok"] = true, ["device"] = dev.ToJson() };
        }
        catch (Exception e) when (e is NoDeviceException or DeviceException or IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException)
        {
            hw.Error("test imprimante", e.Message);
            res["printer"] = new JsonObject { ["ok"] = false, ["message"] = e.Message };
        }

        try
        {
            var dev = hw.Show("DORVIVO", "Afficheur OK");
            res["display"] = new JsonObject { ["ok"] = true, ["device"] = dev.ToJson() };
        }
        catch (Exception e) when (e is NoDeviceException or DeviceException or IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException)
        {
            hw.Error("test afficheur", e.Message);
            res["display"] = new JsonObject { ["ok"] = false, ["message"] = e.Message };
        }

        // The overall result is ok when at least one of the two devices responded.
        res["ok"] = ((bool?)res["printer"]!["ok"]) == true || ((bool?)res["display"]!["ok"]) == true;
        return res;
    }

    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
