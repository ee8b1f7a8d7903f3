using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        /// <summary>
        /// One round of the controller token loop: (re)initialize the API, move the token state forward
        /// (refresh or renew the claims token, fetch entitlement tokens), then VPN certificate, next CA and device claims.
        /// HTTP and I/O errors propagate to <see cref="ProcessAsync"/>, which logs them and retries with back-off.
        /// </summary>
        private async Task InternalProcessAsync(Time currentTime)
        {
            if (ShouldInitialize())
            {
                Log.Info($"Initializing controller API for '{_controllerUrl}'.");
                _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
            }

            if (_controllerApi.IsInitialized && _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                _controllerApi.MigrateNextCaCertificate();
            }

            UpdateTokenUpdateStatusFromValidity();

            switch (_tokenUpdateStatus)
            {
                case TokenUpdateStatus.StartTokenRenewal:
                    Log.Info("Claims token needs renewal with user interaction.");
                    await InitiateTokenRenewalAsync().ConfigureAwait(false);
                    break;

                case TokenUpdateStatus.RefreshClaimsToken when ShouldRefreshClaimsToken():
                    RefreshClaimsToken();
                    break;

                case TokenUpdateStatus.UpdateClaimsToken when ShouldUpdateClaimsToken():
                    await UpdateClaimsTokenAsync().ConfigureAwait(false);
                    break;
            }

            if (ShouldUpdateEntitlementToken())
            {
                await UpdateEntitlementTokensAsync().ConfigureAwait(false);
            }

            if (ShouldUpdateVpnCertificate())
            {
                _controllerApi.UpdateVpnCertificate();
            }

            if (ShouldCheckNextCaCertificate())
            {
                _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
                _checkNextCaCertificate = false;
            }

            if (ShouldUpdateDeviceClaims(currentTime))
            {
                _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
                await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
            }

            // A gateway's send-logs request (ControlChannelReceiver) left a log package: upload it.
            if (_controllerApi.IsInitialized && _tokenProvider.ClaimsToken != null && _tokenProvider.SendLogs is var (_, id, hostname, zipPath))
            {
                _tokenProvider.SendLogs = null;
                await _controllerApi.UploadLogsAsync(id, hostname, zipPath).ConfigureAwait(false);
            }
        }

        private void UpdateTokenUpdateStatusFromValidity()
        {
            if (_tokenUpdateStatus != TokenUpdateStatus.NoUpdate)
            {
                return;
            }

            switch (_tokenProvider.ClaimsTokenValidity)
            {
                case TokenValidity.NeedsRefresh:
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                    return;
                case TokenValidity.Expiring:
                case TokenValidity.Expired:
                    UpdateOrRenewClaimsToken();
                    return;
            }

            if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
        }

        private void RefreshClaimsToken()
        {
            Log.Info($"Refreshing claims token at '{_controllerUrl}'.");
            try
            {
                _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
            catch (HttpUnauthorizedException)
            {
                Log.Info("Claims token refresh was refused. Authenticating again.");
                UpdateOrRenewClaimsToken();
            }
        }

        private async Task UpdateClaimsTokenAsync()
        {
            Log.Info($"Updating claims token at '{_controllerUrl}'.");
            try
            {
                var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
                await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
                await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
                OnRefreshSelectedProfile?.Invoke();
            }
            catch (HttpPreconditionFailedException e)
            {
                var onBoardingError = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                if (onBoardingError?.OtpRequired == true)
                {
                    await HandleLoginMfaAsync(onBoardingError).ConfigureAwait(false);
                    return;
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {onBoardingError?.Message}");
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.OnBoardingFailedError, 0));
            }
            catch (HttpSeeOtherException)
            {
                Log.Info("Identity provider requires a browser to authenticate again.");
                _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
            }
            catch (HttpUnauthorizedException)
            {
                Log.Info("Authentication was refused. Asking the user to authenticate again.");
                _identityProvider.DiscardToken(true);
                _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                // A renewal request that is open keeps asking, with the refusal.
                await _userActionLifeCycleLogic.TokenRenewalResultAsync(new ErrorMessage(DisplayMessages.InvalidPassword)).ConfigureAwait(false);
            }
            catch (CryptographicException e)
            {
                // e.g. a wrong PIN given to the certificate renewal: the user is asked again
                Log.Warn($"Signing for the claims token failed: {e.Message}");
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
                await _userActionLifeCycleLogic.TokenRenewalResultAsync(new ErrorMessage(e.Message)).ConfigureAwait(false);
            }
        }

        private async Task UpdateEntitlementTokensAsync()
        {
            try
            {
                var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                if (authorizationData.Tokens.Count == 0)
                {
                    Log.Info($"No entitlement token received from '{_controllerUrl}'. Logging out.");
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken, 0));
                    return;
                }

                _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            }
            catch (HttpLicenseException e)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'. Logging out.");
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LicenseError, e.StatusCode));
            }
        }
    }
}
