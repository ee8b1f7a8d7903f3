using System;
using System.Security.Cryptography;
using Shared.Client.Types.RsaKey;
using Shared.Ssl;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Key pair and keystore for the VPN certificate, made by the native shim: the private key comes from
/// shim_rsa_keygen, the public key sent to the controller is its PEM SubjectPublicKeyInfo, and the signed certificate
/// plus the private key become the base64 PKCS#12 keystore of shim_pkcs12_create.
/// </summary>
public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;

    public RsaKeyPair GenerateKeyPair()
    {
        var privateKey = SslWrapper.shim_rsa_keygen(KeySize)
                         ?? throw new CryptographicException("Generating an RSA key pair failed.");
        using var rsa = RSA.Create();
        if (privateKey.Contains("-----BEGIN", StringComparison.Ordinal))
        {
            rsa.ImportFromPem(privateKey);
        }
        else
        {
            var der = Convert.FromBase64String(privateKey);
            try
            {
                rsa.ImportRSAPrivateKey(der, out _);
            }
            catch (CryptographicException)
            {
                rsa.ImportPkcs8PrivateKey(der, out _);
            }
        }

        return new RsaKeyPair(rsa.ExportSubjectPublicKeyInfoPem(), privateKey);
    }

    public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
    {
        return SslWrapper.shim_pkcs12_create(signedClientCertificate, rsaKeyPair.PrivateKey)
               ?? throw new CryptographicException("Creating the VPN certificate keystore failed.");
    }
}
