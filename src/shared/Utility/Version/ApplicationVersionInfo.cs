namespace Shared.Utility.Version;

public class ApplicationVersionInfo
{
    public ApplicationVersionInfo(string version)
    {
        Version = version;
    }

    public string Version { get; }
}
