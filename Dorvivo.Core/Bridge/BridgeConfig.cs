/*
 * Reads the Bridge settings from JSON and lays them over a fresh defaults tree. Load reads the
 * file and FromJson parses it, allowing comments and trailing commas. Merge then copies the user's
 * values over the defaults. Syntax errors, non-object JSON and file read failures never throw:
 * they leave the defaults in place and set LoadError. The typed properties read Root on every call
 * and turn values into usable ones through Str, Int and Or, each with a fallback.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dorvivo.Core.Bridge;

/// <summary>Configuration du Bridge (port, jeton, origines autorisées, imprimante, afficheur client),
/// lue depuis un JSON fusionné dans les valeurs par défaut.</summary>
public sealed class BridgeConfig
{
    public const int DefaultPort = 17321;

    /// <summary>
    /// Builds a new tree on every call, so Merge can change it in place without touching another
    /// config or the default sections.
    /// </summary>
    public static JsonObject Defaults()
    {
        return new JsonObject
        {
            ["enabled"] = "auto",
            ["port"] = DefaultPort,
            ["token"] = "",
            ["allowedOrigins"] = new JsonArray(),
            ["printer"] = new JsonObject
            {
                ["type"] = "auto", ["name"] = "", ["path"] = "", ["host"] = "",
                ["port"] = 9100, ["baud"] = 9600, ["columns"] = 48,
                ["codepage"] = "cp858", ["drawerPin"] = "2", ["cut"] = true,
            },
            ["display"] = new JsonObject
            {
                ["type"] = "auto", ["path"] = "", ["baud"] = 9600,
                ["protocol"] = "epson", ["charset"] = "ascii", ["columns"] = 20,
                ["welcome"] = new JsonArray("DORVIVO", "Caisse prete"),
            },
        };
    }

    public JsonObject Root { get; }

    /// <summary>Non vide si le JSON était invalide ou illisible — on retombe alors sur <c>Defaults()</c>.</summary>
    public string? LoadError { get; }

    private BridgeConfig(JsonObject root, string? error)
    {
        Root = root;
        LoadError = error;
    }

    /// <summary>Fusionne <paramref name="json"/> dans <c>Defaults()</c> — jamais d'exception,
    /// erreur de syntaxe ou non-objet → défauts + <see cref="LoadError"/>.</summary>
    public static BridgeConfig FromJson(string? json)
    {
        var defaults = Defaults();
        // Null, empty or whitespace-only input gives plain defaults with no error.
        if (string.IsNullOrWhiteSpace(json)) return new BridgeConfig(defaults, null);
        try
        {
            // Commentaires et virgules finales tolérés.
            if (JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) is JsonObject obj)
            {
                return new BridgeConfig(Merge(defaults, obj), null);
            }
            // Valid JSON that is not an object, such as an array or a number, is rejected as a
            // whole.
            return new BridgeConfig(defaults, "objet JSON attendu");
        }
        catch (JsonException ex)
        {
            return new BridgeConfig(Defaults(), ex.Message);
        }
    }

    /// <summary>Charge un fichier de config — absent : défauts ; illisible ou invalide : défauts avec
    /// <see cref="LoadError"/>.</summary>
    public static BridgeConfig Load(string path)
    {
        try
        {
            return File.Exists(path) ? FromJson(File.ReadAllText(path)) : FromJson(null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing file is not an error; only a failed read keeps the defaults and records
            // the exception message.
            return new BridgeConfig(FromJson(null).Root, ex.Message);
        }
    }

    /// <summary>Fusion récursive : les objets sont fusionnés en place, tout le reste (tableaux compris)
    /// remplace la valeur de base par une copie.</summary>
    internal static JsonObject Merge(JsonObject baseObj, JsonObject extra)
    {
        foreach (var (key, node) in extra)
        {
            // Only object-into-object recurses. For example, {"printer":{"port":9101}} keeps the
            // other printer keys, while {"allowedOrigins":["a"]} replaces the whole array.
            if (node is JsonObject eo && baseObj[key] is JsonObject bo)
            {
                Merge(bo, eo);
                continue;
            }
            // The clone is needed because the node still belongs to the parsed object, and a
            // System.Text.Json node cannot have two parents. An explicit JSON null stores null,
            // and the accessors then use their fallbacks.
            baseObj[key] = node?.DeepClone();
        }
        return baseObj;
    }

    public int Port => Int(Root["port"], DefaultPort);

    public string Token => Str(Root["token"]);

    /// <summary>
    /// Non-string entries become their JSON text through Str, and empty strings are dropped.
    /// </summary>
    public IReadOnlyList<string> AllowedOrigins => (Root["allowedOrigins"] as JsonArray)?
        .Select(Str).Where(s => s.Length > 0).ToList() ?? [];

    public bool IsEnabledFor(DeviceType? usage)
    {
        var n = Root["enabled"];
        // A real JSON boolean wins. A number such as 1 passes through Str as "1" and counts as
        // true. Any other value, such as "auto", enables the Bridge only for Pos usage, and a null
        // usage disables it.
        if (n is JsonValue jv && jv.TryGetValue<bool>(out var b)) return b;
        return Str(n).ToLowerInvariant() switch
        {
            "true" or "1" or "oui" => true,
            "false" or "0" or "non" => false,
            _ => usage == DeviceType.Pos,
        };
    }

    /// <summary>
    /// The fallback is a detached copy, so changes made to it are not kept in Root.
    /// </summary>
    public JsonObject Printer => Root["printer"] as JsonObject ?? (JsonObject)Defaults()["printer"]!.DeepClone();

    public JsonObject Display => Root["display"] as JsonObject ?? (JsonObject)Defaults()["display"]!.DeepClone();

    // — imprimante

    public string PrinterType => Or(Str(Printer["type"]).ToLowerInvariant(), "auto");
    /// <summary>
    /// An empty name falls back to path.
    /// </summary>
    public string PrinterName => Or(Str(Printer["name"]), Str(Printer["path"]));
    public string PrinterHost => Str(Printer["host"]);
    public int PrinterPort => Int(Printer["port"], 9100);
    public int PrinterBaud => Int(Printer["baud"], 9600);
    public int Columns => Int(Printer["columns"], 48);
    public string Codepage => Or(Str(Printer["codepage"]), "cp858");
    public string DrawerPin => Or(Str(Printer["drawerPin"]), "2");
    /// <summary>
    /// Only a JSON boolean false turns cutting off; the string "false", null or a missing key all
    /// give true.
    /// </summary>
    public bool Cut => Printer["cut"] is not JsonValue jv || !jv.TryGetValue<bool>(out var b) || b;

    // — afficheur client

    public string DisplayType => Or(Str(Display["type"]).ToLowerInvariant(), "auto");
    public string DisplayPath => Str(Display["path"]);
    public int DisplayBaud => Int(Display["baud"], 9600);
    public string DisplayProtocol => Or(Str(Display["protocol"]), "epson");
    public string DisplayCharset => Or(Str(Display["charset"]), "ascii");
    public int DisplayColumns => Int(Display["columns"], 20);

    /// <summary>`welcome[0]`/`welcome[1]` — tableau absent ou vide : ligne d'accueil par défaut seule.</summary>
    public (string Line1, string Line2) Welcome
    {
        get
        {
            // The fallback keeps only the first default line, not "Caisse prete".
            if (Display["welcome"] is not JsonArray arr || arr.Count == 0) return ("DORVIVO", "");
            return (Str(arr[0]), arr.Count > 1 ? Str(arr[1]) : "");
        }
    }

    // — helpers

    internal static string Or(string s, string fallback) => string.IsNullOrEmpty(s) ? fallback : s;

    // Une valeur JSON en texte : la chaîne elle-même, sinon sa forme JSON ; objet, tableau ou absent : vide.
    internal static string Str(JsonNode? n)
    {
        if (n is null) return "";
        // Numbers and booleans give their JSON text, so 9100 becomes "9100" and true becomes
        // "true".
        return n is JsonValue jv
            ? (jv.TryGetValue<string>(out var s) ? s : jv.ToJsonString())
            : "";
    }

    internal static int Int(JsonNode? n, int fallback)
    {
        int v = 0;
        if (n is JsonValue jv)
        {
            // The value may be an int, a double truncated toward zero (48.9 gives 48) or trimmed
            // integer text (" 50 " gives 50). The range check stops an out-of-range cast.
            if (jv.TryGetValue<int>(out var i)) v = i;
            else if (jv.TryGetValue<double>(out var d) && !double.IsNaN(d) && Math.Abs(d) < int.MaxValue) v = (int)d;
            else if (jv.TryGetValue<string>(out var s) && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)) v = p;
        }
        // Zero counts as absent, so "0" or 0 for columns gives the fallback of 48.
        return v != 0 ? v : fallback;
    }
}
