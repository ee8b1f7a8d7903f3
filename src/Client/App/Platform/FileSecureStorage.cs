using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.App.Platform
{
    /// <summary>
    /// Secure storage in a JSON file of the data folder that only its owner can read
    /// </summary>
    public class FileSecureStorage : ISecureStorage
    {
        private readonly string _path;
        private readonly string _certificatesFolder;
        private readonly object _lock = new object();
        private Values _values;

        public event System.Action OnReload;

        public FileSecureStorage(string dataDirectory)
        {
            _path = Path.Combine(dataDirectory, "secure.json");
            _certificatesFolder = Path.Combine(dataDirectory, "certificates");
            _values = File.Exists(_path) ? File.ReadAllText(_path).ToObject<Values>() : new Values();
        }

        public void StoreCredentials(Credentials credentials, string profileId) =>
            Save(() => _values.Credentials[profileId] = new[] { credentials.Username, credentials.Password });

        public Credentials FetchCredentials(string profileId) =>
            _values.Credentials.TryGetValue(profileId, out var stored) ? new Credentials(stored[0], stored[1]) : null;

        public void RemoveCredentials(string profileId) => Save(() => _values.Credentials.Remove(profileId));

        public string FetchOidcRefreshToken(string id) => Fetch(_values.OidcRefreshTokens, id);

        public void StoreOidcRefreshToken(string id, string data) => Save(() => _values.OidcRefreshTokens[id] = data);

        public void RemoveOidcRefreshToken(string id) => Save(() => _values.OidcRefreshTokens.Remove(id));

        public void StoreOnBoardingCookie(string key, string value) => Save(() => _values.OnBoardingCookies[key] = value);

        public string FetchOnBoardingCookie(string key) => Fetch(_values.OnBoardingCookies, key);

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) =>
            Save(() => _values.CaCertificates[hostname] = base64EncodedCaCertificate);

        public string FetchCaCertificate(string hostname, bool useSystemStore) => Fetch(_values.CaCertificates, hostname);

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) =>
            Save(() => _values.NextCaCertificates[hostname] = base64EncodedCaCertificate);

        public string FetchNextCaCertificate(string hostname) => Fetch(_values.NextCaCertificates, hostname);

        /// <summary>
        /// The next CA certificate becomes the CA certificate, and the on-boarding cookies move to its prefix
        /// </summary>
        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix) => Save(() =>
        {
            if (_values.NextCaCertificates.Remove(hostname, out var next))
            {
                _values.CaCertificates[hostname] = next;
            }

            foreach (var key in _values.OnBoardingCookies.Keys.Where(k => k.StartsWith(previousOnBoardingPrefix, StringComparison.Ordinal)).ToList())
            {
                _values.OnBoardingCookies.Remove(key, out var cookie);
                _values.OnBoardingCookies[nextOnBoardingPrefix + key.Substring(previousOnBoardingPrefix.Length)] = cookie;
            }
        });

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) =>
            Save(() => _values.ClientCertificates[distinguishedName] = base64EncodedPkcs12);

        public string FetchClientCertificate(string distinguishedName) => Fetch(_values.ClientCertificates, distinguishedName);

        public void RemoveClientCertificate(string distinguishedName) => Save(() => _values.ClientCertificates.Remove(distinguishedName));

        /// <summary>
        /// The user's authentication certificates: the PKCS#12 files certificates/*.p12 of the data folder
        /// (Id = file name, Name = file name without ".p12"). A file that opens only with a password asks for it as PIN.
        /// </summary>
        public List<SecureCertificate> FetchAuthenticationCertificates() =>
            !Directory.Exists(_certificatesFolder)
                ? new List<SecureCertificate>()
                : Directory.GetFiles(_certificatesFolder, "*.p12").Order(StringComparer.Ordinal).Select(file => new SecureCertificate
                {
                    Id = Path.GetFileName(file),
                    Name = Path.GetFileNameWithoutExtension(file),
                    Purpose = OpensWithoutPassword(file) ? SecureCertificatePurpose.Certificate : SecureCertificatePurpose.SmartCardReader,
                    Pkcs12File = file
                }).ToList();

        /// <summary>
        /// Keeps the certificate with its key as certificates/&lt;its subject's name&gt;.p12 without a password (no PIN
        /// asked), and returns that name
        /// </summary>
        public string StoreAuthenticationCertificate(X509Certificate2 certificate)
        {
            var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            Directory.CreateDirectory(_certificatesFolder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.WriteAllBytes(Path.Combine(_certificatesFolder, name + ".p12"), certificate.Export(X509ContentType.Pkcs12));
            return name;
        }

        private static bool OpensWithoutPassword(string file)
        {
            try
            {
                X509CertificateLoader.LoadPkcs12FromFile(file, null).Dispose();
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        public List<string> FetchProfileIds() => _values.Profiles.Keys.ToList();

        public void StoreProfile(string id, string data) => Save(() => _values.Profiles[id] = data);

        public string LoadProfile(string id) => Fetch(_values.Profiles, id);

        public void RemoveProfile(string id) => Save(() => _values.Profiles.Remove(id));

        public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) =>
            Save(() => _values.ProfileConfigurations[configuringCollectiveIdentifier] = data);

        public IEnumerable<(string id, string data)> GetAndDeleteProfileConfigurations()
        {
            List<(string, string)> configurations = null;
            Save(() =>
            {
                configurations = _values.ProfileConfigurations.Select(c => (c.Key, c.Value)).ToList();
                _values.ProfileConfigurations.Clear();
            });
            return configurations;
        }

        public void Wipe()
        {
            Save(() => _values = new Values());
        }

        private string Fetch(Dictionary<string, string> values, string key)
        {
            lock (_lock)
            {
                return key != null && values.TryGetValue(key, out var value) ? value : null;
            }
        }

        private void Save(System.Action change)
        {
            lock (_lock)
            {
                change();
                using var file = new StreamWriter(_path, new FileStreamOptions
                {
                    Mode = FileMode.Create,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                file.Write(_values.ToJson());
            }
        }

        private class Values
        {
            public Dictionary<string, string[]> Credentials { get; set; } = new();
            public Dictionary<string, string> OidcRefreshTokens { get; set; } = new();
            public Dictionary<string, string> OnBoardingCookies { get; set; } = new();
            public Dictionary<string, string> CaCertificates { get; set; } = new();
            public Dictionary<string, string> NextCaCertificates { get; set; } = new();
            public Dictionary<string, string> ClientCertificates { get; set; } = new();
            public Dictionary<string, string> Profiles { get; set; } = new();
            public Dictionary<string, string> ProfileConfigurations { get; set; } = new();
        }
    }
}
