/*
 * Pins the exact bytes produced by the receipt renderer, the QR builder, the printer text encoder
 * and the customer display encoder. Render parses a JSON block array and passes defaults of 48
 * columns, cp858, drawer pin "2" and cut on, so each test changes only the setting it checks.
 */
using System.Text;
using System.Text.Json.Nodes;
using Dorvivo.Core.Bridge;

namespace Dorvivo.Core.Tests;

public class EscPosTests
{
    static byte[] Render(string blocks, string codepage = "cp858", string pin = "2", bool cut = true, int cols = 48) =>
        EscPos.Render(JsonNode.Parse(blocks)!.AsArray(), cols, codepage, pin, cut);

    static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    [Fact]
    public void Text_blocks_carry_alignment_bold_and_size_around_wrapped_lines()
    {
        // At size 2 the 20 columns hold only 10 characters. "Menu du jour complet" therefore wraps
        // as "Menu du" (7), then "jour", because "jour complet" is 12, then "complet".
        var bytes = Render("""[{"t": "text", "text": "Menu du jour complet", "align": "right", "bold": 1, "size": 2}]""", cols: 20);

        // After the reset and code-page bytes, alignment, bold and size are set before the text
        // and cleared in reverse order after it. The next block therefore starts from plain
        // left-aligned text.
        Assert.Equal([0x1B, (byte)'@', 0x1B, (byte)'t', 0x13,
            0x1B, (byte)'a', 2, 0x1B, (byte)'E', 1, 0x1D, (byte)'!', 0x11,
            .. Ascii("Menu du\njour\ncomplet\n"),
            0x1D, (byte)'!', 0, 0x1B, (byte)'E', 0, 0x1B, (byte)'a', 0], bytes);
    }

    [Fact]
    public void Columns_rules_feeds_cut_and_drawer_follow_the_settings()
    {
        // Each block checks one rule at 16 columns. The left column is cut to "Burger mai" so that
        // 10 + 1 + 5 = 16. The rule fills all 16 columns. A feed of 99 is capped at 20. With cut
        // off, the cut becomes four newlines. "both" opens both drawer pins, and the unknown block
        // emits nothing.
        var bytes = Render("""[{"t": "cols", "left": "Burger maison", "right": "12,50"}, {"t": "rule", "char": "="}, {"t": "feed", "lines": 99}, {"t": "cut"}, {"t": "drawer"}, {"t": "inconnu"}]""",
            "ascii", "both", cut: false, cols: 16);

        // With codepage ascii, no code-page selection follows the reset bytes.
        Assert.Equal([0x1B, (byte)'@', .. Ascii("Burger mai 12,50\n"), .. Ascii(new string('=', 16) + "\n"),
            .. Enumerable.Repeat((byte)0x0A, 20), .. Ascii("\n\n\n\n"),
            0x1B, (byte)'p', 0, 25, 250, 0x1B, (byte)'p', 1, 25, 250], bytes);
    }

    [Fact]
    public void Qr_stores_the_data_with_its_length_then_prints_it()
    {
        var qr = EscPos.Qr("https://dorvivo.fr/r/chez-paul");

        // The store command's length field is the data length plus 3, written low byte first. For
        // this 30-character URL it is 33.
        int store = "https://dorvivo.fr/r/chez-paul".Length + 3;
        Assert.Equal(new byte[] { 0x1B, (byte)'a', 1 }, qr[..3]);
        Assert.True(qr.AsSpan().IndexOf((byte[])[0x1D, (byte)'(', (byte)'k', (byte)store, 0, 49, (byte)'P', 48, (byte)'h']) > 0);
        Assert.Equal(new byte[] { 0x1D, (byte)'(', (byte)'k', 3, 0, 49, (byte)'Q', 48, 0x0A, 0x1B, (byte)'a', 0 }, qr[^12..]);
        var capped = EscPos.Qr(new string('x', 900));
        // Data of 900 characters is capped at 700, so the length bytes at offsets 31 and 32 read
        // 703.
        Assert.Equal(700 + 3, capped[31] | capped[32] << 8);
    }

    [Fact]
    public void Printer_text_keeps_the_code_page_glyphs_and_falls_back_to_ascii()
    {
        // Under the default code page, accented letters and the euro sign each map to one byte.
        // The em dash becomes "-" and the ligature becomes "oe".
        Assert.Equal(new byte[] { 0x82, 0x8A, 0x85, 0x87, (byte)' ', 0xD5, (byte)' ', (byte)'-', (byte)' ', (byte)'o', (byte)'e' },
            TextCodec.EncodeForPrinter("éèàç € — œ"));
        // Under cp437 the euro sign is spelled out as "EUR".
        Assert.Equal(Ascii("EUR 12,50"), TextCodec.EncodeForPrinter("€ 12,50", "cp437"));
        // Under cp1252 a character with no mapping and no fallback becomes "?".
        Assert.Equal(new byte[] { 0x80, (byte)'?' }, TextCodec.EncodeForPrinter("€\u4E2D", "cp1252"));
    }

    [Fact]
    public void Display_lines_are_folded_to_the_charset_and_fitted_to_the_width()
    {
        // By default, display lines are folded to ASCII with the euro sign written as EUR, then
        // padded or cut to 20 characters. "Cafe creme 2,50 EUR" is 19 characters plus one space.
        Assert.Equal(Ascii("Cafe creme 2,50 EUR "), TextCodec.DisplayLine("Café crème 2,50 €"));
        Assert.Equal(Ascii("Bonjour et bienvenue"), TextCodec.DisplayLine("Bonjour et bienvenue chez nous"));
        Assert.Equal(new byte[] { 0x82, (byte)' ', 0xD5, (byte)' ' }, TextCodec.DisplayLine("é €", "cp858", 4));
        // cp858 keeps the euro sign as one byte, while cp850 spells it "EUR", which fills the
        // 4-character width.
        Assert.Equal(new byte[] { 0x82, (byte)'E', (byte)'U', (byte)'R' }, TextCodec.DisplayLine("é€", "cp850", 4));
        // The epson protocol sends a reset and a setup sequence, then places the cursor at column
        // 1 of rows 1 and 2. Each line is padded to the width of 4.
        Assert.Equal([0x1B, (byte)'@', 0x1F, 0x01, 12, 0x1F, (byte)'$', 1, 1, .. Ascii("A   "), 0x1F, (byte)'$', 1, 2, .. Ascii("B   ")],
            EscPos.DisplayBytes("A", "B", "epson", "ascii", 4));
    }
}
