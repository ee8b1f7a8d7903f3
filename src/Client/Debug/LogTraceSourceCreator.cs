using System.Diagnostics;

namespace Shared.Debug;

/// <summary>
///     Creates <see cref="TraceSource" />s (e.g. for StreamJsonRpc) whose output goes to <see cref="Log" />.
/// </summary>
public static class LogTraceSourceCreator
{
    public static TraceSource CreateDefaultTraceSource(string name)
    {
        var level = Log.IsTraceEnabled ? SourceLevels.Verbose : SourceLevels.Warning;
        var traceSource = new TraceSource(name, level);
        traceSource.Listeners.Clear();
        traceSource.Listeners.Add(new LogTraceListener(name));
        return traceSource;
    }

    private class LogTraceListener : TraceListener
    {
        private readonly string _name;

        public LogTraceListener(string name) : base(name)
        {
            _name = name;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            WriteEvent(eventType, message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            WriteEvent(eventType, args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public override void Write(string message) => Log.Trace($"{_name}: {message}");

        public override void WriteLine(string message) => Log.Trace($"{_name}: {message}");

        private void WriteEvent(TraceEventType eventType, string message)
        {
            var text = $"{_name}: {message}";
            switch (eventType)
            {
                case TraceEventType.Critical:
                    Log.Fatal(text);
                    break;
                case TraceEventType.Error:
                    Log.Error(text);
                    break;
                case TraceEventType.Warning:
                    Log.Warn(text);
                    break;
                case TraceEventType.Information:
                    Log.Debug(text);
                    break;
                default:
                    Log.Trace(text);
                    break;
            }
        }
    }
}
