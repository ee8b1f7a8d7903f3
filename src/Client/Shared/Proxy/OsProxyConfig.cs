namespace Shared.Proxy;

/// <summary>
///     Snapshot of the operating system's proxy configuration (PAC URL, HTTP proxy, bypass list).
/// </summary>
public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; }
    public bool IsAutoConfigUrlEnabled { get; set; }
    public ProxySetting HttpProxy { get; set; }
    public string ProxyOverride { get; set; }
    public int TotalProxies { get; set; }
}
