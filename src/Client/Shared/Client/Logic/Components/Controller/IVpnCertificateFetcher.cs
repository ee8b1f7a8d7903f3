/*
 * Gets a signed VPN certificate string for an RSA public key.
 */
namespace Shared.Client.Logic.Components.Controller
{
    // mTLS sub interface
    public interface IVpnCertificateFetcher
    {
        string SignVpnCertificate(string rsaPublicKey);
    }
}
