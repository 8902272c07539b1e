/*
 * Three modal admin dialogs built on the shared dialog base: a PIN prompt, a menu reporting which
 * admin action was picked, and a hardware panel for the bridge. The PIN and menu dialogs only
 * collect input and close with a DialogResult, after which the caller reads Pin or Choice. The
 * hardware dialog fills its labels from the bridge's status JSON. It runs detection or the test
 * ticket on a worker task, disabling its action buttons until the work ends and then refreshing
 * the status.
 */
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dorvivo.Core.Bridge;

namespace Dorvivo.UI;

/// <summary>Asks for the admin PIN: a masked field for digits, OK and Annuler.</summary>
internal sealed class PinDialog : DorvivoDialog
{
    private readonly TextBox _field = new()
    {
        UseSystemPasswordChar = true,
        MaxLength = 8,
        Width = 260,
        Font = Theme.Font(22),
        TextAlign = HorizontalAlignment.Center
    };

    public PinDialog() : base("Code administrateur")
    {
        Body.Controls.Add(Theme.Label("Saisissez le code PIN de l'appareil.", 13, color: Theme.Slate));
        // Any key that is neither a digit nor a control character is swallowed. Control characters
        // pass so that Backspace still edits the field.
        _field.KeyPress += (_, e) => e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        Body.Controls.Add(_field);

        var cancel = Theme.Button("Annuler");
        cancel.DialogResult = DialogResult.Cancel;
        var ok = Theme.Button("OK", primary: true);
        ok.DialogResult = DialogResult.OK;
        Body.Controls.Add(Row(cancel, ok));
        // Enter triggers OK and Escape triggers Annuler, each closing the dialog with its
        // DialogResult.
        AcceptButton = ok;
        CancelButton = cancel;
        // Focus goes to the field once the form is visible, so typing can start at once.
        Shown += (_, _) => _field.Focus();
    }

    public string Pin => _field.Text;
}

/// <summary>The admin menu: one button per <see cref="AdminAction"/>, then Fermer.</summary>
internal sealed class AdminMenu : DorvivoDialog
{
    public AdminMenu(bool autoStart, bool locked, bool bridgeAvailable) : base("Administration")
    {
        Add(AdminAction.Reload, "Recharger l'écran");
        Add(AdminAction.Reconfigure, "Reconfigurer");
        // The Hardware entry exists only when a bridge is available, so Choice can be Hardware
        // only then.
        if (bridgeAvailable) Add(AdminAction.Hardware, "Matériel");
        Add(AdminAction.Network, "Wi-Fi et réseau");
        // Each toggle label states what a click would do, the opposite of the current setting.
        Add(AdminAction.ToggleAutoStart, autoStart ? "Désactiver le démarrage automatique" : "Activer le démarrage automatique");
        Add(AdminAction.ToggleLocked, locked ? "Désactiver le mode verrouillé" : "Activer le mode verrouillé");
        Add(AdminAction.ClearWebData, "Effacer les données web");
        Add(AdminAction.Info, "Informations");
        Add(AdminAction.Quit, "Quitter");

        var close = Theme.Button("Fermer", primary: true);
        close.DialogResult = DialogResult.Cancel;
        Body.Controls.Add(Row(close));
        CancelButton = close;
    }

    /// <summary>
    /// Set only by an action button. Closing through Fermer or Escape leaves the default value, so
    /// check for DialogResult.OK before reading it.
    /// </summary>
    public AdminAction Choice { get; private set; }

    private void Add(AdminAction action, string text)
    {
        var button = Theme.Button(text);
        button.MinimumSize = new Size(440, 52);
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.Click += (_, _) =>
        {
            Choice = action;
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        };
        Body.Controls.Add(button);
    }
}

/// <summary>The bridge's printer and display: state, detection, test ticket and the folder of bridge.json.</summary>
internal sealed class HardwareDialog : DorvivoDialog
{
    private readonly BridgeService _bridge;
    private readonly Label _printer = Theme.Label("");
    private readonly Label _display = Theme.Label("");
    private readonly Label _detected = Theme.Label("", 11, color: Theme.Slate);
    private readonly Label _errors = Theme.Label("", 11, color: Theme.Error);
    private readonly Label _result = Theme.Label("", 12, FontStyle.Bold);
    private readonly Button[] _actions;

    public HardwareDialog(BridgeService bridge, string bridgeFile) : base("Matériel")
    {
        _bridge = bridge;
        Body.Controls.AddRange(new Control[] { _printer, _display, _detected, _errors, _result });
        Body.Controls.Add(Theme.Label("Réglages : " + bridgeFile, 11, color: Theme.Slate));

        var detect = Theme.Button("Détecter");
        detect.Click += (_, _) => Run("Détection en cours…", () => { _bridge.Hardware.Detect(); return ""; });
        var test = Theme.Button("Tester", primary: true);
        test.Click += (_, _) => Run("Test en cours…", () => Describe(_bridge.RunTest()));
        var folder = Theme.Button("Ouvrir le dossier");
        // Opens the folder that holds bridge.json. The null-forgiving operator assumes bridgeFile
        // has a directory part.
        folder.Click += (_, _) => AppPaths.OpenFolder(Path.GetDirectoryName(bridgeFile)!);
        var close = Theme.Button("Fermer");
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;
        // Only these three buttons are disabled while work runs. Fermer stays enabled so the
        // dialog can be closed mid-run.
        _actions = new[] { detect, test, folder };
        Body.Controls.Add(Row(detect, test, folder));
        Body.Controls.Add(Row(close));

        ShowStatus();
    }

    private void ShowStatus()
    {
        var s = _bridge.Status();
        // A missing key reads as null, which concatenates as an empty string.
        _printer.Text = "Imprimante : " + (string?)s["printerLabel"];
        _display.Text = "Afficheur : " + (string?)s["displayLabel"];
        _detected.Text = "Détection : " + ((string?)s["detectedAt"] ?? "pas encore faite");
        // A missing or non-array errors value counts as empty, and entries that are not objects
        // are skipped.
        var errors = (s["errors"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(e => $"{(string?)e["at"]} {(string?)e["where"]} : {(string?)e["message"]}").ToList();
        // Skip(Count - 5) keeps the last five errors. With 3 errors it skips -2, which Skip treats
        // as zero, so all three are shown.
        _errors.Text = errors.Count == 0 ? "Aucune erreur récente" : "Dernières erreurs :\n" + string.Join("\n", errors.Skip(errors.Count - 5));
    }

    /// <summary>Runs <paramref name="work"/> off the UI thread (serial probing takes seconds), then shows its result.</summary>
    private async void Run(string busy, Func<string> work)
    {
        // Disabling the buttons keeps a second detection or test from starting while one is
        // running.
        foreach (var b in _actions) b.Enabled = false;
        _result.Text = busy;
        string result;
        // Task.Run moves the work off the UI thread. The await resumes on the UI thread's context,
        // so the labels below can be set directly.
        try { result = await Task.Run(work); }
        catch (Exception e) { result = "Échec : " + e.Message; }
        // The dialog may have been closed during the work, and touching its disposed controls
        // would throw.
        if (IsDisposed) return;
        _result.Text = result;
        ShowStatus();
        foreach (var b in _actions) b.Enabled = true;
    }

    private static string Describe(JsonObject test)
    {
        // A missing printer or display key makes the null-forgiving index throw. Since this runs
        // inside the worker task, Run turns that into an "Échec" message. A null or false ok takes
        // the failure branch.
        string Part(string name, string key) => (bool?)test[key]!["ok"] == true
            ? name + " : OK"
            : name + " : échec (" + (string?)test[key]!["message"] + ")";
        return Part("Ticket de test", "printer") + "\n" + Part("Afficheur", "display");
    }
}
