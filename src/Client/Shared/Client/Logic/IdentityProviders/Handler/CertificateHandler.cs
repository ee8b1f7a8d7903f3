using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Extensions;
using System.Security.Cryptography;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Certificate authentication: a new proof is signed locally, with the smart-card PIN when one is needed.
    /// </summary>
    public class CertificateHandler(CertificateProvider provider, bool isRemedy) : ProviderHandler(provider, isRemedy)
    {
        private CertificateProvider CertificateProvider => (CertificateProvider)Provider;

        // A cached PIN (PIN caching on) is used instead of asking again (CreateSignedDataWithCachedPin, RenewTokenAsync).
        private bool PinRequired
        {
            get
            {
                using var cachedPin = CertificateProvider.SecureCertificate?.FetchCertificatePin();
                return cachedPin == null && CertificateProvider.GetSmartCardProperties().PinRequired;
            }
        }

        public override RenewUserAction CreateRenewAction()
        {
            return PinRequired
                ? new RenewCertificatePinAction(Provider.Name)
                : new RenewCertificateAction(Provider.Name);
        }

        public override UserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties, string groupId)
        {
            if (PinRequired)
            {
                return new EnterPasswordCertificatePinAction(actionIdentifier, message, remedyProperties,
                    pin => CertificateProvider.CreateSignedData(pin?.ToSecureString()), groupId);
            }

            return new EnterPasswordCertificateAction(actionIdentifier, message, remedyProperties,
                CreateSignedDataWithCachedPin, groupId);
        }

        private Components.Controller.Contracts.SignedData CreateSignedDataWithCachedPin()
        {
            var cachedPin = CertificateProvider.SecureCertificate?.FetchCertificatePin();
            try
            {
                return CertificateProvider.CreateSignedData(cachedPin);
            }
            catch (CryptographicException e) when (cachedPin != null)
            {
                CertificateProvider.SecureCertificate.RemoveCertificatePin();
                throw new CryptographicCachedPinException(e.Message);
            }
            finally
            {
                cachedPin?.Dispose();
            }
        }

        public override async Task<bool> RenewTokenAsync(Func<Task> onTokenReceivedAsync, Guid? liveAppInstance = null,
            bool switchUser = false, bool autoLogin = false)
        {
            CreateSignedDataWithCachedPin();
            await onTokenReceivedAsync().ConfigureAwait(false);
            return true;
        }
    }
}
