/*
 * Sits between the client's callers and the lower-level controller client, adding token,
 * certificate, secure-storage and device-claims bookkeeping around each request. Authentication
 * paths (UpdateClaimsTokenAsync and ValidateOnBoardingOtpAsync) finish in
 * HandlePostAuthenticationAsync. That method stores any on-boarding cookie, records the
 * authentication data in the token provider, and starts a device-claims update whose inputs are
 * cached for later scheduled runs. Authorization, VPN certificate, OTP, password and log-upload
 * calls all read the claims token currently held by the token provider. Several calls retry
 * exactly once after switching to the next stored CA certificate when the controller's certificate
 * is rejected as an invalid CA. OTP and password failures are turned into user-facing error
 * messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;


namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Implements the controller, remedy-action and certificate-fetcher interfaces in one object,
    /// so it can pass itself as the fetcher when the certificate provider retrieves a VPN
    /// certificate.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        /// <summary>
        /// Owned by this object and created in the constructor; connection setup, cleanup and reset
        /// are all delegated to it.
        /// </summary>
        private readonly ControllerCoreApi _coreApi;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;

        /// <summary>
        /// Cached by RunDeviceClaimsUpdateAsync so StartScheduledDeviceClaimUpdateAsync can replay
        /// the same claims; null until the first run.
        /// </summary>
        private List<OnDemandClaimContract>? _onDemandClaims;
        /// <summary>
        /// Cached alongside _onDemandClaims for scheduled replays; null until the first
        /// device-claims run.
        /// </summary>
        private List<DeviceScriptChecksumContract>? _deviceScriptChecksums;
        public bool IsInitialized => _coreApi.IsInitialized;

        /// <summary>
        /// Raised only when authorization returns no entitlement tokens but carries
        /// admin-controlled, forced profile settings.
        /// </summary>
        public event Func<ProfileSettingsContract, Task>? OnForceProfileSettingsAsync;

        /// <summary>
        /// The source-IP override and connection timeout go only to the core API; the other
        /// dependencies are kept for token, certificate and storage handling.
        /// </summary>
        public ControllerApi(ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, ICertificateProvider certificateProvider, ITokenProvider tokenProvider, Setup.Setup setup, IDeviceClaimsHandler deviceClaimsHandler, OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _setup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;

            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        /// <summary>
        /// Releases both the core API and the device-claims handler, so a full teardown needs only
        /// this one call.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        /// <summary>
        /// Uses the CA certificate currently held by the certificate provider, which may already be
        /// a migrated "next" certificate, rather than taking one as a parameter.
        /// </summary>
        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// The lists are stored before the update starts, so a later scheduled update reuses
        /// exactly these inputs even if this call fails.
        /// </summary>
        public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract>? onDemandClaims, List<DeviceScriptChecksumContract>? deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;

            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        /// <summary>
        /// The download lambda reads _tokenProvider.ClaimsToken when scripts are actually fetched,
        /// so it uses whatever claims token is current at that moment, not the one from the last
        /// authentication.
        /// </summary>
        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(
                _onDemandClaims,
                _deviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload)
            );
        }

        /// <summary>
        /// Looks up a stored on-boarding cookie for this CA, provider and device, authenticates,
        /// then runs the shared post-authentication steps. The provider's token is discarded only
        /// after all of that succeeds.
        /// </summary>
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            string caCert = _certificateProvider.CaCertificate;
            string? onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCert, provider, _systemInformationProvider.DeviceInfo);
            string? onBoardingCookie = null;
            // A null key skips the storage lookup, so the request is sent without a cookie.
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);

                // Print the status and clean-up unwanted forms.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            AuthenticationData authenticationResponse = _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);
            // The key may still be null here; HandlePostAuthenticationAsync then derives one from
            // the username in the returned claims token.
            PostAuthenticationResponse postAuthenticationResponse = await HandlePostAuthenticationAsync(authenticationResponse, onBoardingKey);
            // Not reached if authentication or post-processing throws, so the provider's token
            // survives a failed attempt.
            provider.DiscardToken(false);

            return postAuthenticationResponse;
        }

        /// <summary>
        /// Authorizes with both the claims token and the device-claims token. Results are stored
        /// and logged only when at least one entitlement token comes back; a zero-token response
        /// may instead carry forced profile settings.
        /// </summary>
        public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
        {
            Log.Info("Retrieving entitlement tokens.");

            AuthorizationData authorizationData = _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);
            // With zero tokens the token provider keeps its previous AuthorizationData.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
                // A sorted set merges and orders policy names across sites, for example site A {b,
                // a} and site B {a, c} log as "a, b, c".
                SortedSet<string> policies = [];
                foreach (SiteEntitlements siteEntitlements in authorizationData.SiteEntitlements)
                {
                    Log.Info(siteEntitlements.ToEntitlementLogString());
                    policies.UnionWith(siteEntitlements.Entitlements.SelectMany(entitlement => entitlement.PolicyNames).ToHashSet());
                }

                Log.Info($"Policies: {string.Join(", ", policies)}");

                if (authorizationData.RingfenceRules != null && authorizationData.RingfenceRules.Count > 0)
                {
                    Log.Info($"{authorizationData.RingfenceRules.Count} Ringfence Rules are received.");
                }

                string? proxyAutoConfig = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfig))
                {
                    // An empty string when persisting and "not" otherwise, spliced into the log
                    // sentence below.
                    string willItPersist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfig}' is received." + $" It will {willItPersist} persist.");
                }

                string? trustedNetworkCheck = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheck))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheck}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                // Stored only after all logging, and only in the non-empty-token branch.
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else if (authorizationData.ProfileSettings is { ControlledByAdmin: true, Force: true })
            {
                // Likely a Stop Policy.
                Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                // Awaits every subscriber through AsyncEvent before the method continues;
                // ConfigureAwait(false) lets the continuation run off the caller's context.
                await AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, authorizationData.ProfileSettings).ConfigureAwait(false);
            }

            // Runs whether or not entitlement tokens were returned, so a refreshed claims token is
            // kept even after an authorization failure.
            if (authorizationData.ClaimsToken != null)
            {
                // this claims token is mainly for updating the claims values but not for retrieving new entitlement tokens.
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// Returns false without contacting the controller when there is no claims token or no
        /// distinguished name, and marks the claims token expired so it gets renewed.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            string? distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(distinguishedName))
            {
                // Claims Token not available or invalid
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private bool RetrieveVpnCertificate()
        {
            // The null-forgiving operators rely on UpdateVpnCertificate having checked the
            // distinguished name first; calling this without that check can throw.
            string distinguishedName = _tokenProvider.ClaimsToken!.Info.DistinguishedName!;
            // The storage name combines the controller URL and the distinguished name, so
            // certificates are kept separately per controller and user.
            string storageName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, storageName);
        }

        /// <summary>
        /// Shared tail of both authentication paths. It saves any new on-boarding cookie, returns a
        /// password warning if present, publishes the authentication data and starts the
        /// device-claims update.
        /// </summary>
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string? onBoardingKey)
        {
            // When the caller had no key, the key is derived from the username in the newly issued
            // claims token instead of from the identity provider.
            onBoardingKey ??= ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, authenticationData.ClaimsToken.Info.Username, _systemInformationProvider.DeviceInfo);

            PostAuthenticationResponse result = new();
            // A cookie is stored only when the controller sent one and a key exists; otherwise it
            // is dropped without error.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                result.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," + $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," + $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");
            // Published before the device-claims update, so the token provider already holds the
            // new authentication when claims run.
            _tokenProvider.AuthenticationData = authenticationData;

            // The download lambda captures the claims token from this response rather than reading
            // the token provider, and RunDeviceClaimsUpdateAsync caches these lists for scheduled
            // updates.
            await RunDeviceClaimsUpdateAsync(
                authenticationData.OnDemandClaims,
                authenticationData.DeviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload)
            );

            return result;
        }

        /// <summary>
        /// Retries once after a successful CA migration; the retry is outside the catch, so a
        /// second failure propagates to the caller.
        /// </summary>
        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException ex)
            {
                // Rethrows unchanged when the failure is not about the CA, or when no next CA
                // certificate could be adopted.
                if (!ex.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }

                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
        }

        /// <summary>
        /// Returns false when no next CA certificate is stored for the controller host. Otherwise
        /// it switches the core API to that certificate, migrates profile fingerprints and
        /// on-boarding storage, then replaces the provider's CA and forces a VPN certificate
        /// update.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            ControllerUrl controllerUrl = _coreApi.ControllerUrl;
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");

            string? nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                // Clears any pending forced certificate update, since there is nothing to migrate
                // to.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                // No next-certificate found
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The connection is re-initialised first so the caller's retry uses the new CA even if
            // later storage steps change nothing.
            _coreApi.Initialize(controllerUrl, nextCaCertificate);
            Log.Info("Next CA certificate is in use. Migrating storage.");

            // Must run before CaCertificate is replaced, because it reads the old thumbprint from
            // the certificate provider.
            MigrateProfilesCaFingerprints(nextCaCertificate);

            // Also read from the provider before the assignment below; after it, old and new
            // prefixes would be identical.
            string oldOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string newOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, oldOnBoardingPrefix, newOnBoardingPrefix);

            // Replaced last, then a VPN certificate update is forced, presumably because the
            // existing one may be tied to the old CA.
            _certificateProvider.CaCertificate = nextCaCertificate;
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Reports success only when a non-null seed comes back. IO and HTTP failures are logged
        /// and give false; any other exception propagates. The password is sent only for credential
        /// providers and is null otherwise.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed? otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;
            try
            {
                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId, (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP seed initialization has failed. Reason: " + e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// The inner try retries once after CA migration. The outer handler for
        /// CertificateInvalidException comes first so those errors pass through unchanged instead
        /// of being turned into display messages.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                try
                {
                    return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
                }
                catch (CertificateInvalidException ex)
                {
                    if (!ex.InvalidCa || !MigrateNextCaCertificate())
                    {
                        throw;
                    }

                    return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
                }
            }
            catch (CertificateInvalidException)
            {
                throw;
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP seed initialization has failed. Reason: " + e.Message);
                // Connection failures show their own message to the user, while HTTP rejections
                // become a generic internal error.
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " + $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Returns null when the user cancelled the OTP dialog while the request was in flight; the
        /// on-boarding cookie is still saved. HTTP failures are sorted into login-expired, RADIUS
        /// re-initialisation, rethrown, or an OTP error message.
        /// </summary>
        public async Task<PostAuthenticationResponse?> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");
            try
            {
                // For push OTPs flagged to send the password, the credential password replaces the
                // typed OTP.
                if (seed is PushOtp { SendPassword: true } && identityProvider is CredentialProvider provider)
                {
                    otp = provider.Credentials.Password;
                }

                string? radiusState = (seed as RadiusChallenge)?.State;
                AuthenticationData authenticationResponse;
                try
                {
                    // Seeds without a timeout send 0.
                    authenticationResponse = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, radiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException ex)
                {
                    if (!ex.InvalidCa || !MigrateNextCaCertificate())
                    {
                        throw;
                    }

                    authenticationResponse = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, radiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                
                // Computed after any CA migration above, so the key uses the CA certificate now in
                // effect.
                string? onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, identityProvider, _systemInformationProvider.DeviceInfo);
                // On cancel, HandlePostAuthenticationAsync is skipped: no claims token is
                // published and no device-claims update starts.
                if (isCanceled() && onBoardingKey != null)
                {
                    // On-boarding succeeded but the user closed the OTP window, so discard the response but store the cookie
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP." + " Discarding the authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");
                PostAuthenticationResponse postAuthenticationResponse = await HandlePostAuthenticationAsync(authenticationResponse, onBoardingKey);

                identityProvider.DiscardToken(false);

                return postAuthenticationResponse;
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                string? extraMessage = null;
                // A 401 body is parsed for a failure type. "Login" means the first-factor
                // authentication expired, so the provider token is dropped and the caller must log
                // in again.
                if (e.StatusCode == 401)
                {
                    AuthenticationErrorContract errorContract = Serializer.ToObject<AuthenticationErrorContract>(e.Body);
                    if (errorContract.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");
                        identityProvider.DiscardToken(false);
                        throw new OnBoardingLoginException();
                    }

                    extraMessage = errorContract.Message;
                }

                string? radiusState = (seed as RadiusChallenge)?.State;
                // Needs a non-empty RADIUS state and status 401 or 500; for example a RADIUS
                // challenge answered with 500 asks the caller to restart the challenge.
                bool isRadiusReinitialize = !string.IsNullOrEmpty(radiusState) && e.StatusCode is 401 or 500;
                if (isRadiusReinitialize)
                {
                    throw new RadiusReinitializeException(e, extraMessage);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                // Only invalid-input statuses become an OTP error message; every other status is
                // rethrown as the original HttpException.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    throw;
                }

                string message = ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true);
                throw new ErrorMessageException(message, extraMessage);
            }
        }

        /// <summary>
        /// Not async, so errors are thrown directly to the caller rather than through the returned
        /// Task. On success the new claims token replaces the current one unless the user
        /// cancelled.
        /// </summary>
        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");
            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When the password is to be sent, credential providers supply their password and
            // other providers send the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider provider)
                {
                    info.Otp = provider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                ClaimsToken? claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                // Cancellation is checked only after the request returns, so the controller may
                // have accepted the OTP but the token is thrown away.
                if (isCanceled())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                    return Task.CompletedTask;
                }

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return Task.CompletedTask;
                }

                throw new ErrorMessageException(DisplayMessages.InternalError);

            }
            catch (IOException ioe)
            {
                Log.Error("Connection to controller during OTP authentication has failed. Reason: " + ioe.Message);
                throw new ErrorMessageException(ioe.Message);
            }
            catch (HttpException httpException)
            {
                string? extraMessage = null;
                if (httpException.StatusCode == 401)
                {
                    RestErrorContract errorResult = Serializer.ToObject<RestErrorContract>(httpException.Body);
                    extraMessage = errorResult.Message;
                }

                // Unlike the on-boarding path, any non-null state counts here, including an empty
                // one.
                bool radiusReinitialize = info.State != null && httpException.StatusCode is 401 or 500;
                if (radiusReinitialize)
                {
                    throw new RadiusReinitializeException(httpException, extraMessage);
                }

                Log.Error("Request to controller during OTP authentication has been rejected." + $" Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");

                // Every HTTP failure not needing RADIUS re-initialisation becomes an OTP error
                // message; the invalid-input flag picks its wording.
                bool isInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(httpException.StatusCode);
                string message = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isInvalidInput);
                throw new ErrorMessageException(message, extraMessage);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Never throws for HTTP, IO or claims-token failures; it returns false with an error
        /// message instead. It succeeds only when a non-null claims token is returned and stored.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage? errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                ClaimsToken? claimsToken = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }

                // Should never happen but lets handle it to be safe
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException httpException)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " + $"Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                string message = DisplayMessages.InternalError;
                // Invalid-input rejections are worded by credential type: a non-empty SAML token
                // takes priority, then signed data, then a plain password. Other statuses keep the
                // internal-error message.
                if (HttpResponseCode.IsHttpErrorInvalidInput(httpException.StatusCode))
                {
                    if (!String.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }
                errorMessage = new ErrorMessage(message);
            }
            catch (IOException ioe)
            {
                Log.Error("Connection to controller during Password authentication has failed. Reason: " + ioe.Message);
                errorMessage = new ErrorMessage(ioe.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        /// <summary>
        /// The zip file is deleted in the finally block whether or not the upload succeeds, so
        /// callers cannot reuse it afterwards.
        /// </summary>
        public async Task UploadLogsAsync(string id, string hostname, string zipPath)
        {
            try
            {
                await _coreApi.UploadLogsAsync(_tokenProvider.ClaimsToken, zipPath, id, hostname).ConfigureAwait(false);
            }
            finally
            {
                System.IO.File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Skips the migration when either certificate yields no thumbprint. Because the old value
        /// is read from the provider, this must run before CaCertificate is updated.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            string? nextCaCertificateThumbprint = nextCaCertificate?.GetSha256ThumbprintLower();
            string? oldCaCertificateThumbprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();

            if (nextCaCertificateThumbprint == null || oldCaCertificateThumbprint == null)
            {
                return;
            }

            _setup.MigrateProfilesCaFingerprints(oldCaCertificateThumbprint, nextCaCertificateThumbprint);
        }

        /// <summary>
        /// Signing, CA fetch, next-CA fetch and logout below pass straight through to the core API,
        /// adding the current claims token where the call needs one.
        /// </summary>
        public string SignVpnCertificate(string? rsaPublicKey)
        {
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string? GetNextCaCertificate()
        {
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }

        public void Logout()
        {
            _coreApi.Logout(_tokenProvider.ClaimsToken);
        }
    }
}
