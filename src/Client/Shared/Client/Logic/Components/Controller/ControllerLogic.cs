/*
 * Drives periodic controller work and the state of claims-token renewal. ProcessAsync is called
 * with the current time and runs InternalProcessAsync only when the increasing retry timer has
 * elapsed; it restarts the timer before each attempt and resets it only on success. Its catch
 * blocks log and swallow most transport errors, toggle between the current and next CA on
 * certificate failures, and convert a 406 into an API-version exception. The private
 * TokenUpdateStatus field is moved by the renewal, MFA and new-token callbacks and is read by the
 * Should* predicates, which also check API initialization and token validity. DisposeAsync logs
 * out with a three-second limit and then always cleans up the API.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using HttpException = Shared.Http.Exceptions.HttpException;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        private readonly Client.Logic.Components.Controller.Types.ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        /// <summary>
        /// This is not readonly because InitializeProviderHandler creates it lazily on first use.
        /// </summary>
        private ProviderHandler _providerHandler;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly RetryTimer _controllerRetryTimer;
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        private readonly ControllerApi _controllerApi;
        private readonly ISiteStatusProvider _siteStatusProvider;

        public ControllerLogic(
            Client.Logic.Components.Controller.Types.ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider,
            int updateDeviceClaimsFrequencySeconds)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;

            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // The constructor overwrites whatever validity the shared token provider held, marking
            // both token kinds Valid.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

            // The bounds 1.0 and 60.0 configure the controller retry timer, which ProcessAsync
            // restarts before each attempt and resets after a success.
            _controllerRetryTimer = new RetryTimerIncreasing(1.0f, 60.0f, RetryTimer.Behavior.Inactive);
            // The period comes from the constructor argument; ShouldUpdateDeviceClaims polls it,
            // and ResetDeviceClaimUpdateTimer resets it.
            _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds);

            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// The transitions shown are: UpdateOrRenewClaimsToken sets StartTokenRenewal or
        /// UpdateClaimsToken; InitiateTokenRenewalAsync sets TokenRenewalOngoing, and its callback
        /// sets UpdateClaimsToken; MFA sets WaitingForMfa, and MFA expiry returns to
        /// UpdateClaimsToken; a new claims token sets UpdateEntitlement.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
            WaitingForMfa
        }

        public event LogoutDelegate OnLogout;
        public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
        public event Func<Task> OnCollectiveFailoverTriggeredAsync;
        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;

        /// <summary>
        /// This is set back to true by HandleNewClaimsTokenAsync and read by
        /// ShouldCheckNextCaCertificate.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        public async Task DisposeAsync()
        {
            try
            {
                Log.Info("Logging out from controller.");
                // Logout runs on the thread pool; WaitAsync throws TimeoutException after three
                // seconds but does not cancel the running task.
                await Task.Run(() => _controllerApi.Logout())
                    .WaitAsync(TimeSpan.FromSeconds(3))
                    .ConfigureAwait(false);
                Log.Debug("Logout successful.");
            }
            catch (TimeoutException)
            {
                Log.Info($"Logout timed out after 3 seconds.");
            }
            catch (Exception e)
            {
                Log.Info($"Logout failed. Reason: {e.Message}");
            }

            Log.Debug("Cleaning up controller API.");
            // Both catches swallow their exceptions, so cleanup runs whether logout succeeded,
            // failed or timed out.
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer()
        {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            _controllerRetryTimer.Reset();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            if (!_controllerRetryTimer.HasTimedOut(currentTime)) return;

            try
            {
                // The timer is restarted before the work, so a failed attempt leaves it running
                // and the next tick waits for it to elapse again.
                _controllerRetryTimer.RestartTimer(currentTime);
                await InternalProcessAsync(currentTime);

                // The reset is reached only when InternalProcessAsync completes without throwing.
                _controllerRetryTimer.Reset();
            }
            catch (CertificateInvalidException e) when (e.InvalidCa)
            {
                // Repeated invalid-CA failures alternate the mode: NextCaCert falls back to
                // NoUpdate, and any other mode switches to NextCaCert.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException e)
            {
                // Unlike the logged cases below, a 406 leaves ProcessAsync as an
                // ApiVersionIncompatibleException.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOErrorMessageException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (HttpInternalServerError e)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
            }
        }

        private void InitializeProviderHandler()
        {
            // The ??= operator creates the handler only on the first call and reuses it
            // afterwards.
            _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
        }

        private void UpdateOrRenewClaimsToken()
        {
            // A provider that requires UI action starts a renewal flow, while any other provider
            // goes straight to a claims-token update.
            _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
            // A null renewal result is reported before the MFA prompt is queued.
            await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);

            // The callbacks route the outcome: success goes to HandleNewClaimsTokenAsync, expiry
            // resets the status to UpdateClaimsToken, failure logs out with an internal error, and
            // failover raises the collective-failover event.
            await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage, HandleNewClaimsTokenAsync, HandleAuthenticationForMfaExpired, 
                () =>
                {
                    OnLogout?.Invoke(false, new Ui.Types.ErrorMessage(DisplayMessages.InternalError, 0));
                },
                async () => await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false)));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
        {
            if (authResponse.PasswordWarning == null)
            {
                // With no password warning in the reply, any pending password-expiration requests
                // are removed.
                await _userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
            }
            else
            {
                await _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).ConfigureAwait(false);
            }

            // The next step is an entitlement update, and the next CA certificate is checked again
            // for the new token.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        /// <summary>
        /// Initialization needs an uninitialized API, a controller URL and a CA certificate, all at
        /// once.
        /// </summary>
        private bool ShouldInitialize()
            => !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;

        private bool ShouldRefreshClaimsToken()
        {
            if (!_controllerApi.IsInitialized || _identityProvider == null)
                return false;

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            if (!_controllerApi.IsInitialized || _identityProvider == null)
                return false;

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // Entitlement updates require a Valid claims token, a stricter rule than the
            // not-Expired checks used elsewhere.
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
                return false;

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa()
        {
            switch (_tokenUpdateStatus)
            {
                case TokenUpdateStatus.TokenRenewalOngoing:
                case TokenUpdateStatus.WaitingForMfa:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A VPN certificate is requested when it is missing or a forced update is pending, the
        /// claims token exists and has not expired, and no renewal or MFA is in progress.
        /// </summary>
        private bool ShouldUpdateVpnCertificate()
            => _controllerApi.IsInitialized &&
                (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
                _tokenProvider.ClaimsToken != null &&
                _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                !TokenRenewalOngoingOrWaitingForMfa();

        private bool ShouldCheckNextCaCertificate() => _controllerApi.IsInitialized && _tokenProvider.ClaimsToken != null && _checkNextCaCertificate;

        /// <summary>
        /// Unlike the other predicates, this one does not check API initialization; it is gated by
        /// site suspension, token expiry and its own timer.
        /// </summary>
        private bool ShouldUpdateDeviceClaims(Time time) => !_siteStatusProvider.Suspended && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired && _updateDeviceClaimsRetryTimer.HasTimedOut(time);

        public void ResetDeviceClaimUpdateTimer()
        {
            _updateDeviceClaimsRetryTimer.Reset();
        }
        
        private async Task InitiateTokenRenewalAsync()
        {
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            // The consumable's callback moves the status to UpdateClaimsToken once renewal
            // finishes.
            await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
        }
    }
}
