// Stands in for the WebView2 browser profile (Microsoft.Web.WebView2.Core.CoreWebView2Profile), which cannot run under Mono.
// The stand-in's only browsing data is the History file of visited addresses in the user data folder.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2BrowsingDataKinds
    {
        AllProfile,
    }

    public class CoreWebView2Profile
    {
        private readonly string _userDataFolder;

        internal CoreWebView2Profile(string userDataFolder) => _userDataFolder = userDataFolder;

        internal string HistoryPath => Path.Combine(_userDataFolder, "History");

        internal void AddToHistory(string uri)
        {
            Directory.CreateDirectory(_userDataFolder);
            File.AppendAllText(HistoryPath, uri + Environment.NewLine);
        }

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            if (Directory.Exists(_userDataFolder))
            {
                foreach (var file in Directory.GetFiles(_userDataFolder))
                    File.Delete(file);
            }
            return Task.CompletedTask;
        }
    }
}
