using System;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.App.Platform
{
    /// <summary>
    /// The headless service's configuration: the profile link and the preferred certificate in the settings file (the
    /// same values the logic reads through <see cref="ISettingsManager"/>), the credentials in the secure storage, and
    /// the authentication certificate in the secure storage's certificates folder, where the certificate sign-in looks for it
    /// </summary>
    public class FileConfiguratorManager : IConfiguratorManager
    {
        private const string CredentialsKey = "configurator";

        private readonly FileSettingsManager _settingsManager;
        private readonly FileSecureStorage _secureStorage;

        public FileConfiguratorManager(FileSettingsManager settingsManager, FileSecureStorage secureStorage)
        {
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
        }

        public Uri ControllerUrl { get => _settingsManager.ControllerUrl; set => _settingsManager.ControllerUrl = value; }

        public string PreferredAuthenticationCertificateName
        {
            get => _settingsManager.PreferredAuthenticationCertificateName;
            set => _settingsManager.PreferredAuthenticationCertificateName = value;
        }

        /// <summary>
        /// Nothing to do: every change is written to the files at once
        /// </summary>
        public void ReloadConfiguration()
        {
        }

        public void RemoveControllerUrl() => _settingsManager.ControllerUrl = null;

        public void RemoveProfilesControlledByAdminCollectives() => _settingsManager.ProfilesControlledByAdminCollectives = [];

        public void RemoveCredentials() => _secureStorage.RemoveCredentials(CredentialsKey);

        public void RemoveCaCert(string hostname) => _secureStorage.StoreCaCertificate(hostname, null);

        public void RemoveAuthenticationCertificateName() => _settingsManager.PreferredAuthenticationCertificateName = null;

        public void StoreCredentials(Credentials credentials) => _secureStorage.StoreCredentials(credentials, CredentialsKey);

        public Credentials GetCredentials() => _secureStorage.FetchCredentials(CredentialsKey);

        public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath, authenticationCertificatePassword,
                X509KeyStorageFlags.Exportable);
            return _secureStorage.StoreAuthenticationCertificate(certificate);
        }

        public SecureCertificate GetAuthenticationCert() =>
            _secureStorage.FetchAuthenticationCertificates().Find(certificate => certificate.Name == PreferredAuthenticationCertificateName);
    }
}
