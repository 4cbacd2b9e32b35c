// Stand-in for BepInEx's logging (ManualLogSource and the log event) (see README).
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// Every line any log source writes: printed to Console.Out and raised on LogEvent
    /// (level, source name, message) so a host can capture it.
    /// </summary>
    public static class Logger
    {
        private static readonly object Gate = new object();

        public static event Action<LogLevel, string, string> LogEvent;

        internal static void Write(LogLevel level, string source, object data)
        {
            string message = data?.ToString() ?? string.Empty;
            lock (Gate)
            {
                Console.Out.WriteLine($"[{level,-7}:{source}] {message}");
            }
            LogEvent?.Invoke(level, source, message);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        private void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
