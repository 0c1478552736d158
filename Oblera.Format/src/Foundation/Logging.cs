using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Oblera.Util.Logging
{
    public interface ILogger
    {
        /// <summary>
        /// Writes an information line.
        /// </summary>
        void Log(string message);

        void LogWarning(string message);

        void LogError(Exception exception);
    }

    public static class LoggerExtensions
    {
        public static void LogInformation(this ILogger logger, string message)
            => logger.Log(message);

        /// <summary>
        /// Logs the start of the calling scope, and its end with the time taken when disposed.
        /// </summary>
        public static DurationLogger LogScopeDuration(this ILogger logger, [CallerMemberName] string scopeName = "")
            => new DurationLogger(scopeName, logger.Log);
    }

    /// <summary>
    /// Writes "name" on creation and "name: done in Ns" on Dispose.
    /// </summary>
    public sealed class DurationLogger : IDisposable
    {
        private readonly string _name;
        private readonly Action<string> _write;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public DurationLogger(string name, Action<string> write)
        {
            _name = name;
            _write = write;
            _write(name);
        }

        public void Dispose()
            => _write($"{_name}: done in {_stopwatch.Elapsed.TotalSeconds:0.000}s");
    }

    /// <summary>
    /// Prefixes each line with the current indentation (two spaces a level) and hands it on.
    /// </summary>
    public sealed class IndentLogger : ILogger
    {
        private readonly ILogger _inner;
        private int _level;

        public IndentLogger(ILogger inner)
            => _inner = inner;

        public void Indent()
            => ++_level;

        public void Outdent()
            => _level = Math.Max(0, _level - 1);

        private string Prefix(string message)
            => new string(' ', 2 * _level) + message;

        public void Log(string message)
            => _inner.Log(Prefix(message));

        public void LogWarning(string message)
            => _inner.LogWarning(Prefix(message));

        public void LogError(Exception exception)
            => _inner.LogError(exception);
    }
}
