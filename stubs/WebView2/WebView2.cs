// Stand-in, not the WebView2 SDK: the browser control does not run under Mono, so this gives the
// reader the WebView2 types and members it uses and renders nothing. It plays the page's side over
// the console: once the first view has completed a navigation, each line on standard input is one
// message from that page (what it would pass to chrome.webview.postMessage), and each
// PostWebMessageAsJson writes its JSON as one line to standard output.
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri? _source;

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Uri Source
        {
            get => _source!;
            set { _source = value; CoreWebView2?.Navigate(value); }
        }

        /// <summary>
        /// Completes at once and keeps the first environment, where the SDK starts the browser
        /// asynchronously and throws if a later call passes a different one.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment, SynchronizationContext.Current, uri => _source = uri);
                if (_source != null) CoreWebView2.Navigate(_source);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Never fails for a missing WebView2 Runtime, unlike the SDK, and ignores the browser
        /// folder and the options.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            if (!string.IsNullOrWhiteSpace(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) =>
            new(Content, StatusCode, ReasonPhrase, Headers);
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers;
        }
        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private static readonly object ConsoleLock = new();
        private static int _stdinStarted;
        private readonly SynchronizationContext? _ui;
        private readonly Action<Uri> _setSource;

        internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext? ui, Action<Uri> setSource)
        {
            Environment = environment; _ui = ui; _setSource = setSource;
        }

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Environment Environment { get; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        /// <summary>
        /// The script never runs; the id is only a fresh GUID.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Always yields the JSON text null without running the script.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (ConsoleLock) { Console.Out.WriteLine(webMessageAsJson); Console.Out.Flush(); }
        }

        /// <summary>
        /// The HTML is dropped rather than rendered, no NavigationStarting is raised, and the
        /// completion always reports success.
        /// </summary>
        public void NavigateToString(string htmlContent) => OnUi(() => Completed(true));

        /// <summary>
        /// Filters are ignored: this stub never raises WebResourceRequested, nor
        /// NewWindowRequested.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) { }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        internal void Navigate(Uri uri)
        {
            OnUi(() =>
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri.ToString());
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) return;
                _setSource(uri);
                // Success needs an existing local file, so an http or https address, a mapped
                // virtual host included, completes with IsSuccess false and nothing loaded, unlike
                // the SDK.
                Completed(uri.IsFile && File.Exists(uri.LocalPath));
            });
        }

        private void Completed(bool success)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
            if (Interlocked.Exchange(ref _stdinStarted, 1) == 0)
                new Thread(ReadPageMessages) { IsBackground = true, Name = "WebView2 stand-in stdin" }.Start();
        }

        private void ReadPageMessages()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var json = line.Trim();
                OnUi(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));
            }
        }

        private void OnUi(Action action)
        {
            if (_ui != null) _ui.Post(_ => action(), null);
            else action();
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        private readonly Dictionary<string, string> _headers;
        internal CoreWebView2HttpRequestHeaders(Dictionary<string, string> headers) { _headers = headers; }
        public string GetHeader(string name) => _headers.TryGetValue(name, out var v) ? v : throw new ArgumentException("Header not found: " + name);
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, CoreWebView2HttpRequestHeaders headers) { Uri = uri; Headers = headers; }
        public string Uri { get; }
        public CoreWebView2HttpRequestHeaders Headers { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context) { Request = request; ResourceContext = context; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }
}
