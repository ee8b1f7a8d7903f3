namespace Shared.Vpn
{
    /// <summary>
    /// Error codes reported by the native TLS shim and the VPN driver.
    /// </summary>
    public enum VpnErrorCode
    {
        None = 0,
        BadCACertificate = 1,
        BadClientCertificate = 2,
        BadServerCertificate = 3,
        CrlCertRevoked = 4,
        CrlMissing = 5,
        ServerNameError = 6
    }
}
