namespace Shared.Debug;

public delegate void LogLevelChangedDelegate(LogLevel logLevel);
