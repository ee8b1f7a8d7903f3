namespace Shared.Debug;

/// <summary>
///     Information about the platform the process runs on.
/// </summary>
public static class PlatformInformation
{
    /// <summary>Name of the operating system, e.g. "Linux".</summary>
    public static string PrintOs()
    {
        var os = System.OperatingSystem.IsWindows() ? OperatingSystem.Windows
            : System.OperatingSystem.IsMacOS() ? OperatingSystem.Osx
            : OperatingSystem.Linux;
        return os.ToString();
    }
}
