/*
 * Drives the real WinForms panels and dialogs and the registry-backed run key. It covers setup
 * validation and results, the admin menu, the PIN dialog, and the hardware dialog printing a test
 * ticket to a loopback TCP listener. The assembly attribute turns off parallel runs, so tests that
 * share the run key value and show modal dialogs run one at a time.
 */
using System.Net;
using System.Net.Sockets;
using Dorvivo.Core;
using Dorvivo.Core.Bridge;
using Dorvivo.UI;
using Dorvivo.Win;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvivo.Shell.Tests;

public class ShellTests
{
    /// <summary>
    /// Walks the control tree depth first, yielding each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Single throws when no button, or more than one, has the text.
    /// </summary>
    static Button ButtonOf(Control root, string text) => All(root).OfType<Button>().Single(b => b.Text == text);

    /// <summary>Shows <paramref name="dialog"/> and runs <paramref name="act"/> once it is on screen.</summary>
    static DialogResult Show(Form dialog, Action act)
    {
        // Shown fires once the modal loop is running, so act runs inside ShowDialog. A click that
        // closes the dialog makes ShowDialog return its result.
        dialog.Shown += (_, _) => act();
        return dialog.ShowDialog();
    }

    [Fact]
    public void Start_at_logon_is_kept_in_the_run_key()
    {
        // Uses the real per-user run key. The finally block deletes the value even when an
        // assertion fails.
        var store = new RegistryRunKeyStore();
        var auto = new AutoStart(store, "/opt/Dorvivo/Dorvivo.exe");
        try
        {
            auto.Set(true);
            // Fresh store instances read the same value, which shows the entry is persisted rather
            // than cached.
            Assert.True(new AutoStart(new RegistryRunKeyStore(), "x").IsEnabled);
            Assert.Equal("\"/opt/Dorvivo/Dorvivo.exe\" --autostart", new RegistryRunKeyStore().Get(AutoStart.ValueName));

            Assert.True(new AutoStart(store, "/srv/Dorvivo.exe").Repair());
            Assert.Equal("\"/srv/Dorvivo.exe\" --autostart", store.Get(AutoStart.ValueName));

            auto.Set(false);
            Assert.Null(new RegistryRunKeyStore().Get(AutoStart.ValueName));
            Assert.False(auto.Repair());
        }
        finally { store.Delete(AutoStart.ValueName); }
    }

    /// <summary>
    /// Hosts the panel in a shown form, keeps every Saved result and counts Cancelled events, so
    /// tests can assert what the panel raised.
    /// </summary>
    sealed class SetupHost : IDisposable
    {
        public readonly SetupPanel Panel = new();
        public readonly List<SetupResult> Saved = new();
        public int Cancelled;
        private readonly Form _form = new();

        public SetupHost(AppSettings settings, bool firstRun)
        {
            Panel.Saved += Saved.Add;
            Panel.Cancelled += () => Cancelled++;
            _form.Controls.Add(Panel);
            _form.Show();
            Panel.Prepare(settings, firstRun, autoStart: false);
        }

        /// <summary>
        /// Fills the address and both PIN boxes, then clicks save as a user would.
        /// </summary>
        public void Enter(string address, string pin, string confirm)
        {
            Panel.Address.Text = address;
            Panel.Pin.Text = pin;
            Panel.PinConfirm.Text = confirm;
            Panel.SaveButton.PerformClick();
        }

        public void Dispose() => _form.Dispose();
    }

    [Fact]
    public void Setup_saves_a_valid_entry()
    {
        using var host = new SetupHost(new AppSettings(), firstRun: true);
        // On a first run the cancel button is hidden, since there is nothing to go back to.
        Assert.False(host.Panel.CancelButton.Visible);
        // Usages[2] is the KDS choice, as the expected result shows. Usages[3] is call in the
        // reconfigure test.
        host.Panel.Usages[2].Checked = true;
        host.Panel.LockedBox.Checked = false;
        host.Panel.AutoStartBox.Checked = true;

        // The surrounding spaces are trimmed. The new PIN is returned in plain text, and the
        // screen defaults to the primary one.
        host.Enter(" https://chez-paul.dorvivo.fr/kds/chez-paul ", "2468", "2468");

        var r = Assert.Single(host.Saved);
        Assert.Equal(new SetupResult(DeviceType.Kds, "https://chez-paul.dorvivo.fr/kds/chez-paul", "2468", false,
            Screen.PrimaryScreen.DeviceName, true), r);
    }

    [Fact]
    public void Setup_refuses_a_wrong_address_or_pin_with_a_message()
    {
        using var host = new SetupHost(new AppSettings { Usage = "pos" }, firstRun: true);

        // Each invalid entry shows its own message, and nothing is saved.
        host.Enter("https://ailleurs.example/pos/paul", "2468", "2468");
        Assert.StartsWith("Adresse non reconnue", host.Panel.Message.Text);
        host.Enter("paul", "2468", "2469");
        Assert.Equal("Les deux codes PIN ne correspondent pas.", host.Panel.Message.Text);
        host.Enter("paul", "", "");
        Assert.Equal("Le code PIN doit compter de 4 à 8 chiffres.", host.Panel.Message.Text);
        Assert.Empty(host.Saved);
    }

    [Fact]
    public void Reconfigure_keeps_the_pin_when_left_empty_and_can_be_cancelled()
    {
        // The stored screen name matches no screen, so the result falls back to the primary
        // screen.
        var settings = new AppSettings { Usage = "call", Address = "paul", PinHash = PinHasher.Hash("1234"), Screen = "nulle part" };
        using var host = new SetupHost(settings, firstRun: false);
        Assert.True(host.Panel.Usages[3].Checked);
        Assert.Equal("paul", host.Panel.Address.Text);

        // Saving with the PIN boxes empty gives a null NewPin, which keeps the existing hash.
        host.Panel.SaveButton.PerformClick();
        var r = Assert.Single(host.Saved);
        Assert.Equal((DeviceType.Call, null, true, Screen.PrimaryScreen.DeviceName), (r.Type, r.NewPin, r.Locked, r.Screen));

        host.Panel.CancelButton.PerformClick();
        Assert.Equal(1, host.Cancelled);
    }

    [Fact]
    public void Admin_menu_gives_the_choice_clicked_and_hides_hardware_without_a_bridge()
    {
        // Without a bridge the hardware button is hidden. The toggle labels show the opposite of
        // the current autoStart and locked states.
        using var menu = new AdminMenu(autoStart: true, locked: false, bridgeAvailable: false);
        Assert.DoesNotContain(All(menu).OfType<Button>(), b => b.Text == "Matériel");
        Assert.Contains(All(menu).OfType<Button>(), b => b.Text == "Activer le mode verrouillé");

        // A chosen action closes the menu with OK and sets Choice. "Fermer" gives Cancel and
        // AdminAction.None.
        Assert.Equal(DialogResult.OK, Show(menu, () => ButtonOf(menu, "Désactiver le démarrage automatique").PerformClick()));
        Assert.Equal(AdminAction.ToggleAutoStart, menu.Choice);

        using var closed = new AdminMenu(false, true, bridgeAvailable: true);
        Assert.Equal(DialogResult.Cancel, Show(closed, () => ButtonOf(closed, "Fermer").PerformClick()));
        Assert.Equal(AdminAction.None, closed.Choice);
        Assert.Contains(All(closed).OfType<Button>(), b => b.Text == "Matériel");
    }

    [Fact]
    public void Pin_dialog_gives_back_the_typed_pin()
    {
        using var dialog = new PinDialog();
        Assert.Equal(DialogResult.OK, Show(dialog, () =>
        {
            // The dialog holds exactly one text box. Clicking its AcceptButton returns OK and
            // exposes the typed PIN.
            All(dialog).OfType<TextBox>().Single().Text = "4821";
            ((Button)dialog.AcceptButton!).PerformClick();
        }));
        Assert.Equal("4821", dialog.Pin);
    }

    [Fact]
    public void Hardware_dialog_shows_the_printer_and_prints_the_test_ticket()
    {
        // A loopback listener on a free port acts as the network printer. The task reads one
        // connection until the client closes it.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var port = ((IPEndPoint)printer.LocalEndpoint).Port;
        var received = Task.Run(() =>
        {
            using var client = printer.AcceptTcpClient();
            var ms = new MemoryStream();
            client.GetStream().CopyTo(ms);
            return ms.ToArray();
        });
        // The $$$ raw string keeps single and double braces literal, so only {{{port}}} is
        // interpolated. The display is set to none.
        var cfg = BridgeConfig.FromJson($$$"""{"printer": {"type": "network", "host": "127.0.0.1", "port": {{{port}}}}, "display": {"type": "none"}}""");
        var hw = new Hardware(cfg, new WindowsDeviceIo());
        hw.Detect();
        using var dialog = new HardwareDialog(new BridgeService(cfg, hw, 17321), "/tmp/Dorvivo/bridge.json");

        Assert.Contains(All(dialog).OfType<Label>(), l => l.Text == $"Imprimante : réseau 127.0.0.1:{port}");
        string? result = null;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // A WinForms timer polls every 100 ms on the UI thread for the result label. It closes the
        // dialog when the label appears or after 15 s, so ShowDialog always returns.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            result = All(dialog).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("Ticket de test"))?.Text;
            if (result != null || clock.Elapsed.TotalSeconds > 15) dialog.Close();
        };
        Show(dialog, () => { ButtonOf(dialog, "Tester").PerformClick(); timer.Start(); });
        timer.Dispose();
        printer.Stop();

        // The printer part reports OK, and with display type none the display part reports échec.
        Assert.StartsWith("Ticket de test : OK\nAfficheur : échec", result);
        Assert.True(received.Wait(5000));
        Assert.Contains("Ticket de test de la caisse", System.Text.Encoding.ASCII.GetString(received.Result));
    }
}
