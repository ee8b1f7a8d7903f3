using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// Orders authentication certificates by the identity provider's certificate priorities.
/// </summary>
public static class SecureCertificateExtensions
{
    /// <summary>The certificate matching the best (lowest) priority, or null if none matches.</summary>
    public static SecureCertificate GetFirstPrioritizedCertificate(this List<SecureCertificate> certificates, List<CertificatePrioritiesContract> priorities)
    {
        return certificates
            .Select(certificate => (certificate, priority: PriorityOf(certificate, priorities)))
            .Where(entry => entry.priority.HasValue)
            .OrderBy(entry => entry.priority.Value)
            .Select(entry => entry.certificate)
            .FirstOrDefault();
    }

    /// <summary>Matching certificates first by priority, then the others; the order is otherwise kept.</summary>
    public static List<SecureCertificate> SortCertificates(this List<SecureCertificate> certificates, List<CertificatePrioritiesContract> priorities)
    {
        return certificates
            .OrderBy(certificate => PriorityOf(certificate, priorities) ?? int.MaxValue)
            .ToList();
    }

    private static int? PriorityOf(SecureCertificate certificate, List<CertificatePrioritiesContract> priorities)
    {
        return priorities?
            .Where(priority => string.Equals(priority.Name, certificate.Name, StringComparison.OrdinalIgnoreCase))
            .Select(priority => (int?)priority.Priority)
            .Min();
    }
}
