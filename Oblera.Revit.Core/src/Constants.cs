/*
 * Builds the Revit exporter's fixed names and paths from the shared Oblera constants. Logs and
 * temporary exports go under a "Revit Exporter" subfolder of the shared temp directory.
 */
using System.IO;
using Oblera;

namespace Oblera.Revit.Core
{
    public static class Constants
    {
        public const string Revit_Exporter = "Revit Exporter";
        public static readonly string VersionString = Oblera.Constants.VersionString;
        /// <summary>
        /// Each Revit year writes to its own log file, so exporters for different Revit versions do
        /// not share one log.
        /// </summary>
        public static readonly string TempExportDir = Path.Combine(Oblera.Constants.TempObleraDir, Revit_Exporter);
        /// <summary>
        /// For revitYearVersion "2024" this gives TempExportDir/Logs/ObleraRevitExporter-2024.log.
        /// </summary>
        public static string GetLogFilepath(string revitYearVersion) => Path.Combine(TempExportDir, "Logs", "ObleraRevitExporter-" + revitYearVersion + ".log");
        public static readonly string DefaultSaveDirectory = Oblera.Constants.MyDocumentsObleraDir;
    }
}
