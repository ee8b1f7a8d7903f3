using System.Security.Cryptography;

namespace Shared.Cryptography
{
    public static class CertificateExtensions
    {
        /// <summary>
        ///     SHA-256 fingerprint (lower-case hex) of a certificate given as PEM or as Base64 of its DER encoding.
        /// </summary>
        public static string GetSha256ThumbprintLower(this string certificate)
        {
            var der = ToDer(certificate);
            return Convert.ToHexStringLower(SHA256.HashData(der));
        }

        private static byte[] ToDer(string certificate)
        {
            if (certificate.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                var pem = PemEncoding.Find(certificate);
                return Convert.FromBase64String(certificate[pem.Base64Data]);
            }

            return Convert.FromBase64String(certificate.Trim());
        }
    }
}
