/*
 * What a secure certificate serves; Certificate is explicitly 0, the default.
 */
namespace Shared.Client.Tokens;

public enum SecureCertificatePurpose
{
    Certificate = 0,
    SmartCardReader
}
