// STAND-IN for the controller, written from the client core's code in src/ (not the real product).
// Certificate sign-in (providers of type "Certificate"):
//   user-ca.pem, user-ca.key.pem     the test CA of user certificates, in the state folder (kept over restarts)
//   certificates/<username>.p12      written at each start for every user of a certificate provider: CN = username,
//                                    issued by the user CA; protected by the user's "pin" (no password when it is empty)
//   certificates/untrusted.p12       the same for the first such user, but self-signed: the controller refuses it
// The check of the client's SignedData (Shared.Client.Logic.IdentityProviders.CertificateProvider): the certificate
// chains to the user CA, the signature (SHA-256; RSA PKCS#1 v1.5 or ECDSA IEEE P1363) verifies over the data, the data
// "<unix time>:<guid>" is at most 5 minutes old, and the certificate's CN names a user of the provider.

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace ControllerStub;

public sealed class UserCertificates
{
    private readonly Settings _settings;
    private readonly X509Certificate2 _ca;

    public UserCertificates(string stateDir, Settings settings)
    {
        _settings = settings;
        (_ca, var caKey) = Pki.LoadOrCreateCa(Path.Combine(stateDir, "user-ca.pem"), Path.Combine(stateDir, "user-ca.key.pem"), "CN=Controller Stand-in User CA");
        var folder = Directory.CreateDirectory(Path.Combine(stateDir, "certificates")).FullName;
        var users = settings.Users.Where(u => settings.FindProvider(u.Provider)?.Type == "Certificate").ToList();
        foreach (var user in users)
        {
            File.WriteAllBytes(Path.Combine(folder, user.Username + ".p12"), Issue(user, caKey));
        }
        if (users.Count > 0)
        {
            File.WriteAllBytes(Path.Combine(folder, "untrusted.p12"), Issue(users[0], null));
        }
    }

    /// <summary>A PKCS#12 file for the user, issued by the user CA (self-signed when <paramref name="caKey"/> is null).</summary>
    private byte[] Issue(UserSettings user, ECDsa? caKey)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={user.Username}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        var now = DateTimeOffset.UtcNow;
        using var certificate = caKey == null
            ? request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30))
            : request.Create(_ca.SubjectName, X509SignatureGenerator.CreateForECDsa(caKey), now.AddMinutes(-5), now.AddDays(30), RandomNumberGenerator.GetBytes(8));
        using var withKey = caKey == null ? certificate : certificate.CopyWithPrivateKey(key);
        return withKey.Export(X509ContentType.Pkcs12, string.IsNullOrEmpty(user.Pin) ? null : user.Pin);
    }

    /// <summary>The user of <paramref name="provider"/> that the signed data proves, or null with the reason.</summary>
    public UserSettings? Check(ProviderSettings provider, JsonObject? signedData, out string reason)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedData?["certificate"]?.GetValue<string>() ?? ""));
            var data = Convert.FromBase64String(signedData!["data"]?.GetValue<string>() ?? "");
            var signature = Convert.FromBase64String(signedData["signature"]?.GetValue<string>() ?? "");
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(_ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            using var rsa = certificate.GetRSAPublicKey();
            using var ecdsa = certificate.GetECDsaPublicKey();
            var signed = rsa?.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                         ?? ecdsa?.VerifyData(data, signature, HashAlgorithmName.SHA256) ?? false;
            var time = long.TryParse(Encoding.UTF8.GetString(data).Split(':')[0], out var seconds) ? seconds : 0;
            var user = _settings.FindUser(provider.Name, certificate.GetNameInfo(X509NameType.SimpleName, false));
            reason = !chain.Build(certificate) ? "The certificate is not issued by a trusted CA."
                : !signed ? "The signature does not match the certificate."
                : Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - time) > 300 ? "The signed data is not recent."
                : user == null ? "The certificate names no user of this provider."
                : "";
            return reason == "" ? user : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or InvalidOperationException)
        {
            reason = "The signed data cannot be read.";
            return null;
        }
    }
}
