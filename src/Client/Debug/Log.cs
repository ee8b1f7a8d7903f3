using System.Runtime.CompilerServices;

namespace Shared.Debug;

/// <summary>
///     Process-wide logger: writes every message at or above <see cref="Level" /> to the console and,
///     when <see cref="LogFile" /> is set, appends it to that file.
/// </summary>
public static class Log
{
    private static readonly object _lock = new();
    private static LogLevel _level = LogLevel.Info;

    /// <summary>Raised after <see cref="Level" /> has changed.</summary>
    public static LogLevelChangedDelegate OnLogLevelChanged;

    /// <summary>Path of the log file; null logs to the console only.</summary>
    public static string LogFile { get; set; }

    public static LogLevel Level
    {
        get => _level;
        set
        {
            if (_level == value) return;
            _level = value;
            OnLogLevelChanged?.Invoke(value);
        }
    }

    public static bool IsDumpEnabled => _level <= LogLevel.Dump;
    public static bool IsTraceEnabled => _level <= LogLevel.Trace;
    public static bool IsDebugEnabled => _level <= LogLevel.Debug;

    public static void Dump(string message, [CallerFilePath] string file = "") => Write(LogLevel.Dump, message, file);
    public static void Trace(string message, [CallerFilePath] string file = "") => Write(LogLevel.Trace, message, file);
    public static void Debug(string message, [CallerFilePath] string file = "") => Write(LogLevel.Debug, message, file);
    public static void Info(string message, [CallerFilePath] string file = "") => Write(LogLevel.Info, message, file);
    public static void Warn(string message, [CallerFilePath] string file = "") => Write(LogLevel.Warn, message, file);
    public static void Error(string message, [CallerFilePath] string file = "") => Write(LogLevel.Error, message, file);
    public static void Fatal(string message, [CallerFilePath] string file = "") => Write(LogLevel.Fatal, message, file);

    private static void Write(LogLevel level, string message, string file)
    {
        if (level < _level) return;

        var source = string.IsNullOrEmpty(file) ? string.Empty : Path.GetFileNameWithoutExtension(file.Replace('\\', '/'));
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] [{Environment.CurrentManagedThreadId}] {source}: {message}";

        lock (_lock)
        {
            Console.WriteLine(line);

            var logFile = LogFile;
            if (string.IsNullOrEmpty(logFile)) return;
            try
            {
                File.AppendAllText(logFile, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"Cannot write to log file '{logFile}': {e.Message}");
            }
        }
    }
}
