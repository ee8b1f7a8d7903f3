/*
 * Reads and writes the operating system proxy configuration. It also declares delegates for PAC
 * updates and for proxied site status, control messages and errors.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy;

public interface IProxyAutoConfig
{
    void SetOsProxyConfig(OsProxyConfig config);

    OsProxyConfig GetOsProxyConfig();
}

public delegate void OnUpdatePacDelegate(string pac, OsProxyConfig config);

public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);

public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object message);

public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
