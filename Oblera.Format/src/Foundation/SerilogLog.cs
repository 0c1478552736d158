using System;
using System.IO;
using global::Serilog;
using global::Serilog.Events;

namespace Oblera.Util.Logging.Serilog
{
    /// <summary>
    /// The OBLERA log, written through Serilog. Until Init is called, the lines go nowhere.
    /// </summary>
    public static class Log
    {
        private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:l}{NewLine}{Exception}";

        /// <summary>
        /// Sends the log to logFilePath (and to the console when writeToConsole) and writes the title first.
        /// </summary>
        public static void Init(string title, string logFilePath, bool writeToConsole)
        {
            var config = FileConfiguration(logFilePath);
            if (writeToConsole)
                config = config.WriteTo.Console(outputTemplate: OutputTemplate);
            var previous = global::Serilog.Log.Logger;
            global::Serilog.Log.Logger = config.CreateLogger();
            (previous as IDisposable)?.Dispose();
            Information(title);
        }

        // The text is passed as a property, so braces in it are not read as a message template.
        public static void Information(string message)
            => global::Serilog.Log.Information("{Message:l}", message);

        public static void Warning(string message)
            => global::Serilog.Log.Warning("{Message:l}", message);

        public static void Warning(Exception exception)
            => global::Serilog.Log.Warning(exception, "{Message:l}", exception.Message);

        public static void Error(string message)
            => global::Serilog.Log.Error("{Message:l}", message);

        public static void Error(Exception exception)
            => global::Serilog.Log.Error(exception, "{Message:l}", exception.Message);

        public static void Error(string message, Exception exception)
            => global::Serilog.Log.Error(exception, "{Message:l}", message);

        /// <summary>
        /// Logs the message now, and the time taken when the result is disposed.
        /// </summary>
        public static DurationLogger Duration(string message)
            => new DurationLogger(message, Information);

        /// <summary>
        /// A separate logger that writes to filePath only (the name shows in no line).
        /// </summary>
        public static ILogger CreateLogger(string name, string filePath)
            => new SerilogLogger(FileConfiguration(filePath).CreateLogger());

        private static LoggerConfiguration FileConfiguration(string filePath)
        {
            IO.CreateFileDirectory(filePath);
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(filePath, outputTemplate: OutputTemplate);
        }

        private sealed class SerilogLogger : ILogger, IDisposable
        {
            private readonly global::Serilog.Core.Logger _logger;

            public SerilogLogger(global::Serilog.Core.Logger logger)
                => _logger = logger;

            public void Log(string message)
                => _logger.Write(LogEventLevel.Information, "{Message:l}", message);

            public void LogWarning(string message)
                => _logger.Write(LogEventLevel.Warning, "{Message:l}", message);

            public void LogError(Exception exception)
                => _logger.Write(LogEventLevel.Error, exception, "{Message:l}", exception.Message);

            public void Dispose()
                => _logger.Dispose();
        }
    }
}
