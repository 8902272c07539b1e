using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Dorvivo.UI;

/// <summary>Dorvivo brand look-and-feel, shared by every control panel dialog.</summary>
internal static class Theme
{
    /// <summary>The Dorvivo brand orange.</summary>
    public static readonly Color Orange = Color.FromArgb(0xFF, 0x6A, 0x00);
    /// <summary>The Dorvivo brand pink (secondary accent).</summary>
    public static readonly Color Pink = Color.FromArgb(0xFF, 0x2D, 0x87);
    /// <summary>Primary text colour.</summary>
    public static readonly Color Navy = Color.FromArgb(0x13, 0x20, 0x3A);
    /// <summary>Neutral text colour (field values, status text).</summary>
    public static readonly Color Ink = Color.FromArgb(0x11, 0x18, 0x27);
    /// <summary>Muted text colour (labels).</summary>
    public static readonly Color Slate = Color.FromArgb(0x55, 0x60, 0x74);
    /// <summary>Divider / border colour.</summary>
    public static readonly Color Line = Color.FromArgb(0xE3, 0xE7, 0xEE);
    /// <summary>Dialog background.</summary>
    public static readonly Color Background = Color.FromArgb(0xF6, 0xF7, 0xFA);
    /// <summary>Error colour, e.g. a failed connection check.</summary>
    public static readonly Color Error = Color.FromArgb(0xC2, 0x41, 0x0C);

    /// <summary>Segoe UI when installed, falling back to the system message box font, then Arial.</summary>
    private static readonly string Family = FontFamily.Families.Any(f => f.Name == "Segoe UI")
        ? "Segoe UI"
        : SystemFonts.MessageBoxFont?.FontFamily.Name ?? "Arial";

    /// <summary>A brand font at the given point size.</summary>
    public static Font Font(float size, FontStyle style = FontStyle.Regular) =>
        new(Family, size, style, GraphicsUnit.Point);

    /// <summary>
    /// The Dorvivo icon embedded into the assembly as a manifest resource
    /// (<c>dorvivo.ico</c>), or null when it is missing.
    /// </summary>
    public static Icon? AppIcon()
    {
        // Null when the resource is missing.
        using var stream = typeof(Theme).Assembly.GetManifestResourceStream("dorvivo.ico");
        return stream is null ? null : new Icon(stream);
    }

    /// <summary>An action button — filled orange when primary, outlined white otherwise.</summary>
    public static Button Button(string text, bool primary = false, float fontSize = 14)
    {
        var button = new Button
        {
            Text = text,
            Font = Font(fontSize, primary ? FontStyle.Bold : FontStyle.Regular),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Orange : Color.White,
            ForeColor = primary ? Color.White : Ink,
            // Size to the label at the current DPI, rather than to a fixed width.
            Height = 56,
            MinimumSize = new Size(120, 56),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            Padding = new Padding(16, 6, 16, 6),
            Margin = new Padding(6),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            // Keep every button reachable from the keyboard.
            TabStop = true
        };
        // A primary button's border matches its fill; others get the divider colour.
        button.FlatAppearance.BorderColor = primary ? Orange : Line;
        button.FlatAppearance.BorderSize = 1;
        return button;
    }

    /// <summary>A label in the brand font.</summary>
    public static Label Label(string text, float size = 12, FontStyle style = FontStyle.Regular, Color? color = null) =>
        new()
        {
            Text = text,
            Font = Font(size, style),
            ForeColor = color ?? Ink,
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            Margin = new Padding(0, 4, 0, 4),
            BackColor = Color.Transparent
        };
}
