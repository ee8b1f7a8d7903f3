using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Authentication with a certificate (or smart card) of the user. The proof sent to the controller is
    /// <see cref="SignedData"/>: a fresh challenge (UTF-8 "&lt;unix time&gt;:&lt;random guid&gt;") signed with SHA-256
    /// by the private key of the chosen <see cref="SecureCertificate"/> (RSA: PKCS#1 v1.5, ECDSA: IEEE P1363): its
    /// PKCS#12 file opened with the PIN as password, or the certificate with that thumbprint in the current user's "My" store.
    /// </summary>
    public class CertificateProvider : IdentityProvider
    {
        public const string ProviderType = "Certificate";

        private SignedData _signedData;

        [JsonIgnore]
        public override string Type => ProviderType;

        [JsonPropertyName("secureCertificate")]
        public SecureCertificate SecureCertificate { get; set; }

        [JsonPropertyName("certificatePriorities")]
        public List<CertificatePrioritiesContract> CertificatePriorities { get; set; }

        /// <summary>
        /// The proof for the next authentication. When a renewal PIN was given, it is created anew from it on first use.
        /// </summary>
        [JsonIgnore]
        public SignedData SignedData
        {
            get
            {
                if (RenewalPin != null)
                {
                    var pin = RenewalPin;
                    RenewalPin = null;
                    using (pin)
                    {
                        CreateSignedData(pin);
                    }
                }

                return _signedData;
            }
            set => _signedData = value;
        }

        [JsonIgnore]
        public SecureString RenewalPin { get; set; }

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            ControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectCertificateLoginHandler(actionCenter, appSettings, controllerLoginApi, this,
                settingsManager, secureStorage, loginData, this);
        }

        public override void DiscardToken(bool force)
        {
            _signedData = null;
        }

        public SmartCardProperties GetSmartCardProperties()
        {
            var smartCard = SecureCertificate?.Purpose == SecureCertificatePurpose.SmartCardReader;
            return new SmartCardProperties { PinRequired = smartCard, HardwarePin = false };
        }

        /// <exception cref="CryptographicException">no usable certificate or signing failed</exception>
        public SignedData CreateSignedData(SecureString pin)
        {
            if (SecureCertificate == null)
            {
                throw new CryptographicException("No authentication certificate selected.");
            }

            using var certificate = LoadCertificate(pin);
            var data = Encoding.UTF8.GetBytes($"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}:{Guid.NewGuid()}");
            byte[] signature;
            using (var rsa = certificate.GetRSAPrivateKey())
            using (var ecdsa = rsa == null ? certificate.GetECDsaPrivateKey() : null)
            {
                ApplyPin(rsa ?? (AsymmetricAlgorithm)ecdsa, pin);
                signature = rsa != null
                    ? rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    : ecdsa?.SignData(data, HashAlgorithmName.SHA256)
                      ?? throw new CryptographicException($"Authentication certificate '{SecureCertificate.Name}' has no usable private key.");
            }

            Log.Info($"Signed authentication data with {SecureCertificate}.");
            _signedData = new SignedData
            {
                Certificate = Convert.ToBase64String(certificate.RawData),
                Data = Convert.ToBase64String(data),
                Signature = Convert.ToBase64String(signature)
            };
            return _signedData;
        }

        /// <summary>The certificate with its key: from its PKCS#12 file (opened with the PIN), else from the "My" store.</summary>
        private X509Certificate2 LoadCertificate(SecureString pin)
        {
            var file = SecureCertificate.Pkcs12File;
            if (file != null && File.Exists(file))
            {
                try
                {
                    return X509CertificateLoader.LoadPkcs12FromFile(file, pin == null ? null : new System.Net.NetworkCredential(string.Empty, pin).Password);
                }
                catch (CryptographicException e)
                {
                    throw new CryptographicException(DisplayMessages.CertificatePinNotValid, e);
                }
            }

            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, SecureCertificate.Id, false);
            return file == null && found.Count > 0
                ? found[0]
                : throw new CryptographicException($"Authentication certificate '{SecureCertificate.Name}' was not found.");
        }

        private static void ApplyPin(AsymmetricAlgorithm key, SecureString pin)
        {
            if (pin == null || pin.Length == 0 || key is not (RSACng or ECDsaCng) || !System.OperatingSystem.IsWindows())
            {
                return;
            }

            var cngKey = key is RSACng rsaCng ? rsaCng.Key : ((ECDsaCng)key).Key;
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(pin);
            try
            {
                var bytes = Encoding.Unicode.GetBytes(Marshal.PtrToStringUni(pointer) + "\0");
                cngKey.SetProperty(new CngProperty("SmartCardPin", bytes, CngPropertyOptions.None));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
