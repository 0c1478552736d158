// Stands in for the WebView2 browser core (Microsoft.Web.WebView2.Core.CoreWebView2), which cannot run under Mono.
// It loads no page: Navigate raises the events a real navigation raises, and the hosting control shows the result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All = 0,
    }

    public class CoreWebView2
    {
        private readonly List<Regex> _filters = new List<Regex>();

        internal CoreWebView2(CoreWebView2Environment environment) => Profile = new CoreWebView2Profile(environment.UserDataFolder);

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Raised after a navigation with the request that was sent; the hosting control shows it.</summary>
        internal event Action<CoreWebView2WebResourceRequest> Navigated;

        public CoreWebView2Profile Profile { get; }

        /// <summary>Scripts the page would run on each document it creates.</summary>
        internal List<string> DocumentCreatedScripts { get; } = new List<string>();

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            // '*' matches any run of characters, '?' any one character.
            var pattern = "^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            _filters.Add(new Regex(pattern, RegexOptions.IgnoreCase));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            DocumentCreatedScripts.Add(javaScript);
            return Task.FromResult(DocumentCreatedScripts.Count.ToString());
        }

        public void Navigate(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _))
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));

            // Here NavigationStarting is raised inside Navigate, before it returns, and its args
            // have no Cancel, so a handler cannot stop the navigation; in WebView2, Navigate
            // returns first, the events follow, and setting Cancel stops it.
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());

            var request = new CoreWebView2WebResourceRequest(uri);
            // Only the navigated address is checked here and nothing is loaded; WebView2 raises
            // WebResourceRequested for each matching request a page makes, and a handler can
            // supply the response.
            if (_filters.Any(f => f.IsMatch(uri)))
                WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs(request));

            Profile.AddToHistory(uri);
            Navigated?.Invoke(request);
        }

        /// <summary>Raises WebMessageReceived as a page's window.chrome.webview.postMessage would.</summary>
        internal void PostWebMessage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string AdditionalAllowedFrameAncestors { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;

        public CoreWebView2WebResourceRequest Request { get; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;

        public string Uri { get; }

        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2HttpRequestHeaders
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetHeader(string name, string value) => _headers[name] = value;

        public string GetHeader(string name) => _headers.TryGetValue(name, out var value) ? value : null;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

        public string WebMessageAsJson { get; }
    }
}
