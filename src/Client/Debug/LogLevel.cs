namespace Shared.Debug;

/// <summary>
/// Shares its name with System.OperatingSystem, so files importing both namespaces must qualify it.
/// </summary>
public enum OperatingSystem
{
    Osx,
    Windows,
    Linux
}

/// <summary>
/// Values follow declaration order, Dump = 0 through Fatal = 6; reordering changes every comparison
/// and stored value.
/// </summary>
public enum LogLevel
{
    /// <summary>
    ///     Log Operating System information
    /// </summary>
    Dump,

    /// <summary>
    ///     Super verbose information (potential sensitive data)
    /// </summary>
    Trace,

    /// <summary>
    ///     User Interface actions, State Machine State Transitions
    /// </summary>
    Debug,

    /// <summary>
    ///     Informational log data
    /// </summary>
    Info,

    /// <summary>
    ///     Log Authentication and client<->service communication
    /// </summary>
    Warn,

    /// <summary>
    ///     In Observance of Murphy's Law, forecast of impending tragedy.
    /// </summary>
    Error,

    /// <summary>
    ///     Process Terminating failures
    /// </summary>
    Fatal
}
