using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dorvivo.Core.Bridge;

/// <summary>
/// Encodage du texte pour l'impression et l'affichage.
///
/// Choix d'une page de code connue des imprimantes et des afficheurs, replis ASCII pour les
/// glyphes absents.
/// </summary>
public static class TextCodec
{
    private static readonly Dictionary<string, string> Translit = new()
    {
        ["€"] = "EUR",
        ["œ"] = "oe", ["Œ"] = "OE", ["æ"] = "ae", ["Æ"] = "AE", ["ß"] = "ss",
        ["’"] = "'", ["‘"] = "'", ["‚"] = ",", ["“"] = "\"", ["”"] = "\"", ["„"] = "\"", ["«"] = "\"", ["»"] = "\"",
        ["–"] = "-", ["—"] = "-", ["‑"] = "-", ["…"] = "...", ["×"] = "x", ["•"] = "*", ["·"] = ".", ["°"] = "o",
        ["º"] = "o", ["ª"] = "a", ["\u00A0"] = " ", ["\u202F"] = " ", ["\u2009"] = " ", ["→"] = "->"
    };

    /// <summary>Pages de code : identifiant de table côté imprimante et page de code .NET.</summary>
    public static readonly IReadOnlyDictionary<string, (byte Id, int CodePage)> CodePages = new Dictionary<string, (byte, int)>
    {
        ["cp437"] = (0x00, 437),
        ["cp850"] = (0x02, 850),
        ["cp858"] = (0x13, 858),
        ["cp1252"] = (0x10, 1252),
        ["ascii"] = (0x00, 20127)
    };

    static TextCodec()
    {
        // Windows-1252, CP437 et CP850 ne sont pas enregistrés par défaut en .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Replie les caractères absents des afficheurs (Unicode vers ASCII de repli).</summary>
    public static string ToAscii(string text)
    {
        var sb = new StringBuilder();
        foreach (var rune in (text ?? "").EnumerateRunes())
        {
            string ch = rune.ToString();
            if (Translit.TryGetValue(ch, out string? rep)) { sb.Append(rep); continue; }
            if (rune.Value < 128)
            {
                // caractères de contrôle remplacés par une espace, sauf le saut de ligne
                sb.Append(rune.Value >= 32 || rune.Value == 10 ? ch : " ");
                continue;
            }
            // accents composés sous une base ASCII
            string norm = ch.Normalize(NormalizationForm.FormKD);
            var kept = new StringBuilder();
            foreach (char c in norm)
            {
                var cat = char.GetUnicodeCategory(c);
                if (cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark) continue;
                if (c < 128) kept.Append(c);
            }
            // If nothing ASCII survives, the character becomes a single "?".
            sb.Append(kept.Length > 0 ? kept.ToString() : "?");
        }
        return sb.ToString();
    }

    private static Encoding Strict(int codePage) =>
        Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);

    private static byte[] AsciiReplace(string s) =>
        Encoding.GetEncoding(20127, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback).GetBytes(s);

    /// <summary>
    /// Encode du texte pour l'imprimante, caractère par caractère : les glyphes couverts par la
    /// page de code passent tels quels, les autres sont repliés en ASCII.
    /// </summary>
    public static byte[] EncodeForPrinter(string text, string codepage = "cp858")
    {
        // The encoder throws on unmappable characters instead of substituting, so the
        // per-character catch below can fall back. An unknown code page name falls back to 858.
        var enc = Strict(CodePages.TryGetValue(codepage, out var cp) ? cp.CodePage : 858);
        // FormC merges a base letter and a combining accent into one character, so "e" plus a
        // combining acute is encoded as the single "é" byte.
        string s = (text ?? "").Normalize(NormalizationForm.FormC).Replace('\u00A0', ' ').Replace('\u202F', ' ');
        var output = new List<byte>(s.Length);
        foreach (var rune in s.EnumerateRunes())
        {
            string ch = rune.ToString();
            // Encoding one rune at a time means a single unmappable character is the only one
            // replaced. Surrogate pairs stay whole.
            try { output.AddRange(enc.GetBytes(ch)); }
            catch (EncoderFallbackException) { output.AddRange(AsciiReplace(ToAscii(ch))); }
        }
        return output.ToArray();
    }

    /// <summary>Prépare une ligne pour l'afficheur client (largeur fixe de <paramref name="width"/>).</summary>
    public static byte[] DisplayLine(string text, string charset = "ascii", int width = 20)
    {
        string s = (text ?? "").Replace("\n", " ");
        // "€" is spelled out before Fit, so the width counts the three letters.
        s = charset == "ascii" ? ToAscii(s) : charset == "cp858" ? s : s.Replace("€", "EUR");
        // For single-byte pages, padding to width characters yields exactly width bytes.
        s = Fit(s, width);
        if (charset == "ascii") return AsciiReplace(s);
        if (CodePages.TryGetValue(charset, out var cp))
            try { return Strict(cp.CodePage).GetBytes(s); }
            catch (EncoderFallbackException) { /* repli ci-dessous */ }
        // Fit runs again because ToAscii can lengthen the already fitted text. "…" becomes three
        // characters, for example.
        return AsciiReplace(Fit(ToAscii(s), width));
    }

    /// <summary>Longueur fixe : tronque ou complète à droite.</summary>
    internal static string Fit(string s, int width) => s.Length >= width ? s[..width] : s.PadRight(width);
}
