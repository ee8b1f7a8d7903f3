using System.Reflection;

namespace Shared.Utility.Version;

public static class ApplicationVersion
{
    /// <summary>Version of the running application (informational version of the entry assembly), or null if unknown.</summary>
    public static ApplicationVersionInfo Current()
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly == null) return null;

        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString();
        if (string.IsNullOrEmpty(version)) return null;

        // Drop the source revision suffix the SDK appends ("1.2.3+abcdef").
        var plus = version.IndexOf('+');
        return new ApplicationVersionInfo(plus > 0 ? version.Substring(0, plus) : version);
    }
}
