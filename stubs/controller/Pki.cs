// STAND-IN for the controller, written from the client core's code in src/ (not the real product).
// Keys and certificates: a test CA (and an optional next CA), the HTTPS server certificate, the
// token-signing key, and the signing of VPN client certificates (operation SignVpnCertificate).
//
// State folder (created if missing; existing keys are reused, so a restart keeps the CA fingerprint):
//   ca.pem, ca.key.pem                  current CA (ECDSA P-256, self-signed)
//   next-ca.pem, next-ca.key.pem        next CA, only when the config sets "nextCa": true
//   server.pem                          HTTPS certificate for 127.0.0.1 / localhost, issued by the CA at each start
//   token-signing-public.pem            public key (SPKI PEM) that verifies the controller's tokens (ES256)
//   token-signing.key.pem               its private key
//   profile-link.txt                    the profile link printed at start
// Swapping ca* and next-ca* between two runs simulates a CA rotation.

using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControllerStub;

public sealed class Pki
{
    private readonly X509Certificate2 _ca;
    private readonly ECDsa _caKey;

    private Pki(string stateDir, bool withNextCa)
    {
        StateDir = stateDir;
        (_ca, _caKey) = LoadOrCreateCa(Path.Combine(stateDir, "ca.pem"), Path.Combine(stateDir, "ca.key.pem"), "CN=Controller Stand-in Test CA");
        CaPem = _ca.ExportCertificatePem() + "\n";
        CaFingerprint = Convert.ToHexStringLower(SHA256.HashData(_ca.RawData));
        if (withNextCa)
        {
            var (next, _) = LoadOrCreateCa(Path.Combine(stateDir, "next-ca.pem"), Path.Combine(stateDir, "next-ca.key.pem"), "CN=Controller Stand-in Next Test CA");
            NextCaPem = next.ExportCertificatePem() + "\n";
            NextCaFingerprint = Convert.ToHexStringLower(SHA256.HashData(next.RawData));
        }

        TokenKey = LoadOrCreateKey(Path.Combine(stateDir, "token-signing.key.pem"));
        File.WriteAllText(Path.Combine(stateDir, "token-signing-public.pem"), TokenKey.ExportSubjectPublicKeyInfoPem() + "\n");
        ServerCertificate = CreateServerCertificate();
        File.WriteAllText(Path.Combine(stateDir, "server.pem"), ServerCertificate.ExportCertificatePem() + "\n");
    }

    public string StateDir { get; }
    public string CaPem { get; }
    public string CaFingerprint { get; }
    public string? NextCaPem { get; }
    public string? NextCaFingerprint { get; }
    public ECDsa TokenKey { get; }
    public X509Certificate2 ServerCertificate { get; }

    public static Pki Open(string stateDir, bool withNextCa)
    {
        Directory.CreateDirectory(stateDir);
        return new Pki(stateDir, withNextCa);
    }

    /// <summary>
    /// Signs a VPN client certificate for <paramref name="subjectDn"/> over the client's public key.
    /// Accepts PEM "PUBLIC KEY" (SPKI), "RSA PUBLIC KEY", "CERTIFICATE REQUEST" (the CSR's key is used, its subject
    /// is ignored), or base64 DER SPKI. Returns the certificate as PEM; throws FormatException on bad input.
    /// </summary>
    public string SignClientCertificate(string publicKey, string subjectDn, TimeSpan lifetime)
    {
        var key = ReadPublicKey(publicKey);
        var request = new CertificateRequest(new X500DistinguishedName(subjectDn), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        var now = DateTimeOffset.UtcNow;
        using var cert = request.Create(_ca.SubjectName, X509SignatureGenerator.CreateForECDsa(_caKey), now.AddMinutes(-5), now.Add(lifetime), NewSerial());
        return cert.ExportCertificatePem() + "\n";
    }

    private static PublicKey ReadPublicKey(string text)
    {
        text = text.Trim();
        if (text.Contains("-----BEGIN CERTIFICATE REQUEST-----", StringComparison.Ordinal) ||
            text.Contains("-----BEGIN NEW CERTIFICATE REQUEST-----", StringComparison.Ordinal))
        {
            try
            {
                return CertificateRequest.LoadSigningRequestPem(text, HashAlgorithmName.SHA256,
                    CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions).PublicKey;
            }
            catch (CryptographicException e)
            {
                throw new FormatException("The certificate request cannot be read: " + e.Message, e);
            }
        }

        try
        {
            if (text.Contains("-----BEGIN RSA PUBLIC KEY-----", StringComparison.Ordinal))
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(text);
                return PublicKey.CreateFromSubjectPublicKeyInfo(rsa.ExportSubjectPublicKeyInfo(), out _);
            }
            var der = text.Contains("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal)
                ? Convert.FromBase64String(text[PemEncoding.Find(text).Base64Data])
                : Convert.FromBase64String(text);
            return PublicKey.CreateFromSubjectPublicKeyInfo(der, out _);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException or FormatException)
        {
            throw new FormatException("The public key cannot be read: " + e.Message, e);
        }
    }

    private X509Certificate2 CreateServerCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        var now = DateTimeOffset.UtcNow;
        using var cert = request.Create(_ca.SubjectName, X509SignatureGenerator.CreateForECDsa(_caKey), now.AddMinutes(-5), now.AddDays(30), NewSerial());
        using var withKey = cert.CopyWithPrivateKey(key);
        // Re-import through PKCS#12 so that Kestrel gets a certificate whose key is usable on every platform.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    internal static (X509Certificate2 Certificate, ECDsa Key) LoadOrCreateCa(string certPath, string keyPath, string subject)
    {
        if (File.Exists(certPath) && File.Exists(keyPath))
        {
            var existingKey = ECDsa.Create();
            existingKey.ImportFromPem(File.ReadAllText(keyPath));
            return (X509Certificate2.CreateFromPem(File.ReadAllText(certPath)), existingKey);
        }

        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        using var selfSigned = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
        var certificate = X509CertificateLoader.LoadCertificate(selfSigned.RawData);
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem() + "\n");
        File.WriteAllText(certPath, certificate.ExportCertificatePem() + "\n");
        return (certificate, key);
    }

    private static ECDsa LoadOrCreateKey(string keyPath)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(keyPath))
        {
            key.ImportFromPem(File.ReadAllText(keyPath));
        }
        else
        {
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem() + "\n");
        }
        return key;
    }

    private static byte[] NewSerial()
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        return serial;
    }
}
