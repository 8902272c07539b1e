/*
 * Turns the contract's JSON blocks into a raw ESC/POS byte stream for receipt printers, and builds
 * frames for a two-line customer display. Render walks the blocks in order and appends commands.
 * It uses Wrap and Columns to fit text to the paper width, Qr and Drawer for their command
 * sequences, and TextCodec for code-page encoding.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Dorvivo.Core.Bridge;

/// <summary>Construction des octets ESC/POS (texte, QR, coupe, tiroir) depuis les blocs du contrat v1.</summary>
public static class EscPos
{
    /// <summary>
    /// Maps the block "align" value to the ESC a argument; Render falls back to 0, left, for any
    /// other value.
    /// </summary>
    static readonly Dictionary<string, byte> Align = new() { ["left"] = 0, ["center"] = 1, ["right"] = 2 };
    public const byte ESC = 0x1B, GS = 0x1D, DLE = 0x10, EOT = 0x04;

    /// <summary>
    /// Splits on '\n' and trims trailing spaces. A paragraph that fits is kept as is, leading
    /// spaces included; longer ones are refilled greedily word by word. Example at width 10: "hello
    /// wonderful world" gives "hello", "wonderful", "world".
    /// </summary>
    internal static List<string> Wrap(string text, int width)
    {
        var outp = new List<string>();
        foreach (var para in text.Split('\n'))
        {
            var line = para.TrimEnd();
            if (line.Length <= width) { outp.Add(line); continue; }
            var cur = "";
            foreach (var word in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (cur.Length == 0) cur = word;
                else if (cur.Length + 1 + word.Length <= width) cur += " " + word;
                else { outp.Add(cur); cur = word; }
                // A word longer than the width is cut into width-sized pieces, and the remainder
                // stays as the current line.
                while (cur.Length > width) { outp.Add(cur[..width]); cur = cur[width..]; }
            }
            // Flushes the last line; an empty paragraph yields one empty line, so blank lines
            // survive.
            outp.Add(cur);
        }
        return outp;
    }

    /// <summary>
    /// The right text wins: it is truncated first, then the left text is cut so at least one space
    /// remains. Example at width 20 with "Total" and "12,50 €" (7 chars): leftMax is 12, and left
    /// is padded to 13 for a total of 20.
    /// </summary>
    public static string Columns(string left, string right, int width)
    {
        right = right.Length > width ? right[..width] : right;
        var leftMax = Math.Max(0, width - right.Length - 1);
        left = left.Length > leftMax ? left[..leftMax] : left;
        return left.PadRight(width - right.Length) + right;
    }

    /// <summary>Impulsion d'ouverture du tiroir (broche 2, broche 5 ou les deux).</summary>
    public static byte[] Drawer(string pin = "2")
    {
        // Pin "5" selects value 1, "both" sends two pulses (0 then 1), and anything else uses 0.
        var pins = pin switch { "5" => new byte[] { 1 }, "both" => new byte[] { 0, 1 }, _ => new byte[] { 0 } };
        return pins.SelectMany(m => new byte[] { ESC, (byte)'p', m, 25, 250 }).ToArray();
    }

    /// <summary>GS ( k modèle2 — QR encodé par l'imprimante, stocké, imprimé (capacité ≤ 700 octets).</summary>
    public static byte[] Qr(string data)
    {
        var b = Encoding.UTF8.GetBytes(data);
        if (b.Length > 700) b = b[..700];
        // The store length counts the three bytes 49, 'P', 48 plus the data. Example: 300 bytes
        // gives 303, sent low byte 0x2F then high byte 0x01.
        int store = b.Length + 3;
        var p = new List<byte>();
        p.AddRange(new byte[] { ESC, (byte)'a', 1 });                                                       // centré
        p.AddRange(new byte[] { GS, (byte)'(', (byte)'k', 4, 0, 49, (byte)'A', 50, 0 });                    // modèle 2
        p.AddRange(new byte[] { GS, (byte)'(', (byte)'k', 3, 0, 49, (byte)'C', 6 });                        // module 6
        p.AddRange(new byte[] { GS, (byte)'(', (byte)'k', 3, 0, 49, (byte)'E', 49 });                       // M
        p.AddRange(new byte[] { GS, (byte)'(', (byte)'k', (byte)(store & 0xFF), (byte)((store >> 8) & 0xFF), 49, (byte)'P', 48 });
        p.AddRange(b);
        p.AddRange(new byte[] { GS, (byte)'(', (byte)'k', 3, 0, 49, (byte)'Q', 48 });                       // imprimer
        p.Add(0x0A);
        // Restores left alignment so later blocks are not centred.
        p.AddRange(new byte[] { ESC, (byte)'a', 0 });
        return p.ToArray();
    }

    public static byte[] Render(JsonArray blocks, int columns = 48, string codepage = "cp858",
                                string drawerPin = "2", bool cut = true)
    {
        int cols = columns > 0 ? columns : 48;
        // An unknown code page name still selects a fixed table id, while the text itself is
        // encoded by TextCodec under the given name.
        byte cp = TextCodec.CodePages.TryGetValue(codepage, out var c) ? c.Id : (byte)19;
        // ESC @ resets the printer so no style from an earlier job leaks in; the "ascii" page then
        // sends no table selection.
        var o = new List<byte> { ESC, (byte)'@' };
        void Enc(string s) => o.AddRange(TextCodec.EncodeForPrinter(s, codepage));
        if (codepage != "ascii") o.AddRange(new byte[] { ESC, (byte)'t', cp });
        foreach (var bn in blocks ?? new JsonArray())
        {
            // Non-object entries, and below, unknown "t" values, are skipped silently.
            if (bn is not JsonObject b) continue;
            switch (Json.Str(b["t"]))
            {
                case "text":
                    int size = Math.Min(8, Math.Max(1, Json.Int(b["size"], 1)));
                    bool bold = Json.Truthy(b["bold"]);
                    o.AddRange(new byte[] { ESC, (byte)'a', Align.GetValueOrDefault(BridgeConfig.Or(Json.Str(b["align"]), "left"), (byte)0) });
                    if (bold) o.AddRange(new byte[] { ESC, (byte)'E', 1 });
                    // Size is clamped to 1..8, and GS ! gets the same factor for width and height:
                    // size 2 gives 0x11.
                    if (size > 1) o.AddRange(new byte[] { GS, (byte)'!', (byte)(((size - 1) << 4) | (size - 1)) });
                    // The wrap width shrinks with magnification: 48 columns at size 2 gives 24
                    // characters per line.
                    foreach (var line in Wrap(Json.Str(b["text"]), Math.Max(1, cols / size))) { Enc(line); o.Add(0x0A); }
                    if (size > 1) o.AddRange(new byte[] { GS, (byte)'!', 0 });
                    if (bold) o.AddRange(new byte[] { ESC, (byte)'E', 0 });
                    // Each text block ends with bold, size and alignment undone, so the next block
                    // starts plain.
                    o.AddRange(new byte[] { ESC, (byte)'a', 0 });
                    break;
                case "cols":
                    bool cb = Json.Truthy(b["bold"]);
                    if (cb) o.AddRange(new byte[] { ESC, (byte)'E', 1 });
                    Enc(Columns(Json.Str(b["left"]), Json.Str(b["right"]), cols));
                    o.Add(0x0A);
                    if (cb) o.AddRange(new byte[] { ESC, (byte)'E', 0 });
                    break;
                case "rule":
                    string ch = Json.Truthy(b["char"]) ? Json.Str(b["char"]) : "-";
                    // Only the first character of "char" is used; a falsy or empty value gives
                    // "-".
                    ch = ch.Length > 0 ? ch[..1] : "-";
                    Enc(string.Concat(Enumerable.Repeat(ch, cols)));
                    o.Add(0x0A);
                    break;
                case "feed":
                    // Feed lines are clamped to 1..20, and a missing value gives one line.
                    o.AddRange(Enumerable.Repeat((byte)0x0A, Math.Min(20, Math.Max(1, Json.Int(b["lines"], 1)))));
                    break;
                case "qr": o.AddRange(Qr(Json.Str(b["data"]))); break;
                case "cut":
                    // GS V 66 is the feed-and-cut form; with cutting disabled, blank lines are
                    // added instead.
                    if (cut) o.AddRange(new byte[] { GS, (byte)'V', 66, 3 });
                    else o.AddRange(Encoding.ASCII.GetBytes("\n\n\n\n"));  // pas de cutter : marge de tête
                    break;
                case "drawer": o.AddRange(Drawer(drawerPin)); break;
            }
        }
        return o.ToArray();
    }

    public static JsonArray TextToBlocks(string text)
    {
        var blocks = new JsonArray();
        // Trailing newlines are dropped first so there are no empty trailing text blocks; a
        // two-line feed and a cut follow.
        foreach (var line in text.TrimEnd('\n').Split('\n'))
            blocks.Add(new JsonObject { ["t"] = "text", ["text"] = line });
        blocks.Add(new JsonObject { ["t"] = "feed", ["lines"] = 2 });
        blocks.Add(new JsonObject { ["t"] = "cut" });
        return blocks;
    }

    /// <summary>
    /// Invariant-culture date formatting keeps the ticket identical under any system locale.
    /// </summary>
    public static JsonArray TestTicketBlocks(string printerInfo, string version, DateTime now) => new()
    {
        new JsonObject { ["t"] = "text", ["text"] = "DORVIVO", ["align"] = "center", ["bold"] = true, ["size"] = 2 },
        new JsonObject { ["t"] = "text", ["text"] = "Ticket de test de la caisse", ["align"] = "center" },
        new JsonObject { ["t"] = "rule" },
        new JsonObject { ["t"] = "cols", ["left"] = "Pont", ["right"] = $"Dorvivo Bridge {version} (Windows)" },
        new JsonObject { ["t"] = "cols", ["left"] = "Imprimante", ["right"] = printerInfo },
        new JsonObject { ["t"] = "cols", ["left"] = "Date", ["right"] = now.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) },
        new JsonObject { ["t"] = "rule" },
        new JsonObject { ["t"] = "text", ["text"] = "Accents : é è à ç ù ô — 12,50 €" },
        new JsonObject { ["t"] = "text", ["text"] = "GRAS", ["bold"] = true },
        new JsonObject { ["t"] = "text", ["text"] = "DOUBLE", ["size"] = 2 },
        new JsonObject { ["t"] = "text", ["text"] = "Imprimante OK", ["align"] = "center", ["bold"] = true },
        new JsonObject { ["t"] = "feed", ["lines"] = 2 },
        new JsonObject { ["t"] = "cut" },
    };

    public static byte[] DisplayBytes(string line1, string line2, string protocol = "epson",
                                      string charset = "ascii", int width = 20)
    {
        var l1 = TextCodec.DisplayLine(line1, charset, width);
        var l2 = TextCodec.DisplayLine(line2, charset, width);
        var o = new List<byte>();
        // The "cd5220" protocol selects each line with ESC Q A or B and ends it with a carriage
        // return; any other value uses cursor positioning.
        if (protocol == "cd5220")
        {
            o.AddRange(new byte[] { ESC, (byte)'@', 12, ESC, (byte)'Q', (byte)'A' });
            o.AddRange(l1); o.Add(0x0D);
            o.AddRange(new byte[] { ESC, (byte)'Q', (byte)'B' });
            o.AddRange(l2); o.Add(0x0D);
        }
        else
        {
            // After reset and clear (12, form feed), 0x1F '$' x y places the cursor at column 1,
            // row 1; row 2 is set the same way below.
            o.AddRange(new byte[] { ESC, (byte)'@', 0x1F, 0x01, 12, 0x1F, (byte)'$', 1, 1 });
            o.AddRange(l1);
            o.AddRange(new byte[] { 0x1F, (byte)'$', 1, 2 });
            o.AddRange(l2);
        }
        return o.ToArray();
    }
}
