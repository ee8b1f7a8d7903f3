using System.IO;

namespace Shared.Ssl.Exceptions
{
    /// <summary>
    /// Certificate is Invalid.
    /// </summary>
    public class CertificateInvalidException : IOException
    {
        /// <summary>
        /// No message is set; InvalidCa separates unknown-CA failures from other invalid
        /// certificates.
        /// </summary>
        public CertificateInvalidException(bool invalidCa)
        {
            InvalidCa = invalidCa;
        }

        /// <summary>
        /// Certificate is Invalid because it is signed by a unknown Certificate Authority (CA).
        /// </summary>
        public bool InvalidCa { get; }
    }
}
