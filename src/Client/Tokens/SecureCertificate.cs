using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security;

namespace Shared.Client.Tokens;

/// <summary>
/// An authentication certificate (or smart-card reader) offered by the platform's secure storage.
/// A cached PIN is kept in memory for the life of the process, per certificate id.
/// </summary>
public class SecureCertificate
{
    private static readonly ConcurrentDictionary<string, SecureString> PinCache = new ConcurrentDictionary<string, SecureString>();

    public string Id { get; set; }

    public string Name { get; set; }

    public SecureCertificatePurpose Purpose { get; set; }

    /// <summary>The PKCS#12 file that holds the certificate and its key, where the platform keeps them in files (else null).</summary>
    public string Pkcs12File { get; set; }

    /// <summary>A copy of the cached PIN, or null.</summary>
    public SecureString FetchCertificatePin()
    {
        return Id != null && PinCache.TryGetValue(Id, out var pin) ? pin.Copy() : null;
    }

    public void StoreCertificatePin(SecureString pin)
    {
        if (Id == null || pin == null)
        {
            return;
        }

        var copy = pin.Copy();
        copy.MakeReadOnly();
        PinCache.AddOrUpdate(Id, copy, (_, old) =>
        {
            old.Dispose();
            return copy;
        });
    }

    public void RemoveCertificatePin()
    {
        if (Id != null && PinCache.TryRemove(Id, out var pin))
        {
            pin.Dispose();
        }
    }

    public override string ToString()
    {
        return $"[SecureCertificate: '{Name}' ({Purpose})]";
    }
}
