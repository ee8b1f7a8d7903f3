/*
 * Runs login with an authentication certificate. It lists certificates from secure storage,
 * ordered by a priority list fetched with the provider details, and preselects one.
 * HandleInputAsync then handles each round of input in turn: refresh, certificate choice, an
 * optional PIN prompt, creating signed data through the certificate provider, and LoginAsync.
 * Every failure path updates the action and calls RequestNewInputAsync. Success stores settings,
 * disposes the PIN and finishes in the LoggingIn or OnBoardingOtp state. The priority and
 * certificate fields and the provider's SecureCertificate and SignedData carry state between the
 * two entry methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCertificateLoginHandler(IActionCenter actionCenter, Client.App.AppSettings appSettings, Controller.Interfaces.IControllerLoginApi loginApi, CertificateProvider provider, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData, CertificateProvider certificateProvider) : ConnectLoginHandler<CertificateLoginAction>(actionCenter, appSettings, loginApi, loginData, new CertificateAuthenticationDisplayMessages())
    {
        private readonly CertificateProvider _provider = provider;
        private readonly ISettingsManager _settingsManager = settingsManager;
        private readonly ISecureStorage _secureStorage = secureStorage;
        private readonly CertificateProvider _certificateProvider = certificateProvider;

        /// <summary>
        /// Starts from the provider's priorities and may be null; DefaultActionDataAsync fetches
        /// them only when it is still null, while a refresh always refetches.
        /// </summary>
        private List<CertificatePrioritiesContract> _certificatePriorities = certificateProvider.CertificatePriorities;
        /// <summary>
        /// The list last loaded from storage; service-mode matching in HandleInputAsync reads this
        /// list rather than the action's copy.
        /// </summary>
        private List<SecureCertificate> _certificates = [];

        /// <summary>
        /// In service mode auto-login is always allowed; otherwise the caller's flag and the
        /// AutoSaml setting must both be true.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            if (_settingsManager.IsService)
            {
                return true;
            }

            return allowAutoLogin && AppSettings.AutoSaml;
        }

        protected override Task HandleCancelAsync(CertificateLoginAction action) => Task.CompletedTask;

        protected override async Task DefaultActionDataAsync(CertificateLoginAction action)
        {
            _certificatePriorities ??= await GetCertificatePrioritiesAsync().ConfigureAwait(false);

            // On a storage error only the error is shown: Certificates and SelectedCertificate are
            // left unset.
            _certificates = GetCertificates(out var errorMessage);
            if (errorMessage != null)
            {
                action.ErrorMessage = errorMessage;
                return;
            }
            action.Certificates = _certificates;

            // Restores the earlier choice by Id; when nothing matches, the certificate provider's
            // selection is cleared to null as well.
            var selectedCert = _certificates.Find(cert => cert.Id == _provider.SecureCertificate?.Id);
            action.SelectedCertificate = selectedCert;
            _certificateProvider.SecureCertificate = selectedCert;

            // With PIN caching on, any PIN stored for the restored certificate is preloaded into
            // the action.
            if (_settingsManager.PinCaching)
            {
                action.UsePinCaching = true;
                action.Pin = _certificateProvider.SecureCertificate?.FetchCertificatePin();
            }

            // The default is applied to the action only, not to the certificate provider.
            if (selectedCert == null)
            {
                action.SelectedCertificate = FindDefaultCertificate(_certificates);
            }
        }

        /// <summary>
        /// Fallback order is first the certificate picked by the priority list, then the first
        /// smart card reader certificate, then the first in the list; an empty list yields null.
        /// </summary>
        private SecureCertificate FindDefaultCertificate(List<SecureCertificate> secureCertificates)
        {
            return secureCertificates.GetFirstPrioritizedCertificate(_certificatePriorities)
                   ?? secureCertificates.Find(cert => cert.Purpose == SecureCertificatePurpose.SmartCardReader)
                   ?? secureCertificates.FirstOrDefault();
        }

        protected override async Task HandleInputAsync(CertificateLoginAction action)
        {
            // A refresh reloads priorities and certificates, keeps the selection if its Id still
            // exists, and asks for input again without trying to log in; load errors are dropped
            // here.
            if (action.Refresh)
            {
                action.Refresh = false;
                _certificatePriorities = await GetCertificatePrioritiesAsync().ConfigureAwait(false);
                _certificates = GetCertificates(out _);
                if (!_certificates.Exists(cert => action.SelectedCertificate?.Id == cert.Id))
                {
                    action.SelectedCertificate = FindDefaultCertificate(_certificates);
                }
                action.Certificates = _certificates;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // A service takes the certificate whose name matches the configured one, ignoring case
            // under the current culture. For example, two certificates named "auth" and "AUTH"
            // both match, and the priority list decides between them. With no configured name the
            // provider's current certificate is kept.
            if (_settingsManager.IsService)
            {
                var preferredCertificate = _settingsManager.PreferredAuthenticationCertificateName;
                if (!string.IsNullOrEmpty(preferredCertificate))
                {
                    var matchingCerts = _certificates
                        .Where(cert => string.Equals(cert.Name, preferredCertificate, StringComparison.CurrentCultureIgnoreCase))
                        .ToList();

                    _provider.SecureCertificate = matchingCerts.GetFirstPrioritizedCertificate(_certificatePriorities) ?? matchingCerts.FirstOrDefault();
                }
            }
            else
            {
                _provider.SecureCertificate = action.SelectedCertificate;
            }

            // Reached when nothing is selected or no certificate has the configured name.
            if (_provider.SecureCertificate == null)
            {
                Log.Info("No authentication certificate found.");
                action.Pin = null;
                action.ErrorMessage = new ErrorMessage("No authentication certificate found.");
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            if (action.CleanPin)
            {
                _certificateProvider.SecureCertificate?.RemoveCertificatePin();
            }

            // With caching off, ShowPinUi is reset, so a stale PIN dialog flag from an earlier
            // round is dropped.
            action.UsePinCaching = _settingsManager.PinCaching;
            if (!action.UsePinCaching && action.ShowPinUi)
            {
                action.ShowPinUi = false;
            }

            // Reading the card can throw CryptographicException; it is shown as an error and the
            // PIN is cleared.
            SmartCardProperties smartCardProperties;
            try
            {
                smartCardProperties = _certificateProvider.GetSmartCardProperties();
            }
            catch (CryptographicException e)
            {
                Log.Error($"Error while getting smartcard properties. {e.Message}");
                Log.Debug(e.ToString());
                action.Pin = null;
                action.ErrorMessage = new ErrorMessage(e.Message);
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // The PIN prompt steps run only when caching is on or the card reports no hardware
            // PIN. Otherwise signing proceeds with whatever PIN the action holds.
            if (action.UsePinCaching || !smartCardProperties.HardwarePin)
            {
                var pinRequired = smartCardProperties.PinRequired;
                // Cancelling the dialog clears the PIN and all dialog flags and waits for new
                // input.
                if (action.CancelPinUi)
                {
                    action.Pin = null;
                    action.ShowPinUi = false;
                    action.CancelPinUi = false;
                    await RequestNewInputAsync(action).ConfigureAwait(false);
                    return;
                }
                // The first time a required PIN is missing, the dialog is opened and the handler
                // returns. When ShowPinUi is already set, control falls through to signing.
                if (pinRequired && action.Pin == null)
                {
                    if (!action.CancelPinUi && !action.ShowPinUi)
                    {
                        action.ShowPinUi = true;
                        await RequestNewInputAsync(action).ConfigureAwait(false);
                        return;
                    }
                }
            }

            // Cleared first so the null check after signing sees only what this call produced.
            _certificateProvider.SignedData = null;
            try
            {
                _certificateProvider.CreateSignedData(action.Pin);
            }
            catch (CryptographicException e)
            {
                Log.Warn($"Failed to sign data using certificate: {e.Message}");
                Log.Debug(e.ToString());
                // A signing failure removes the stored PIN, so a wrong cached PIN is not reused.
                CleanSettings();
                action.ErrorMessage = new ErrorMessage(e.Message);
                action.Pin = null;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // No exception but no signed data: the user is asked again with the PIN cleared and no
            // new error message.
            if (_certificateProvider.SignedData == null)
            {
                action.Pin = null;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            ErrorMessage errorMessage;
            try
            {
                await LoginAsync();
                _certificateProvider.SignedData = null;

                // StoreSettings runs before CleanUpAsync because CleanUpAsync disposes the PIN
                // that StoreSettings may cache.
                StoreSettings(action);
                await CleanUpAsync(action).ConfigureAwait(false);
                await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
                return;
            }
            catch (OnBoardingOtpException e)
            {
                // The server wants OTP onboarding. Settings are kept and the seed is initialized
                // before finishing in the OnBoardingOtp state. A seed error falls through to the
                // shared error path.
                StoreSettings(action);
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                AppSettings.Setup.UpdateIdentityProvider(_provider);

                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();

                    await CleanUpAsync(action).ConfigureAwait(false);
                    await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                    return;
                }
                catch (ErrorMessageException otpError)
                {
                    errorMessage = otpError.ErrorMessage;
                }
            }
            catch (IOErrorMessageException e)
            {
                // During auto-login the error is pushed to the UI, passing true as the extra
                // argument, and then rethrown so the caller sees the failure. Otherwise it is
                // handled like any other error message.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = e.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    await RequestNewInputAsync(action, true).ConfigureAwait(false);
                    throw;
                }
                errorMessage = e.ErrorMessage;
            }
            catch (ErrorMessageException e)
            {
                errorMessage = e.ErrorMessage;
            }

            // Shared failure path: drops the signed data and the PIN, shows the error and waits
            // for new input.
            _certificateProvider.SignedData = null;
            action.Pin = null;
            action.ErrorMessage = errorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }

        /// <summary>
        /// Any failure, a null contract or null priorities all give an empty list, so sorting and
        /// default selection still work without priorities.
        /// </summary>
        private async Task<List<CertificatePrioritiesContract>> GetCertificatePrioritiesAsync()
        {
            try
            {
                var contract = await FetchProviderDetailsAsync().ConfigureAwait(false);
                return contract?.CertificatePriorities ?? [];
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to download additional certificate provider details: '{e.Message}'");
            }
            return [];
        }

        /// <summary>
        /// The returned list is never null. On the three handled exceptions it is empty and error
        /// is set; other exceptions propagate.
        /// </summary>
        private List<SecureCertificate> GetCertificates(out ErrorMessage error)
        {
            error = null;
            var certificates = new List<SecureCertificate>();
            try
            {
                // Sorted by the current priorities, so GetCertificatePrioritiesAsync must run
                // first for the order to apply.
                certificates = _secureStorage.FetchAuthenticationCertificates().SortCertificates(_certificatePriorities);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Failed to get the list of certificates. {e.Message}");
                Log.Debug(e.ToString());
                error = new ErrorMessage(e.Message);
                return certificates;
            }
            catch (DllNotFoundException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateLibraryError);
                return certificates;
            }
            catch (NotImplementedException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateNotSupported);
                return certificates;
            }
            return certificates;
        }

        private void StoreSettings(CertificateLoginAction action)
        {
            AppSettings.Setup.UpdateIdentityProvider(_provider);
            // A PIN is cached only when caching is on and one was actually entered.
            if (action.UsePinCaching && action.Pin != null)
            {
                _certificateProvider.SecureCertificate.StoreCertificatePin(action.Pin);
            }
        }

        /// <summary>
        /// Disposes the PIN held by the action; the action's reference to it is not cleared here.
        /// </summary>
        protected override Task CleanUpAsync(CertificateLoginAction action)
        {
            action.Pin?.Dispose();
            return Task.CompletedTask;
        }

        private void CleanSettings()
        {
            _certificateProvider.SecureCertificate.RemoveCertificatePin();
        }

        /// <summary>
        /// Left empty so error messages stay on the action across input rounds.
        /// </summary>
        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
            // do not remove error message
        }
    }
}
