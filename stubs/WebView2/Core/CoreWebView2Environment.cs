// Stands in for the WebView2 browser control's environment (Microsoft.Web.WebView2.Core), which cannot run under Mono.
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>The folder where the browser keeps its profile data.</summary>
    public class CoreWebView2Environment
    {
        internal string UserDataFolder { get; }

        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
            => Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }
}
