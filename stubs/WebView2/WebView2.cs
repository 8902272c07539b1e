// Stand-in (Shell's net48 leg only, Mono): Microsoft Edge WebView2, a renderer that cannot run here.
// Only the types and members that MainForm uses. Navigate raises NavigationStarting (a cancelled
// navigation stops there), sets Source, tries a TCP connection to the page's host and port (5 s at
// most, off the UI thread) and raises NavigationCompleted on the UI thread with the outcome. The
// control paints the address it shows; no page is rendered and no script runs.
using System.Drawing;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission, Microphone, Camera, Geolocation, OtherSensors, MultipleAutomaticDownloads, FileReadWrite, WindowManagement
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null, string? language = null,
            string? targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            object? customSchemeRegistrations = null)
        {
            // targetCompatibleBrowserVersion and customSchemeRegistrations are dropped here,
            // whereas the real options keep the version in TargetCompatibleBrowserVersion and
            // register the schemes.
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
            AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
        }

        public string? AdditionalBrowserArguments { get; set; }
        public string? Language { get; set; }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2Environment
    {
        private const string Version = "substitut sans rendu (Mono)";

        public string BrowserVersionString => Version;

        /// <summary>
        /// This stub always returns this fixed text, whereas the real method returns the installed
        /// runtime's version and throws WebView2RuntimeNotFoundException when no runtime is
        /// installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => Version;

        /// <summary>
        /// The folders and options are ignored and no browser process starts, whereas the real
        /// CreateAsync starts the runtime with them.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (substitut WebView2; Mono)";
    }

    public class CoreWebView2Profile
    {
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }

        /// <summary>The stand-in keeps no browsing data: nothing to clear.</summary>
        public Task ClearBrowsingDataAsync() => Task.CompletedTask;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool IsUserInitiated => false;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus? error) =>
            WebErrorStatus = error ?? CoreWebView2WebErrorStatus.Unknown;
        public bool IsSuccess => WebErrorStatus == CoreWebView2WebErrorStatus.Unknown;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
        /// <summary>No HTTP is spoken: 0, as WebView2 reports when it has no status.</summary>
        public int HttpStatusCode => 0;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get; }
        public int ExitCode { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; } = "";
        public string TryGetWebMessageAsString() => "";
    }

#pragma warning disable CS0067 // raised by the real renderer only
    public class CoreWebView2
    {
        private readonly Control _host;
        private int _navigation;

        internal CoreWebView2(Control host, CoreWebView2Environment environment)
        {
            _host = host;
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>No script runs here: the script is only given an id.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(javaScript.GetHashCode().ToString("x"));

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            _host.Invalidate();
            var id = ++_navigation;
            Task.Run(() => Reach(new Uri(uri))).ContinueWith(t =>
            {
                if (_host.IsDisposed || !_host.IsHandleCreated) return;
                _host.BeginInvoke(new Action(() =>
                {
                    if (id == _navigation) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(t.Result));
                }));
            });
        }

        public void Reload() => Navigate(Source);

        /// <summary>A TCP connection to the page's server: null when it answers, else why not.</summary>
        private static async Task<CoreWebView2WebErrorStatus?> Reach(Uri uri)
        {
            using var tcp = new TcpClient();
            try
            {
                var connect = tcp.ConnectAsync(uri.Host, uri.Port);
                // Only a TCP connection is tried, and it is abandoned after 5000 ms, so any server
                // that accepts the connection counts as success; the real control loads the page
                // over HTTP.
                if (await Task.WhenAny(connect, Task.Delay(5000)) != connect) return CoreWebView2WebErrorStatus.Timeout;
                await connect;
                return null;
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
            {
                return CoreWebView2WebErrorStatus.HostNameNotResolved;
            }
            catch (SocketException)
            {
                return CoreWebView2WebErrorStatus.CannotConnect;
            }
        }
    }
#pragma warning restore CS0067
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() => SetStyle(ControlStyles.ResizeRedraw, true);

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        /// <summary>Null until <see cref="EnsureCoreWebView2Async"/>, as with the real control.</summary>
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // A later call with another environment silently keeps the first one here, where the
            // real control throws; this stub also never throws WebView2RuntimeNotFoundException.
            CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, "WebView2 (substitut sans rendu)\n" + (CoreWebView2?.Source ?? ""),
                Font, ClientRectangle, Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
