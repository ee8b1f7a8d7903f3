/*
 * Describes persistent storage, keyed by strings, for per-profile credentials, OIDC refresh
 * tokens, onboarding cookies, CA and client certificates, profiles and pending profile
 * configurations. Default members build on it. HasCredentials uses FetchCredentials, and
 * FetchAuthenticationCertificates reads the current user's personal certificate store directly,
 * without using storage. SaveFromBlob does nothing and HasCertificatePinDialogue is false unless
 * overridden. OnReload lets listeners react when the stored data is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        void StoreCredentials(Credentials credentials, string profileId);
        Credentials FetchCredentials(string profileId);
        void RemoveCredentials(string profileId);
        string FetchOidcRefreshToken(string id);
        void StoreOidcRefreshToken(string id, string data);
        void RemoveOidcRefreshToken(string id);
        void StoreOnBoardingCookie(string key, string value);
        string FetchOnBoardingCookie(string key);
        void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
        /// <summary>
        /// useSystemStore is passed through to the implementation, which decides whether the system
        /// certificate store is consulted.
        /// </summary>
        string FetchCaCertificate(string hostname, bool useSystemStore);
        void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
        string FetchNextCaCertificate(string hostname);
        void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);
        void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
        string FetchClientCertificate(string distinguishedName);
        void RemoveClientCertificate(string distinguishedName);
        List<string> FetchProfileIds();
        void StoreProfile(string id, string data);
        string LoadProfile(string id);
        void RemoveProfile(string id);
        void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);
        /// <summary>
        /// The name says configurations are removed as they are returned, so a second call yields
        /// only what was stored in between.
        /// </summary>
        IEnumerable<(string id, string data)> GetAndDeleteProfileConfigurations();
        event Action OnReload;

        public bool HasCredentials(string profileId)
        {
            var credentials = FetchCredentials(profileId);
            // True only when credentials exist and are not empty; a null result counts as no
            // credentials.
            return credentials != null && !credentials.IsNullOrEmpty();
        }

        public bool HasCertificatePinDialogue => false;

        /// <summary>
        /// The user's authentication certificates: those with a private key in the current user's "My" store
        /// (Id = thumbprint).
        /// </summary>
        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var certificates = new List<SecureCertificate>();
            foreach (var certificate in store.Certificates)
            {
                // Each enumerated certificate is disposed once its thumbprint and name are copied,
                // so the returned list holds only strings and no certificate handles.
                using (certificate)
                {
                    // Only certificates with a private key can be used to authenticate, so all
                    // others are skipped.
                    if (certificate.HasPrivateKey)
                    {
                        certificates.Add(new SecureCertificate
                        {
                            Id = certificate.Thumbprint,
                            Name = certificate.GetNameInfo(X509NameType.SimpleName, false),
                            Purpose = SecureCertificatePurpose.Certificate
                        });
                    }
                }
            }

            return certificates;
        }

        public void SaveFromBlob(string blob)
        {
        }

        void Wipe();
    }
}
