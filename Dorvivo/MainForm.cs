/*
 * Shows the configured screen URL in a full-window WebView2 and, while locked mode is on, keeps
 * the window on top and takes back focus after it is lost. OnLoad applies any installer preset,
 * installs the keyboard hook and sizes the window to the chosen display. It then opens setup, or
 * calls StartScreen, which starts or stops the local bridge and builds or reuses the web view. The
 * navigation, new-window, permission and web-message handlers keep the view on allowed URLs, and
 * load failures or crashes lead to an error panel whose countdown retries. Five corner taps or
 * Ctrl+Shift+F10 lead through the PIN check to the admin menu, and each of our dialogs runs inside
 * WithModal so the relock timer leaves it alone.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Net.Sockets;
using Dorvivo.Core;
using Dorvivo.Core.Bridge;
using Dorvivo.UI;
using Dorvivo.Win;

namespace Dorvivo;

/// <summary>
/// The Dorvivo screen: a borderless window full of the POS or KDS web app, locked down — no address
/// bar, no tabs, no right-click, no shortcuts, unlocked by five taps in the top-left corner followed
/// by the admin PIN.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>Seconds before retrying a failed connection.</summary>
    private const int RetrySeconds = 10;
    /// <summary>A tap counts for the secret gesture only if it happens in this top-left corner (DIP).</summary>
    private const int CornerDip = 72;

    /// <summary>
    /// Loaded once in the constructor and written back by Save after every change to _settings.
    /// </summary>
    private readonly SettingsStore _store = new(AppPaths.SettingsFile);
    /// <summary>
    /// Points the Run key at the current process path, or at Application.ExecutablePath when
    /// ProcessPath is null; OnLoad repairs the entry and setup and the admin menu toggle it.
    /// </summary>
    private readonly AutoStart _autoStart;
    /// <summary>
    /// Only reported, in the startup log line and the info text; nothing else reads it.
    /// </summary>
    private readonly bool _underWatchdog;
    /// <summary>
    /// Fed timestamps from _clock by OnCornerTap; OnTap returns true when the gesture completes,
    /// and any tap outside the corner calls Reset.
    /// </summary>
    private readonly CornerTapDetector _taps = new(requiredTaps: 5, 3000);
    /// <summary>
    /// Installed in OnLoad and disposed in OnFormClosed; its Active predicate is set in the
    /// constructor.
    /// </summary>
    private readonly KeyboardLock _keyboardLock = new();
    /// <summary>
    /// Monotonic milliseconds since the form was built, used for tap timing and crash timestamps so
    /// that changes to the wall clock cannot skew them.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private readonly SetupPanel _setup = new();
    private readonly Panel _errorPanel;
    private readonly Panel _runtimePanel;
    private readonly Label _errorCountdown;
    private readonly Label _errorDetail;
    /// <summary>
    /// Ticks once a second while the error panel counts down; RetryTick does the counting.
    /// </summary>
    private readonly System.Windows.Forms.Timer _retryTimer = new() { Interval = 1000 };
    /// <summary>
    /// One-shot: the handler stops it on its first tick, so focus is reclaimed 400 ms after a
    /// deactivation rather than at once.
    /// </summary>
    private readonly System.Windows.Forms.Timer _relockTimer = new() { Interval = 400 };
    /// <summary>
    /// Holds _clock milliseconds; OnProcessFailed drops entries older than 60 s, so the count is
    /// the number of crashes in the last minute.
    /// </summary>
    private readonly Queue<long> _crashes = new();   // when the web content crashed, to spot a crash loop

    /// <summary>
    /// Mutated in place by setup, the PIN check and admin toggles, each followed by Save.
    /// </summary>
    private AppSettings _settings;
    private WebView2? _web;
    /// <summary>
    /// StartScreen compares it with the current usage: a different usage forces a new web view on a
    /// separate profile folder.
    /// </summary>
    private string? _webUsage;                       // profile the web view was built for
    /// <summary>
    /// Last URL StartScreen used; the fallback for retry and reload when the current page is not
    /// allowed.
    /// </summary>
    private string? _startUrl;
    /// <summary>
    /// Set by each failure path to the page to try again; RetryNow uses it only if it is still an
    /// allowed URL.
    /// </summary>
    private string? _retryUrl;
    private int _retryLeft;
    /// <summary>
    /// Set by session end and QuitApp; when true, OnFormClosing lets every close through.
    /// </summary>
    private bool _allowClose;
    private bool _modal;                             // a dialog of ours is shown: do not steal its focus
    private bool _maintenance;                       // Windows settings are open on top of the app
    private bool _errorDue;                          // the error screen waits behind the setup screen
    private BridgeServer? _bridgeServer;             // the local bridge's HTTP server
    private BridgeService? _bridge;

    public int ExitCode { get; private set; }        // 0 = intended close, 1 = watchdog restart

    /// <summary>True when the screen must be held: demo mode never holds it.</summary>
    private bool Locked => _settings.Locked && !_maintenance;

    /// <summary>
    /// Builds the panels and wires events only; nothing is shown or navigated until OnLoad.
    /// </summary>
    public MainForm(bool underWatchdog)
    {
        _underWatchdog = underWatchdog;
        _autoStart = new AutoStart(new RegistryRunKeyStore(), Environment.ProcessPath ?? Application.ExecutablePath);
        // Settings are loaded before any other member reads _settings (Locked, the setup handlers,
        // the timers).
        _settings = _store.Load();

        Text = "Dorvivo";
        Icon = Theme.AppIcon();
        FormBorderStyle = FormBorderStyle.None;      // no title bar, no close box, no edges to resize
        StartPosition = FormStartPosition.Manual;
        BackColor = Theme.Background;                // no white flash while WebView2 starts
        KeyPreview = true;                           // so the PIN shortcut and key gating see every key
        AutoScaleMode = AutoScaleMode.Dpi;
        ShowInTaskbar = true;                        // the kiosk is alone on screen: alt-tab should find it

        // Hidden until ShowSetup prepares it with the current settings.
        _setup.Visible = false;
        _setup.Saved += OnSetupSaved;
        // Cancel gives the screen back to the web view and shows an error that was waiting behind
        // setup (_errorDue is set by ShowSetup or ShowError).
        _setup.Cancelled += () => { _setup.Visible = false; if (_web != null) _web.Visible = true; if (_errorDue) ShowError(_errorDetail.Text); };
        _setup.NetworkRequested += OpenNetworkSettings;

        (_errorPanel, _errorDetail, _errorCountdown) = BuildErrorPanel();
        _runtimePanel = BuildRuntimePanel();

        // All three panels fill the form; which one is seen is decided later by Visible and
        // BringToFront.
        Controls.Add(_setup);
        Controls.Add(_errorPanel);
        Controls.Add(_runtimePanel);

        // Mouse events go to the control under the pointer, so the form and each full-size panel
        // are hooked; the web view reports its taps by web message instead.
        foreach (var c in new Control[] { this, _errorPanel, _runtimePanel, _setup })
            HookCorner(c);

        _retryTimer.Tick += (_, _) => RetryTick();
        // Reclaims focus only if locked, no dialog of ours is open, setup is hidden, and no form
        // of this application is active (another program took the foreground).
        _relockTimer.Tick += (_, _) =>
        {
            _relockTimer.Stop();
            if (Locked && !_modal && !_setup.Visible && ActiveForm == null)
            {
                Activate();
                BringToFront();
            }
        };

        // The hook acts only while one of our forms is active, so keys typed into other programs,
        // such as Windows settings, pass through.
        _keyboardLock.Active = () => Locked && ActiveForm != null;

        // A dialog of ours deactivates the form too; _modal keeps the relock timer from pulling
        // focus away from it.
        Deactivate += (_, _) => { if (Locked && !_modal) _relockTimer.Start(); };
        // Coming back from Windows settings ends maintenance and restores bounds and TopMost,
        // which OpenNetworkSettings had dropped.
        Activated += (_, _) =>
        {
            if (_maintenance) { _maintenance = false; ApplyWindowState(); }
        };

        // These are static events; OnFormClosed unsubscribes them so they no longer reach the
        // closed form.
        Microsoft.Win32.SystemEvents.SessionEnding += OnSessionEnding;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
    }

    /// <summary>
    /// Order matters: the preset is applied before IsConfigured is checked, so an installer preset
    /// skips first-run setup.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Logger.Write($"Dorvivo {Version} démarré (chien de garde : {(_underWatchdog ? "oui" : "non")}, réglages : {_store.Path})");

        ConsumePreset();

        // Repair returns true when it rewrote the path; a registry failure is logged and startup
        // goes on.
        try { if (_autoStart.Repair()) Logger.Write("Démarrage automatique : chemin corrigé"); }
        catch (Exception ex) { Logger.Write("Registre inaccessible : " + ex.Message); }

        // Paired with KeepAwake(false) in OnFormClosed.
        Native.KeepAwake(true);
        _keyboardLock.Install();

        ApplyWindowState();

        if (_settings.IsConfigured) StartScreen();
        else ShowSetup(firstRun: true);
    }

    /// <summary>
    /// The installer may have written a pre-set (the back-office link it offered on the last page).
    /// Used once, and only while nothing is configured yet — an existing device keeps its settings.
    /// </summary>
    private void ConsumePreset()
    {
        // A preset that parses to null is still deleted; if reading or parsing throws, the delete
        // is skipped and the file is read again at the next start.
        try
        {
            if (!File.Exists(AppPaths.PresetFile)) return;
            var preset = Preset.Parse(File.ReadAllText(AppPaths.PresetFile));
            // An already configured device ignores the preset but still deletes the file.
            if (!_settings.IsConfigured && preset is not null)
            {
                _settings.ApplyPreset(preset);
                Save();
                Logger.Write($"Pré-réglage de l'installeur appliqué ({_settings.Usage}, {_settings.Address})");
            }
            File.Delete(AppPaths.PresetFile);
        }
        catch (Exception ex)
        {
            Logger.Write("Pré-réglage illisible : " + ex.Message);
        }
    }

    /// <summary>
    /// A failed write is reported to the user but does not undo the in-memory change, so the
    /// running session keeps the new values.
    /// </summary>
    private void Save()
    {
        try { _store.Save(_settings); }
        catch (Exception ex)
        {
            Logger.Write("Enregistrement des réglages impossible : " + ex.Message);
            DorvivoDialog.Show(this, "Réglages non enregistrés", "Impossible d'écrire " + _store.Path + " : " + ex.Message, "OK");
        }
    }

    // ---------------------------------------------------------------- window

    private void ApplyWindowState()
    {
        // The chosen screen, or the main screen when that one is no longer there (kiosk PCs restart a
        // lot, and displays get unplugged). Never a position off the edge.
        var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == _settings.Screen) ?? Screen.PrimaryScreen ?? Screen.AllScreens[0];
        // Restores a minimized window (see OpenNetworkSettings) before setting Bounds, so the
        // full-screen size applies to the visible window.
        WindowState = FormWindowState.Normal;
        Bounds = screen.Bounds;
        // A KDS stays on top even when unlocked; maintenance drops TopMost so Windows settings can
        // show.
        TopMost = !_maintenance && (_settings.Locked || _settings.Type == DeviceType.Kds);
    }

    /// <summary>
    /// BeginInvoke queues the resize on the UI thread, as the system event can arrive on another
    /// thread.
    /// </summary>
    private void OnDisplayChanged(object? sender, EventArgs e) => BeginInvoke(ApplyWindowState);

    /// <summary>
    /// Lets Windows log off or shut down even in locked mode, since OnFormClosing then skips its
    /// cancel.
    /// </summary>
    private void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        _allowClose = true;
        ExitCode = 0;                                // the session is ending, not a crash: do not restart
    }

    /// <summary>
    /// Without _allowClose, a user close is cancelled in locked mode; other close reasons go
    /// through with ExitCode left as it is.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_allowClose)
        {
            // Locked mode ignores Alt+F4 and the taskbar's close button.
            if (e.CloseReason == CloseReason.UserClosing && _settings.Locked) { e.Cancel = true; return; }

            // Closing from the Task Manager while locked is reported as a crash, so the watchdog
            // brings the screen back.
            if (e.CloseReason == CloseReason.TaskManagerClosing && _settings.Locked) ExitCode = 1;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Undoes what the constructor and OnLoad set up: static event handlers, the keyboard hook, the
    /// bridge server and keep-awake.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Microsoft.Win32.SystemEvents.SessionEnding -= OnSessionEnding;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        _keyboardLock.Dispose();
        StopBridge();
        Native.KeepAwake(false);
        base.OnFormClosed(e);
    }

    /// <summary>
    /// The code is set before Close so it is already final when OnFormClosing and the caller read
    /// ExitCode.
    /// </summary>
    private void QuitApp(int code)
    {
        ExitCode = code;
        _allowClose = true;
        Close();
    }

    // ---------------------------------------------------------------- setup

    private void ShowSetup(bool firstRun)
    {
        // HideError clears _errorDue, so the panel's state is captured first and restored after;
        // Cancel or StartScreen then shows the error again.
        var errorShown = _errorPanel.Visible;
        HideError();
        _errorDue = errorShown;
        bool autoStart;
        // IsEnabled reads the registry and may throw; first run and failure both default the
        // checkbox to on.
        try { autoStart = firstRun || _autoStart.IsEnabled; } catch { autoStart = true; }
        _setup.Prepare(_settings, firstRun, autoStart);
        _setup.Visible = true;
        _setup.BringToFront();
        // The web view is hidden, not destroyed, so a cancelled setup returns to the same page and
        // session.
        if (_web != null) _web.Visible = false;
    }

    private void OnSetupSaved(SetupResult r)
    {
        _settings.Usage = DeviceTypes.Id(r.Type);
        _settings.Address = r.Address;
        // A null NewPin keeps the existing hash, so saving setup without a new PIN does not clear
        // the PIN.
        if (r.NewPin != null) _settings.PinHash = PinHasher.Hash(r.NewPin, null, PinHasher.Iterations);
        _settings.Locked = r.Locked;
        _settings.Screen = r.Screen;
        Save();
        // An auto-start failure is logged only; the other settings are already saved.
        try { _autoStart.Set(r.AutoStart); }
        catch (Exception ex) { Logger.Write("Démarrage automatique non modifié : " + ex.Message); }

        _setup.Visible = false;
        // The chosen display may have changed, so bounds are applied again before the screen
        // starts.
        ApplyWindowState();
        StartScreen();
    }

    // ---------------------------------------------------------------- web view

    private void StartScreen()
    {
        // ScreenUrl is null when the settings cannot form a URL; setup is shown instead of a blank
        // view.
        var url = _settings.ScreenUrl;
        if (url is null) { ShowSetup(firstRun: true); return; }

        // Checked on every start, because the usage may have changed and the bridge is enabled per
        // kind of screen.
        RestartBridgeIfNeeded();

        // Computed before _startUrl is overwritten; an unchanged URL on a kept engine is not
        // reloaded.
        var urlChanged = url != _startUrl;
        _startUrl = url;

        // CreateWebView is not awaited: it runs until its first await and then continues on the UI
        // thread.
        if (_web is null || _webUsage != _settings.Usage) CreateWebView(url);
        else
        {
            _web.Visible = true;
            _web.BringToFront();
            if (urlChanged) Navigate(url);               // the same engine, same profile: keep it
            else if (_errorDue) ShowError(_errorDetail.Text);
        }
    }

    /// <summary>
    /// Several starts can overlap, so after every await the method checks that _web is still its
    /// own instance; a later call or DestroyWebView replaces it.
    /// </summary>
    private async Task CreateWebView(string url)
    {
        // Any previous view is removed first, so only one web view is ever in the controls.
        DestroyWebView();
        _runtimePanel.Visible = false;

        // A cross-kind reconfiguration keeps its own web data apart: it never inherits the other
        // screen's session or cache. Setup uses the POS partition.
        var usage = _settings.Usage ?? "pos";

        // The view is added and stored in _web before initialisation, so a start that finishes
        // late can tell it is stale; with no usage the profile is "pos".
        var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.Background, Visible = true };
        Controls.Add(web);
        web.BringToFront();
        _web = web;
        _webUsage = usage;

        try
        {
            var envOptions = new CoreWebView2EnvironmentOptions(
                // Autoplay without a gesture, no local-network prompt when the page reaches the local
                // bridge, no SmartScreen, no translate bar, no pinch, no swipe through history.
                "--autoplay-policy=no-user-gesture-required " +
                "--disable-features=LocalNetworkAccessChecks,msSmartScreenProtection,Translate " +
                "--disable-pinch " +
                "--overscroll-history-navigation=0",
                null, null, false, null)
            {
                Language = "fr-FR",
                AllowSingleSignOnUsingOSPrimaryAccount = false
            };
            // One user-data folder per usage: for example a POS profile and a KDS profile keep
            // separate cookies and cache.
            var env = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: AppPaths.WebProfileDir(usage),
                options: envOptions);

            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            Logger.Write("WebView2 absent : " + ex.Message);
            // An older start failing must not tear down the view of the newer one.
            if (_web != web) return;                     // a newer start owns the screen now
            DestroyWebView();
            _runtimePanel.Visible = true;
            _runtimePanel.BringToFront();
            return;
        }
        catch (Exception ex)
        {
            Logger.Write("Initialisation de WebView2 impossible : " + ex);
            if (_web != web) return;                     // a newer start owns the screen now
            DestroyWebView();
            // _web is now null, so the error countdown's RetryNow rebuilds the engine instead of
            // navigating.
            _retryUrl = url;
            ShowError("Le composant d'affichage (Microsoft Edge WebView2) n'a pas démarré.");
            return;
        }

        // Reached only on success; if the view was replaced meanwhile, this instance is left alone
        // and is not navigated.
        if (_web != web) return;                         // reconfigured or quit while it was starting
        ConfigureWebView(web.CoreWebView2);
        Navigate(url);
        Logger.Write("WebView2 " + web.CoreWebView2.Environment.BrowserVersionString + ", profil " + AppPaths.WebProfileDir(usage));
    }

    private void ConfigureWebView(CoreWebView2 core)
    {
        var s = core.Settings;
        s.AreDefaultContextMenusEnabled = false;         // no right-click menu
        // DevTools and browser shortcuts follow the same setting, so a locked screen without
        // DevTools also loses reload and find keys.
        s.AreDevToolsEnabled = _settings.DevTools;
        s.AreBrowserAcceleratorKeysEnabled = _settings.DevTools;   // Ctrl+R, F5, F12, Ctrl+F…
        s.IsZoomControlEnabled = false;                  // Ctrl+wheel / Ctrl+plus
        s.IsPinchZoomEnabled = false;
        s.IsSwipeNavigationEnabled = false;              // two-finger back/forward
        s.IsStatusBarEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.AreHostObjectsAllowed = false;
        // Needed for the corner-tap script below, which reports taps through postMessage.
        s.IsWebMessageEnabled = true;
        // With the built-in page off, load failures show only this form's own error panel.
        s.IsBuiltInErrorPageEnabled = false;
        // The screens confirm before leaving a page: script dialogs stay enabled.
        s.AreDefaultScriptDialogsEnabled = true;
        // The suffix adds the app version and the usage, or "setup" when no usage is set, to the
        // user agent.
        s.UserAgent = s.UserAgent + $" DorvivoWindows/{Version} ({_settings.Usage ?? "setup"})";

        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += OnNewWindowRequested;
        // Every download is cancelled and no download UI is shown.
        core.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };
        core.PermissionRequested += OnPermissionRequested;
        core.ProcessFailed += OnProcessFailed;
        core.WebMessageReceived += OnWebMessage;

        core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;

        // Top-left corner taps are forwarded to the app even if the page's own listeners stop events,
        // and they fire for the PIN even when the page has focus.
        core.AddScriptToExecuteOnDocumentCreatedAsync($@"(() => {{
  if (window.__dorvivoCorner || !window.chrome || !window.chrome.webview) return;
  window.__dorvivoCorner = true;
  window.addEventListener('pointerdown', (e) => {{
    const corner = e.clientX <= {CornerDip} && e.clientY <= {CornerDip};
    try {{ window.chrome.webview.postMessage(corner ? 'dorvivo:corner' : 'dorvivo:tap'); }} catch (_) {{}}
  }}, true);
}})();");
    }

    /// <summary>
    /// _web is cleared before Dispose, so a CreateWebView still awaiting sees that its instance was
    /// replaced.
    /// </summary>
    private void DestroyWebView()
    {
        if (_web is null) return;
        var web = _web;
        _web = null;
        _webUsage = null;
        Controls.Remove(web);
        // A dispose failure is logged and ignored; the view is already out of the controls.
        try { web.Dispose(); }
        catch (Exception ex) { Logger.Write("Fermeture WebView2 : " + ex.Message); }
    }

    /// <summary>
    /// Does nothing while the engine is still starting; CreateWebView navigates on its own once
    /// ready.
    /// </summary>
    private void Navigate(string url)
    {
        HideError();
        if (_web?.CoreWebView2 is null) return;
        try { _web.CoreWebView2.Navigate(url); }
        catch (Exception ex)
        {
            Logger.Write("Navigation impossible : " + ex.Message);
            _retryUrl = url;
            ShowError(null);
        }
    }

    // ---------------------------------------------------------------- navigation guard

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Allowed URLs proceed untouched; everything else is cancelled and logged.
        if (DorvivoUrls.IsAllowedUrl(e.Uri)) return;

        e.Cancel = true;
        Logger.Write("Navigation bloquée : " + e.Uri);

        // Demo mode: a "view the Dorvivo website" link opens in the browser; operational mode stays in-app.
        if (!_settings.Locked && e.IsUserInitiated && DorvivoUrls.IsExternalWebUrl(e.Uri))
            Native.ShellOpen(e.Uri);
    }

    /// <summary>
    /// Handled is set with no new window supplied, so no popup window is ever created; allowed
    /// links load in place.
    /// </summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        if (DorvivoUrls.IsAllowedUrl(e.Uri))
        {
            _web?.CoreWebView2?.Navigate(e.Uri);         // same kiosk window carries on
            return;
        }
        if (!_settings.Locked && DorvivoUrls.IsExternalWebUrl(e.Uri)) Native.ShellOpen(e.Uri);
        else Logger.Write("Fenêtre bloquée : " + e.Uri);
    }

    /// <summary>
    /// Failure or a 502, 503 or 504 gateway status counts as a network problem; other statuses such
    /// as 404 or 500 leave the page on screen.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var networkProblem = !e.IsSuccess || e.HttpStatusCode is >= 502 and <= 504;
        if (!networkProblem)
        {
            HideError();
            return;
        }

        // ERR_ABORTED is what a deliberate navigation produces (redirect consumed, stop): not a failure to show.
        if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;

        // Retries the page that failed if it is allowed, otherwise goes back to the start URL.
        var current = _web?.CoreWebView2?.Source;
        _retryUrl = DorvivoUrls.IsAllowedUrl(current) ? current : _startUrl;
        Logger.Write("Chargement impossible : " + (e.IsSuccess ? "HTTP " + e.HttpStatusCode : e.WebErrorStatus.ToString()));
        ShowError(null);
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Devices, sensors, files and bulk downloads are refused; the rest only for the app's own pages.
        var noHardware = e.PermissionKind is CoreWebView2PermissionKind.Camera
            or CoreWebView2PermissionKind.Microphone
            or CoreWebView2PermissionKind.Geolocation
            or CoreWebView2PermissionKind.OtherSensors
            or CoreWebView2PermissionKind.MultipleAutomaticDownloads
            or CoreWebView2PermissionKind.FileReadWrite
            or CoreWebView2PermissionKind.WindowManagement;
        // Example: an allowed page asking for clipboard access is allowed, the same request from
        // another origin is denied, and a camera request is always denied.
        e.State = !noHardware && DorvivoUrls.IsAllowedUrl(e.Uri)
            ? CoreWebView2PermissionState.Allow
            : CoreWebView2PermissionState.Deny;
        e.Handled = true;
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Logger.Write($"Processus WebView2 arrêté : {e.ProcessFailedKind} ({e.Reason}, code {e.ExitCode})");

        // Sliding window: crashes at 0, 20, 40 and 50 s leave four entries within 60 s, and 4 > 3
        // shows the error instead of rebuilding.
        var now = _clock.ElapsedMilliseconds;
        _crashes.Enqueue(now);
        while (_crashes.Count > 0 && now - _crashes.Peek() > 60_000) _crashes.Dequeue();

        var url = _startUrl;
        // Nothing was shown yet, so there is nothing to recover.
        if (url is null) return;
        // The work runs after this handler returns, so the failing view is not disposed from
        // inside its own event.
        BeginInvoke(async () =>
        {
            if (_crashes.Count > 3) { _retryUrl = url; ShowError("L'affichage a rencontré plusieurs erreurs."); return; }

            // The browser process is gone: drop this view and rebuild it. Otherwise a reload is enough.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited || _web?.CoreWebView2 is null)
            {
                // A one-second pause before rebuilding, in both branches, spaces out the recovery
                // attempts.
                await Task.Delay(1000);
                await CreateWebView(url);
            }
            else
            {
                await Task.Delay(1000);
                try { _web?.CoreWebView2?.Reload(); } catch (Exception ex) { Logger.Write("Rechargement impossible : " + ex.Message); }
            }
        });
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from a page outside the allowed URLs cannot advance or reset the unlock
        // gesture.
        if (!DorvivoUrls.IsAllowedUrl(e.Source)) return;   // only the Dorvivo front may drive the gesture

        string msg;
        // A message posted as JSON rather than a string makes TryGetWebMessageAsString throw
        // ArgumentException; such messages are ignored.
        try { msg = e.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }

        if (msg == "dorvivo:corner") OnCornerTap();
        else if (msg == "dorvivo:tap") _taps.Reset();      // a finger landed on the page, just not in the corner
    }

    private void ReloadScreen()
    {
        // Nothing has been started, so there is nothing to reload.
        if (_startUrl is null) return;

        if (_web?.CoreWebView2 is null)                  // the web view died (WebView2 reports ProcessFailed)
        {
            CreateWebView(_startUrl);
            return;
        }

        var current = _web.CoreWebView2.Source;
        // Reloads the current page if it is allowed, otherwise the start URL; Navigate also hides
        // any error.
        Navigate(current is not null && DorvivoUrls.IsAllowedUrl(current) ? current : _startUrl);
    }

    // ---------------------------------------------------------------- error screen

    private (Panel Panel, Label Detail, Label Countdown) BuildErrorPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false };

        var box = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            BackColor = Theme.Background,
            Anchor = AnchorStyles.None
        };
        box.Controls.Add(Theme.Label("Connexion impossible", 26, FontStyle.Bold));
        // Its text is set by ShowError each time the panel is shown.
        var detail = Theme.Label("", 14, FontStyle.Regular, Theme.Slate);
        box.Controls.Add(detail);
        var countdown = Theme.Label("", 14, FontStyle.Bold, Theme.Orange);
        box.Controls.Add(countdown);

        var retry = Theme.Button("Réessayer maintenant", primary: true, fontSize: 15);
        retry.Click += (_, _) => RetryNow();
        var wifi = Theme.Button("Wi-Fi et réseau", primary: false, fontSize: 14);
        // The network button goes through the PIN check; with no PIN set, AskPin opens the
        // settings directly.
        wifi.Click += (_, _) => AskPin(OpenNetworkSettings);
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
        buttons.Controls.AddRange(new Control[] { retry, wifi });
        box.Controls.Add(buttons);

        // Pinned to the visual centre of the display, not of the panel.
        var center = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3 };
        // Two 50% columns and rows around an auto-size middle cell keep the box in the centre of
        // the display.
        center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        center.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        center.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        center.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        center.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        center.Controls.Add(box, 1, 1);
        panel.Controls.Add(center);

        // The table covers the whole panel, so the panel's own MouseDown never fires; the table
        // needs its own hook for corner taps.
        HookCorner(center);

        return (panel, detail, countdown);
    }

    private Panel BuildRuntimePanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false };

        var box = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Location = new Point(80, 80)
        };
        box.Controls.Add(Theme.Label("Composant Microsoft Edge WebView2 manquant", 22, FontStyle.Bold));
        box.Controls.Add(Theme.Label(
            "Dorvivo affiche ses écrans avec Microsoft Edge WebView2 (inclus dans Windows 11, installé avec Edge sur Windows 10). " +
            "Installez-le puis touchez « Réessayer ». Une connexion Internet est nécessaire.", 13, color: Theme.Slate));

        var install = Theme.Button("Installer le composant", primary: true);
        install.Click += (_, _) =>
        {
            // An installer shipped next to the executable is preferred; otherwise the download
            // page opens in the browser.
            var bundled = Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe");
            if (File.Exists(bundled)) Native.ShellOpen(bundled);
            else Native.ShellOpen("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
        };
        var retry = Theme.Button("Réessayer");
        // Retry only when a start URL is known; CreateWebView tears down whatever is left of the
        // old view.
        retry.Click += (_, _) => { if (_startUrl != null) CreateWebView(_startUrl); };
        var row = new FlowLayoutPanel { AutoSize = true };
        row.Controls.AddRange(new Control[] { install, retry });
        box.Controls.Add(row);

        panel.Controls.Add(box);
        return panel;
    }

    private void ShowError(string? detail)
    {
        // A null detail gives the generic network message.
        _errorDetail.Text = detail ?? "L'appareil n'arrive pas à joindre Dorvivo. Vérifiez le Wi-Fi ou le câble réseau.";
        // Only the text and _errorDue are kept while setup is shown; Cancel or StartScreen shows
        // the panel later.
        if (_setup.Visible) { _errorDue = true; return; }   // the back-office is editing: do not cover it
        _errorPanel.Visible = true;
        _errorPanel.BringToFront();
        // Starts the countdown at RetrySeconds, 10 s.
        _retryLeft = RetrySeconds;
        _errorCountdown.Text = $"Nouvel essai automatique dans {_retryLeft} s";
        _retryTimer.Start();
    }

    private void HideError()
    {
        // Also clears _errorDue, so a hidden error is not shown again later.
        _retryTimer.Stop();
        _errorPanel.Visible = false;
        _errorDue = false;
    }

    private void RetryTick()
    {
        // From 10, the tenth tick reaches 0 and calls RetryNow; earlier ticks only update the
        // text.
        _retryLeft--;
        if (_retryLeft <= 0) RetryNow();
        else _errorCountdown.Text = $"Nouvel essai automatique dans {_retryLeft} s";
    }

    private void RetryNow()
    {
        _retryTimer.Stop();
        // A retry target that is no longer allowed falls back to the start URL.
        var url = _retryUrl is not null && DorvivoUrls.IsAllowedUrl(_retryUrl) ? _retryUrl : _startUrl;
        if (url is null) return;
        _errorCountdown.Text = "Connexion…";

        // With no engine left (failed start or crash), the view is rebuilt rather than navigated.
        if (_web?.CoreWebView2 is null)
        {
            CreateWebView(url);
        }
        else
        {
            try { _web.CoreWebView2.Navigate(url); }
            catch (Exception ex) { Logger.Write("Nouvel essai impossible : " + ex.Message); }
        }
        // If neither a success (HideError) nor a new failure (ShowError resets to 10) arrives, the
        // countdown retries again after 15 s.
        _retryLeft = 15;
        _retryTimer.Start();
    }

    private void OnNetworkChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        // Only a network becoming available matters; the event can arrive off the UI thread, hence
        // BeginInvoke.
        if (!e.IsAvailable) return;
        BeginInvoke(async () =>
        {
            await Task.Delay(1500);                      // let DNS and routes settle
            // Retries only if the error panel is still showing after the pause.
            if (_errorPanel.Visible) RetryNow();
        });
    }

    // ---------------------------------------------------------------- corner gesture + PIN

    private void HookCorner(Control c) => c.MouseDown += (_, e) =>
    {
        // Converted to form coordinates, so the corner is the form's top-left whichever control
        // took the click.
        var p = PointToClient(c.PointToScreen(e.Location));
        if (InCorner(p)) OnCornerTap();
        else _taps.Reset();
    };

    private bool InCorner(Point p)
    {
        // The corner scales with the display: at 144 DPI, 72 × 144 / 96 = 108 pixels; the page
        // script compares CSS pixels with CornerDip directly.
        var size = (int)(CornerDip * this.DeviceDpi / 96f);
        return p.X <= size && p.Y <= size;
    }

    private void OnCornerTap()
    {
        // BeginInvoke opens the PIN box after the current mouse or web-message event has returned.
        if (_taps.OnTap(_clock.ElapsedMilliseconds))
            BeginInvoke(() => AskPin());
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true swallows the shortcut so neither the page nor other controls see it.
        if (keyData == (Keys.F10 | Keys.Control | Keys.Shift))
        {
            BeginInvoke(() => AskPin());
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Runs a dialog of ours with the kiosk relaxed: on top for the moment, focus free for the box
    /// that needs it, and nothing is relaunched while Windows settings are in front.
    /// </summary>
    private T WithModal<T>(Func<T> show)
    {
        // While _modal is set, Deactivate does not start the relock timer and the timer would not
        // reclaim focus; the finally reactivates the form unless Windows settings were opened from
        // the dialog.
        _modal = true;
        try { return show(); }
        finally
        {
            _modal = false;
            if (!_maintenance) Activate();
        }
    }

    private void AskPin() => AskPin(null);

    private void AskPin(Action? then)
    {
        // A second request while any dialog of ours is open is ignored.
        if (_modal) return;                              // never two PIN boxes at once

        // With no PIN set, the action or admin menu opens with no check.
        if (_settings.PinHash is null)                   // no PIN yet
        {
            if (then is not null) then(); else ShowAdminMenu();
            return;
        }

        // Lockout is kept in Unix milliseconds; e.g. 4500 ms left shows 4500 / 1000 + 1 = 5 s.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (_settings.PinLockedUntil > now)
        {
            WithModal(() => DorvivoDialog.Show(this, "Accès administrateur",
                $"Trop d'essais : réessayez dans {(_settings.PinLockedUntil - now) / 1000 + 1} s.", "OK"));
            return;
        }

        // Each wrong code reopens a new, disposed-after-use dialog, until success, cancel or
        // lockout.
        while (true)                                     // wrong digits reopen the box
        {
            using var dlg = new PinDialog();
            // Cancelling the PIN box ends the whole request.
            if (WithModal(() => dlg.ShowDialog(this)) != DialogResult.OK) return;

            // Success resets the failure count and saves it, then runs the action or shows the
            // admin menu.
            if (PinHasher.Verify(dlg.Pin, _settings.PinHash))
            {
                _settings.PinFailures = 0;
                Save();
                if (then is not null) then(); else ShowAdminMenu();
                return;
            }

            (_settings.PinFailures, _settings.PinLockedUntil) =
                PinLockout.OnFailure(_settings.PinFailures, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Failures and lockout are saved, so restarting the app does not reset them.
            Save();
            Logger.Write("Code PIN incorrect");
            // A nonzero lock time ends the loop; otherwise the user is told the code was wrong and
            // the box reopens.
            if (_settings.PinLockedUntil > 0)
            {
                WithModal(() => DorvivoDialog.Show(this, "Accès administrateur",
                    "Trop d'essais : réessayez dans 60 s.", "OK"));
                return;
            }
            WithModal(() => DorvivoDialog.Show(this, "Accès administrateur", "Code incorrect.", "OK"));
        }
    }

    private void ShowAdminMenu()
    {
        bool autoStart;
        // A registry read failure shows auto-start as off.
        try { autoStart = _autoStart.IsEnabled; } catch { autoStart = false; }

        // The hardware entry is offered only while a bridge service exists.
        using var menu = new AdminMenu(autoStart, _settings.Locked, bridgeAvailable: _bridge != null);
        if (WithModal(() => menu.ShowDialog(this)) != DialogResult.OK) return;

        switch (menu.Choice)
        {
            case AdminAction.Reload:
                ReloadScreen();
                break;
            case AdminAction.Reconfigure:
                ShowSetup(firstRun: false);
                break;
            case AdminAction.Hardware:
                if (_bridge == null) break;
                using (var hw = new HardwareDialog(_bridge, AppPaths.BridgeFile))
                    WithModal(() => hw.ShowDialog(this));
                break;
            case AdminAction.Network:
                OpenNetworkSettings();
                break;
            case AdminAction.ToggleAutoStart:
                try
                {
                    // Toggles from the value read when the menu opened, and the message describes
                    // the new state.
                    _autoStart.Set(!autoStart);
                    WithModal(() => DorvivoDialog.Show(this, "Démarrage automatique",
                        autoStart ? "Dorvivo ne s'ouvrira plus seul à l'ouverture de session."
                                  : "Dorvivo s'ouvrira à chaque ouverture de session Windows.", "OK"));
                }
                catch (Exception ex)
                {
                    WithModal(() => DorvivoDialog.Show(this, "Démarrage automatique", "Modification impossible : " + ex.Message, "OK"));
                }
                break;
            case AdminAction.ToggleLocked:
                // ApplyWindowState updates TopMost; the keyboard hook and relock timer read Locked
                // on demand.
                _settings.Locked = !_settings.Locked;
                Save();
                ApplyWindowState();
                break;
            case AdminAction.ClearWebData:
                if (WithModal(() => DorvivoDialog.Show(this, "Effacer les données web ?",
                        "L'appairage de l'écran sera perdu : il faudra saisir un nouveau code créé dans le back-office (Appareils).", "Effacer", "Annuler")))
                    _ = ClearWebData();
                break;
            case AdminAction.Info:
                WithModal(() => DorvivoDialog.Show(this, "Informations", InfoText(), "OK"));
                break;
            case AdminAction.Quit:
                if (WithModal(() => DorvivoDialog.Show(this, "Quitter Dorvivo ?",
                        "L'écran Dorvivo se ferme" + (_bridge != null ? " (impression et tiroir indisponibles)" : "") + ". " +
                        "Il se rouvrira à la prochaine ouverture de session, ou avec l'icône Dorvivo.", "Quitter", "Annuler")))
                    QuitApp(0);
                break;
        }
    }

    private async Task ClearWebData()
    {
        try
        {
            // Clears the current view's profile only; the screen then reloads the start URL
            // whether or not clearing worked.
            if (_web?.CoreWebView2 != null) await _web.CoreWebView2.Profile.ClearBrowsingDataAsync();
            Logger.Write("Données web effacées");
        }
        catch (Exception ex) { Logger.Write("Effacement impossible : " + ex.Message); }
        if (_startUrl != null) Navigate(_startUrl);
    }

    /// <summary>Opens Windows Wi-Fi settings on top of the kiosk; coming back relaunches it.</summary>
    private void OpenNetworkSettings()
    {
        // _maintenance makes Locked false, which stands down the keyboard hook and relock timer;
        // the Activated handler ends it when the form comes back.
        _maintenance = true;
        TopMost = false;
        WindowState = FormWindowState.Minimized;
        Native.ShellOpen("ms-settings:network-wifi");
    }

    private string InfoText()
    {
        string runtime;
        // Reports "absent" when the call throws or returns null.
        try { runtime = CoreWebView2Environment.GetAvailableBrowserVersionString() ?? "absent"; }
        catch { runtime = "absent"; }
        bool autoStart;
        try { autoStart = _autoStart.IsEnabled; } catch { autoStart = false; }

        return string.Join(Environment.NewLine,
            "Application : Dorvivo " + Version + " pour Windows",
            "Usage : " + ((_settings.Type is { } t ? DeviceTypes.Label(t) : null) ?? "—"),
            "Écran : " + (_startUrl ?? "—"),
            "Mode verrouillé : " + (_settings.Locked ? "oui" : "non (démo)"),
            "Démarrage automatique : " + (autoStart ? "oui" : "non"),
            "Chien de garde : " + (_underWatchdog ? "actif" : "inactif"),
            "Pont local : " + (_bridge == null ? "inactif" : $"actif (127.0.0.1:{_bridge.ListenPort}) — imprimante {DeviceInfo.Describe(_bridge.Hardware.Printer)}, afficheur {DeviceInfo.Describe(_bridge.Hardware.Display)}"),
            $"Windows : {Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits")})",
            "WebView2 : " + runtime,
            "Ordinateur : " + Environment.MachineName,
            "Réglages : " + _store.Path,
            "Journal : " + Logger.FilePath);
    }

    // ---------------------------------------------------------------- Dorvivo Bridge

    private static readonly string Version = typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Starts the local bridge when its config file enables it for this kind of screen, and stops it
    /// otherwise.
    /// </summary>
    private void RestartBridgeIfNeeded()
    {
        // The config file is read again on each StartScreen call, but a running bridge keeps its
        // first settings.
        var cfg = BridgeConfig.Load(AppPaths.BridgeFile);
        if (!cfg.IsEnabledFor(_settings.Type))
        {
            StopBridge();
            return;
        }
        if (_bridge != null) return;                     // already running: the config is read once at start

        // A config that failed to load still runs with default values, and the error is logged.
        if (cfg.LoadError != null) Logger.Write("bridge.json illisible (" + cfg.LoadError + ") : valeurs par défaut");

        var hw = new Hardware(cfg, new WindowsDeviceIo());
        hw.Log += m => Logger.Write("Pont : " + m);
        var service = new BridgeService(cfg, hw, cfg.Port);
        service.Log += m => Logger.Write("Pont : " + m);
        // _bridge is set before the server starts, so the admin menu and info text see the bridge
        // even if the port is taken.
        _bridge = service;

        try
        {
            var server = new BridgeServer(service, cfg.Port);
            server.Log += m => Logger.Write(m);
            server.Start();
            _bridgeServer = server;
            Logger.Write($"Dorvivo Bridge {BridgeService.Version} à l'écoute sur http://127.0.0.1:{cfg.Port}");
        }
        catch (SocketException ex)
        {
            // Another program owns the port.
            Logger.Write($"Pont : port {cfg.Port} indisponible ({ex.Message}) — un autre Dorvivo Bridge tourne-t-il déjà ?");
            // The port failure is also passed to hw.Error, next to detection and display errors.
            hw.Error("pont", $"port {cfg.Port} indisponible");
        }

        // Detection and the welcome screen run off the UI thread: a slow device must not delay the screen.
        Task.Run(() =>
        {
            try
            {
                // Detection runs on a pool thread; a failure is logged and does not affect the
                // screen.
                hw.Detect();
                if (hw.Display != null)
                {
                    // The welcome lines are shown only when detection found a display.
                    var (l1, l2) = cfg.Welcome;
                    try { hw.Show(l1, l2); } catch (Exception ex) { hw.Error("afficheur", ex.Message); }
                }
            }
            catch (Exception ex) { Logger.Write("Pont : détection impossible : " + ex); }
        });
    }

    private void StopBridge()
    {
        // Only the server is disposed; the service and hardware objects are just dropped.
        _bridgeServer?.Dispose();
        _bridgeServer = null;
        _bridge = null;
    }
}
