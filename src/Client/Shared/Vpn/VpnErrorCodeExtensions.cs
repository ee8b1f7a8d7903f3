using System;
using Shared.Ssl.Exceptions;

namespace Shared.Vpn
{
    public static class VpnErrorCodeExtensions
    {
        /// <summary>
        /// Whether the client (VPN) certificate was rejected.
        /// </summary>
        public static bool IsBadClientCertificate(this VpnErrorCode code)
        {
            return code == VpnErrorCode.BadClientCertificate;
        }

        /// <summary>
        /// Maps a failed connection's error code to the exception thrown to the caller.
        /// </summary>
        public static Exception ToException(this VpnErrorCode code)
        {
            return code switch
            {
                VpnErrorCode.BadCACertificate => new CertificateInvalidException(true),
                VpnErrorCode.BadClientCertificate or
                    VpnErrorCode.BadServerCertificate or
                    VpnErrorCode.CrlCertRevoked or
                    VpnErrorCode.CrlMissing or
                    VpnErrorCode.ServerNameError => new CertificateInvalidException(false),
                _ => new SslConnectException($"Connection failed ({code}).")
            };
        }
    }
}
