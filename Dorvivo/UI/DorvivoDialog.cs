/*
 * Shows a borderless, topmost modal dialog that sizes itself to its content, which is stacked
 * top-down under a bold title. Subclasses add controls to Body and group buttons with Row, and
 * Escape cancels the dialog. The static Show method builds a one-message confirmation with an
 * optional cancel button. It returns true only when the dialog closes with OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Dorvivo.UI;

/// <summary>Base for the control panel's modal dialogs — a centred, bordered panel headed by its title.</summary>
internal class DorvivoDialog : Form
{
    /// <summary>A vertical stack for the dialog's contents, under the title.</summary>
    protected readonly FlowLayoutPanel Body;

    public DorvivoDialog(string title)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        // Leaves room for the 2-pixel frame that OnPaint draws, since the form has no system
        // border.
        Padding = new Padding(2);
        // Size to the content rather than a hard-coded height.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Lets the form see Escape before the focused control does, so the handler below still
        // fires when a button has focus.
        KeyPreview = true;

        Body = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(28, 22, 28, 22),
            BackColor = Color.White,
            Dock = DockStyle.Fill
        };
        Body.Controls.Add(Theme.Label(title, 18, FontStyle.Bold));
        Controls.Add(Body);

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Line, 2);
        // The pen is centred on the path, so starting at 1 and shrinking by 2 keeps the whole
        // 2-pixel line inside the form.
        e.Graphics.DrawRectangle(pen, 1, 1, Width - 2, Height - 2);
    }

    /// <summary>A left-to-right row of controls, wrapping downward if it must.</summary>
    protected FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 12, 0, 0),
            BackColor = Color.White
        };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>Shows a one-line confirmation — used for reversible, low-risk admin actions.</summary>
    public static bool Show(IWin32Window? owner, string title, string text, string ok = "OK", string? cancel = null)
    {
        using var dialog = new DorvivoDialog(title);
        dialog.Body.Controls.Add(Theme.Label(text, 13, color: Theme.Slate));
        var confirm = Theme.Button(ok, primary: true);
        confirm.DialogResult = DialogResult.OK;
        var buttons = new List<Control>();
        // Without a cancel text only OK is shown, but Escape still closes the dialog with Cancel
        // through the KeyDown handler.
        if (cancel is not null)
        {
            var decline = Theme.Button(cancel);
            decline.DialogResult = DialogResult.Cancel;
            buttons.Add(decline);
            dialog.CancelButton = decline;
        }
        buttons.Add(confirm);
        dialog.Body.Controls.Add(dialog.Row(buttons.ToArray()));
        dialog.AcceptButton = confirm;
        // Any close other than OK, including Escape or the cancel button, makes this return false.
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }
}
