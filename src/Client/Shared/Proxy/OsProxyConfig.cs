namespace Shared.Proxy;

/// <summary>
///     Snapshot of the operating system's proxy configuration (PAC URL, HTTP proxy, bypass list).
/// </summary>
public class OsProxyConfig
{
}
