/*
 * Splits certificate storage into read, store and remove contracts. ICertificateManager combines
 * all three and adds a single wipe operation, so callers can depend on only the narrow part they
 * need.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate;

public interface ICertificateManager : IReadCertificate, IStoreCertificate, IRemoveCertificate
{
    void Wipe();
}

public interface IReadCertificate
{
    byte[] GetCertificate(string alias, bool useLocalComputer = false);

    byte[] GetP12(string alias);

    List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputer = false);
}

public interface IRemoveCertificate
{
    void RemoveCertificate(string alias);
}

public interface IStoreCertificate
{
    void StoreCertificate(string alias, byte[] certificate);

    void StoreP12(string alias, byte[] p12);

    /// <summary>
    /// Unlike the other store methods, this one takes no alias and returns a string.
    /// </summary>
    string StoreAuthenticationP12(byte[] p12, string password);
}
