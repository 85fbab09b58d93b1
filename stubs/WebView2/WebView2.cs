// Stand-in for the WebView2 WinForms control and its Core types, for machines without the Edge
// WebView2 runtime. It draws nothing and runs no script. Instead:
//  - every script the program runs (ExecuteScriptAsync, NavigateToString) is printed as one line
//    on stdout;
//  - once a page mapped by SetVirtualHostNameToFolderMapping has loaded, each line read from
//    stdin is raised as WebMessageReceived (the page's postMessage JSON) on the UI thread;
//  - an http(s) Source is fetched with GET without following redirects: NavigationStarting
//    (cancellable) is raised for each hop, then NavigationCompleted.
// Only the members that the program calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved, ConnectionAborted, CannotConnect, OperationCanceled, RedirectFailed }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public enum CoreWebView2ProcessFailedReason { Unexpected, Crashed }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
            => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These flags are stored but change nothing in this stub, whereas the real settings turn
        /// the browser's context menus, dev tools, status bar, zoom and accelerator keys on or off.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json, string source) { WebMessageAsJson = json; Source = source; }
        public string WebMessageAsJson { get; }
        public string Source { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get; }
    }

    public class CoreWebView2
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        static readonly object PumpLock = new object();
        static Thread _pump;
        // The page that receives the messages read from stdin: the last mapped page loaded.
        static CoreWebView2 _page;

        readonly Control _host;
        readonly Dictionary<string, string> _mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _documentScripts = new List<string>();

        internal CoreWebView2(Control host) { _host = host; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// This stub never raises ProcessFailed, while the real control raises it when a browser or
        /// render process exits.
        /// </summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // The stub only stores the script and never runs it, unlike WebView2, which runs it in
            // every new document. The returned id here is just the count of scripts added so far.
            _documentScripts.Add(javaScript);
            return Task.FromResult(_documentScripts.Count.ToString());
        }

        /// <summary>
        /// accessKind is ignored here, whereas WebView2 uses it to decide whether other origins may
        /// reach the mapped folder.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => _mappings[hostName] = folderPath;

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Print(javaScript);
            // The stub always yields "null", whereas the real method returns the script's result
            // as JSON.
            return Task.FromResult("null");
        }

        public void NavigateToString(string htmlContent) => Print("NavigateToString(" + htmlContent + ")");

        public void Navigate(string uri) => _ = NavigateAsync(uri);

        static void Print(string text) => Console.Out.WriteLine(text.Replace("\r", "").Replace("\n", "\\n"));

        async Task NavigateAsync(string uri)
        {
            for (int hop = 0; hop < 20; hop++)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) { Complete(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
                Source = uri;

                var target = new Uri(uri);
                if (_mappings.TryGetValue(target.Host, out string folder))
                {
                    string file = Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/'));
                    bool found = File.Exists(file);
                    Complete(found, found ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.HostNameNotResolved);
                    if (found) StartPump(this);
                    return;
                }

                HttpResponseMessage resp;
                try { resp = await Http.GetAsync(target).ConfigureAwait(true); }
                catch { Complete(false, CoreWebView2WebErrorStatus.CannotConnect); return; }
                using (resp)
                {
                    int code = (int)resp.StatusCode;
                    if (code >= 300 && code < 400 && resp.Headers.Location != null)
                    {
                        uri = new Uri(target, resp.Headers.Location).ToString();
                        continue;
                    }
                    Complete(resp.IsSuccessStatusCode, resp.IsSuccessStatusCode ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ConnectionAborted);
                    return;
                }
            }
            Complete(false, CoreWebView2WebErrorStatus.RedirectFailed);
        }

        void Complete(bool ok, CoreWebView2WebErrorStatus status)
            => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));

        static void StartPump(CoreWebView2 page)
        {
            lock (PumpLock)
            {
                _page = page;
                if (_pump != null) return;
                _pump = new Thread(ReadMessages) { IsBackground = true, Name = "WebView2 stdin" };
                _pump.Start();
            }
        }

        static void ReadMessages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string json = line.Trim();
                if (json.Length == 0) continue;
                CoreWebView2 page;
                lock (PumpLock) page = _page;
                try { page._host.BeginInvoke(new Action(() => page.WebMessageReceived?.Invoke(page, new CoreWebView2WebMessageReceivedEventArgs(json, page.Source)))); }
                catch (InvalidOperationException) { } // the window is gone
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        Uri _source;
        public Uri Source
        {
            get => _source;
            set
            {
                _source = value;
                EnsureCoreWebView2Async();
                CoreWebView2.Navigate(value.ToString());
            }
        }

        public void NavigateToString(string htmlContent)
        {
            EnsureCoreWebView2Async();
            CoreWebView2.NavigateToString(htmlContent);
        }
    }
}
