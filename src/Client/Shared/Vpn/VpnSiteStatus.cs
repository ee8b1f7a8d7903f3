namespace Shared.Vpn
{
    /// <summary>
    /// Connection state of a site in the proxy VPN device.
    /// </summary>
    public enum VpnSiteStatus
    {
        Down,
        Connected,
        Up
    }
}
