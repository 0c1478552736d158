using System;
using System.Diagnostics;
using System.IO;

namespace RevitExporter
{
    /// <summary>
    /// Appends the plug-in's activity and errors to a log file under the user's local application data.
    /// </summary>
    internal static class PluginLogger
    {
        private static readonly object _lock = new object();

        public static string LogFileFullPath { get; internal set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitExporter", "Logs", "RevitExporter.log");

        public static void LogActivity(string message) => Write("INFO", message);

        public static void LogException(Exception ex) => Write("ERROR", ex?.ToString());

        /// <summary>Opens the log file in the program the system uses for it; throws if there is none.</summary>
        public static void OpenLogFile()
        {
            if (!File.Exists(LogFileFullPath))
                LogActivity("Log file created");
            Process.Start(new ProcessStartInfo(LogFileFullPath) { UseShellExecute = true });
        }

        private static void Write(string level, string message)
        {
            // Logging never stops the plug-in: a log that cannot be written is skipped.
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFileFullPath));
                    File.AppendAllText(LogFileFullPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
