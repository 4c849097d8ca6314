using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanriVio.Core
{
    public enum LogLevel { Info, Success, Warning, Error }

    public sealed record LogEntry(DateTime Time, LogLevel Level, string Message);

    /// <summary>
    /// Activity log: each entry is kept in memory (the activity list reads Recent and EntryAdded)
    /// and appended to AppPaths.LogFile. Writing never throws.
    /// </summary>
    public static class Logger
    {
        private const int RecentMax = 40;
        private static readonly object _lock = new();
        private static readonly List<LogEntry> _recent = new();

        /// <summary>Raised after each entry, on the thread that logged it.</summary>
        public static event Action<LogEntry>? EntryAdded;

        /// <summary>The latest entries, oldest first.</summary>
        public static IReadOnlyList<LogEntry> Recent { get { lock (_lock) return _recent.ToArray(); } }

        public static void Info(string message) => Write(LogLevel.Info, message, null);
        public static void Success(string message) => Write(LogLevel.Success, message, null);
        public static void Warn(string message, Exception? ex = null) => Write(LogLevel.Warning, message, ex);
        public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

        /// <summary>The last lines of the log file, or "" when there is none.</summary>
        public static string ReadTail(int lines)
        {
            try
            {
                lock (_lock)
                {
                    if (!File.Exists(AppPaths.LogFile)) return "";
                    return string.Join(Environment.NewLine, File.ReadLines(AppPaths.LogFile).TakeLast(lines));
                }
            }
            catch { return ""; }
        }

        private static void Write(LogLevel level, string message, Exception? ex)
        {
            var entry = new LogEntry(DateTime.Now, level, ex == null ? message : message + " — " + ex.Message);
            lock (_lock)
            {
                _recent.Add(entry);
                if (_recent.Count > RecentMax) _recent.RemoveAt(0);
                try
                {
                    AppPaths.Ensure();
                    File.AppendAllText(AppPaths.LogFile,
                        $"{entry.Time:yyyy-MM-dd HH:mm:ss} [{level}] {message}{(ex == null ? "" : Environment.NewLine + ex)}{Environment.NewLine}");
                }
                catch { /* logging never fails the caller */ }
            }
            try { EntryAdded?.Invoke(entry); } catch { }
        }
    }
}
