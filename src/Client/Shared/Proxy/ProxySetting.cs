namespace Shared.Proxy;

/// <summary>
///     One configured proxy server.
/// </summary>
public class ProxySetting
{
    public bool IsEnabled { get; set; }
    public string Server { get; set; }
    public int Port { get; set; }
}
