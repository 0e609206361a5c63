/*
 * Stand-in for Microsoft.Web.WebView2.Core: the Edge WebView2 runtime cannot run here. Only the
 * members the studio calls exist. Navigate does a real HTTP GET and hands the page's text to the
 * WebView2 control; an input line in that control stands in for the page's script and the user
 * (see Input). What the host posts to the page is shown there too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        /// <summary>
        /// The real CreateAsync starts the browser runtime and throws
        /// WebView2RuntimeNotFoundException when none is installed; this stub never throws it,
        /// ignores the browser folder and the options, and only creates the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These settings have no effect here; the flag only keeps the real default of true.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) { Uri = uri; PermissionKind = kind; }
        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, int status) { IsSuccess = success; HttpStatusCode = status; }
        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
    }

    public class CoreWebView2
    {
        readonly SynchronizationContext ui;
        readonly List<string> history = new List<string>();
        /// <summary>Receives each line the page area should show; set by the WebView2 control.</summary>
        internal Action<string> Show = delegate { };
        int loading;

        internal CoreWebView2(SynchronizationContext ui) { this.ui = ui; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal bool CanGoBack { get { return history.Count > 1; } }

        public void Navigate(string uri) { Go(uri, false, true); }

        /// <summary>
        /// The real call dispatches a message event to the page's script; this stub only writes the
        /// JSON to the page area.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { Show("host → page: " + webMessageAsJson); }

        /// <summary>
        /// GoBack and Reload are internal here, while the real CoreWebView2 exposes them publicly.
        /// </summary>
        internal void GoBack() { if (CanGoBack) { history.RemoveAt(history.Count - 1); Go(history[history.Count - 1], false, false); } }

        internal void Reload() { Go(Source, false, false); }

        /// <summary>
        /// One line typed into the page: JSON is a web message from the current page, "open URL"
        /// is window.open, "microphone" asks the microphone permission, anything else is a link
        /// the user clicked (relative to the current page).
        /// </summary>
        internal void Input(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            if (line[0] == '{' || line[0] == '"' || line[0] == '[')
            {
                Show("page → host: " + line);
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, line));
            }
            else if (line.StartsWith("open ", StringComparison.Ordinal))
            {
                var request = new CoreWebView2NewWindowRequestedEventArgs(Resolve(line.Substring(5).Trim()), true);
                NewWindowRequested?.Invoke(this, request);
                // When Handled stays false, the real control opens a new popup window; this stub
                // only prints the address.
                Show("window.open " + request.Uri + (request.Handled ? " (handled by host)" : ""));
            }
            else if (line == "microphone")
            {
                var request = new CoreWebView2PermissionRequestedEventArgs(Source, CoreWebView2PermissionKind.Microphone);
                PermissionRequested?.Invoke(this, request);
                // A request left at Default counts as allowed here, while the real control would
                // then prompt the user.
                Show("microphone: " + (request.State == CoreWebView2PermissionState.Deny ? "denied" : "allowed"));
            }
            else Go(Resolve(line), true, true);
        }

        string Resolve(string link)
        {
            Uri current, result;
            if (Uri.TryCreate(link, UriKind.Absolute, out result) && result.Scheme.Length > 1) return result.AbsoluteUri;
            return Uri.TryCreate(Source, UriKind.Absolute, out current) && Uri.TryCreate(current, link, out result) ? result.AbsoluteUri : link;
        }

        void Go(string uri, bool user, bool remember)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, user);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Show("navigation to " + uri + " cancelled by host"); return; }
            var id = ++loading;
            ThreadPool.QueueUserWorkItem(delegate
            {
                int status = 0; string text;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Proxy = null;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    { status = (int)response.StatusCode; text = reader.ReadToEnd(); }
                }
                catch (WebException error) when (error.Response is HttpWebResponse failed) { status = (int)failed.StatusCode; text = error.Message; }
                catch (Exception error) { text = error.Message; }
                ui.Post(delegate
                {
                    if (id != loading) return;
                    Source = uri;
                    if (remember && (history.Count == 0 || history[history.Count - 1] != uri)) history.Add(uri);
                    Show("── " + uri + " (" + status + ")\r\n" + text);
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status >= 200 && status < 300, status));
                }, null);
            });
        }
    }
}
