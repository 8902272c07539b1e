/*
 * A full-window setup form for the device type, restaurant address, admin PIN, lock mode, target
 * screen and start at logon. It reports the outcome through events and closes nothing itself.
 * Prepare loads the current settings into the controls before each showing. Save checks the fields
 * in a fixed order and raises Saved with a SetupResult only when every check passes; otherwise it
 * shows the first error in Message. Cancelled and NetworkRequested are raised straight from their
 * buttons, and Cancel is hidden on first run.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dorvivo.Core;

namespace Dorvivo.UI;

/// <summary>What the setup screen saved. <see cref="NewPin"/> is null when the PIN is kept.</summary>
internal sealed record SetupResult(DeviceType Type, string Address, string? NewPin, bool Locked, string? Screen, bool AutoStart);

/// <summary>The setup screen, full window: usage, restaurant address, PIN, lock, screen and start at logon.</summary>
internal sealed class SetupPanel : Panel
{
    internal readonly RadioButton[] Usages;
    internal readonly TextBox Address = Field();
    internal readonly TextBox Pin = Field(pin: true);
    internal readonly TextBox PinConfirm = Field(pin: true);
    internal readonly CheckBox LockedBox = Check("Mode verrouillé (écran bloqué, sortie par code PIN)");
    internal readonly CheckBox AutoStartBox = Check("Démarrage automatique à l'ouverture de session");
    internal readonly ComboBox Screens = new() { DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true, Width = 480, Font = Theme.Font(13) };
    internal readonly Label Message = Theme.Label("", 13, FontStyle.Bold, Theme.Error);
    internal readonly Button SaveButton = Theme.Button("Enregistrer", primary: true);
    internal readonly Button CancelButton = Theme.Button("Annuler");
    /// <summary>
    /// True while no PIN hash is stored. An empty PIN field is then an error instead of meaning
    /// "keep the current PIN".
    /// </summary>
    private bool _pinRequired;

    public event Action<SetupResult>? Saved;
    public event Action? Cancelled;
    public event Action? NetworkRequested;

    public SetupPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        AutoScroll = true;

        var body = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(60, 40, 60, 40),
            BackColor = Theme.Background
        };
        body.Controls.Add(Theme.Label("Configuration de l'appareil", 24, FontStyle.Bold, Theme.Navy));

        body.Controls.Add(Heading("Usage"));
        // One radio button per device type, each carrying its DeviceType in Tag. They share the
        // body panel as parent, so checking one clears the others.
        Usages = DeviceTypes.All.Select(t => new RadioButton
        {
            Text = t.Label() + " — " + t.Hint(),
            Tag = t,
            AutoSize = true,
            Font = Theme.Font(13),
            ForeColor = Theme.Ink,
            Margin = new Padding(0, 4, 0, 4)
        }).ToArray();
        body.Controls.AddRange(Usages);

        body.Controls.Add(Heading("Adresse du restaurant"));
        body.Controls.Add(Hint("Identifiant (ex. chez-paul), nom d'hôte ou adresse complète"));
        body.Controls.Add(Address);

        body.Controls.Add(Heading("Code PIN administrateur"));
        body.Controls.Add(Hint("4 à 8 chiffres, puis la confirmation"));
        body.Controls.Add(Row(Pin, PinConfirm));

        body.Controls.Add(Heading("Options"));
        body.Controls.Add(Row(LockedBox, AutoStartBox));

        body.Controls.Add(Heading("Écran"));
        // The list holds Screen objects, and Format only changes their text, for example
        // \\.\DISPLAY1 (1920 × 1080), principal. SelectedItem therefore stays the Screen itself.
        Screens.Format += (_, e) => e.Value = e.ListItem is Screen s
            ? $"{s.DeviceName} ({s.Bounds.Width} × {s.Bounds.Height}){(s.Primary ? ", principal" : "")}"
            : e.Value;
        body.Controls.Add(Screens);

        body.Controls.Add(Message);

        var network = Theme.Button("Wi-Fi et réseau");
        SaveButton.Click += (_, _) => Save();
        CancelButton.Click += (_, _) => Cancelled?.Invoke();
        network.Click += (_, _) => NetworkRequested?.Invoke();
        body.Controls.Add(Row(SaveButton, CancelButton, network));

        Controls.Add(body);
    }

    /// <summary>Fills the fields from <paramref name="settings"/>; the PIN is asked for only while none is set.</summary>
    public void Prepare(AppSettings settings, bool firstRun, bool autoStart)
    {
        // Checks the button whose Tag equals the saved type and clears the rest.
        foreach (var r in Usages) r.Checked = (DeviceType)r.Tag! == settings.Type;
        Address.Text = settings.Address ?? "";
        // The chained assignment clears both PIN fields and any earlier error message.
        Pin.Text = PinConfirm.Text = Message.Text = "";
        _pinRequired = settings.PinHash is null;
        LockedBox.Checked = settings.Locked;
        AutoStartBox.Checked = autoStart;
        // On first run Cancel is hidden, so setup can end only through Save.
        CancelButton.Visible = !firstRun;

        Screens.Items.Clear();
        Screens.Items.AddRange(Screen.AllScreens);
        // Falls back to the primary screen when the saved device name is null or matches no
        // connected screen.
        Screens.SelectedItem = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == settings.Screen)
            ?? Screen.AllScreens.FirstOrDefault(s => s.Primary);
    }

    private void Save()
    {
        // The as-cast gives null when no button is checked, and the first check reports that.
        var type = Usages.FirstOrDefault(r => r.Checked)?.Tag as DeviceType?;
        var address = Address.Text.Trim();
        // The checks run in order and only the first failure is shown. When a hash already exists,
        // empty PIN and confirmation fields pass, keeping the old PIN. On first run an empty PIN
        // fails the 4 to 8 digits rule.
        string? error =
            type is null ? "Choisissez l'usage de l'appareil."
            : DorvivoUrls.Parse(address) is null ? "Adresse non reconnue : saisissez l'identifiant du restaurant (ex. chez-paul) ou son adresse Dorvivo."
            : (Pin.Text.Length > 0 || _pinRequired) && !PinHasher.IsValidPin(Pin.Text) ? "Le code PIN doit compter de 4 à 8 chiffres."
            : Pin.Text != PinConfirm.Text ? "Les deux codes PIN ne correspondent pas."
            : null;
        Message.Text = error ?? "";
        if (error != null) return;

        // type is non-null here because a null type returned with an error above. An empty PIN
        // field is passed as null to mean the PIN is kept.
        Saved?.Invoke(new SetupResult(type!.Value, address, Pin.Text.Length > 0 ? Pin.Text : null,
            LockedBox.Checked, (Screens.SelectedItem as Screen)?.DeviceName, AutoStartBox.Checked));
    }

    /// <summary>
    /// Lays controls side by side, and WrapContents false keeps them on one line.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        row.Controls.AddRange(controls);
        return row;
    }

    private static Label Heading(string text)
    {
        var label = Theme.Label(text, 15, FontStyle.Bold, Theme.Navy);
        label.Margin = new Padding(0, 18, 0, 4);
        return label;
    }

    private static Label Hint(string text) => Theme.Label(text, 11, color: Theme.Slate);

    /// <summary>
    /// PIN fields are masked, narrow enough for two on one row, and capped at 8 characters, the PIN
    /// rule's maximum.
    /// </summary>
    private static TextBox Field(bool pin = false) => new()
    {
        Width = pin ? 232 : 480,
        Font = Theme.Font(14),
        UseSystemPasswordChar = pin,
        MaxLength = pin ? 8 : 300,
        Margin = new Padding(0, 4, 16, 4)
    };

    private static CheckBox Check(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Theme.Font(13),
        ForeColor = Theme.Ink,
        Margin = new Padding(0, 4, 24, 4)
    };
}
