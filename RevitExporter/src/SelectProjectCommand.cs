using System.IO;
using System.Reflection;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitExporter
{
    /// <summary>
    /// The plug-in's start, named in RevitExporter.addin: opens the project web page from appsettings.json in
    /// WebBrowserForm, signed in with the cached token if there is one, and hands back the project the user picks.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class SelectProjectCommand : IExternalCommand
    {
        /// <returns>Succeeded with the selected project's JSON in <paramref name="message"/>, or Cancelled when none was picked.</returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string url;
            using (var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(pluginDirectory, "appsettings.json"))))
                url = settings.RootElement.GetProperty("RevitWebViewUrl").GetString();

            PluginLogger.LogActivity("Opening project selection at " + url);
            using (var form = new WebBrowserForm(url, TokenCache.LoadToken()))
            {
                form.ShowDialog();
                var selection = form.SelectedProjectJson;
                // An empty or JSON null message closes the form without a selection.
                if (string.IsNullOrEmpty(selection) || selection.Trim() == "null")
                {
                    PluginLogger.LogActivity("No project selected");
                    return Result.Cancelled;
                }
                PluginLogger.LogActivity("Project selected: " + selection);
                message = selection;
                return Result.Succeeded;
            }
        }
    }
}
