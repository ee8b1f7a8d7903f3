/*
 * Manages the client's connection and login to a controller: it pins the controller's CA
 * certificate, resolves the identity provider, and then runs the token sequence of claims token,
 * entitlement tokens and VPN certificate. InitializeController must run first because it stores
 * the controller URL and provider that the later login calls check through IsOperationValid.
 * Lower-level failures from ControllerApi are turned into ErrorMessageException or
 * IOErrorMessageException carrying a display message. Many connection and protocol failures also
 * raise OnCollectiveFailoverTriggeredAsync before rethrowing. CleanUp, also reached through
 * Dispose, clears tokens and state so that initialization must run again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility;
using Shared.Utility.Json;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

public class ControllerLoginApi : IControllerLoginApi, IDisposable
{
    #region Events

    /// <summary>
    /// Raised through AsyncEvent.InvokeAsync on connection, HTTP, certificate, version, argument
    /// and parsing failures during login, always before the mapped exception is thrown. It is not
    /// raised for unauthorized, entitlement-less or claims-token failures.
    /// </summary>
    public event Func<Task> OnCollectiveFailoverTriggeredAsync;

    #endregion

    #region Private Properties

    private IControllerApi ControllerApi { get; }
    private ICertificateProvider CertificateProvider { get; }
    private ISecureStorage SecureStorage { get; }
    private ITokenProvider TokenProvider { get; }

    /// <summary>
    /// Passed unchanged to CertificateProvider.RetrieveCaCertificate when a new controller is set.
    /// </summary>
    private bool RequireCaCertificateInSystemStorage { get; }

    #endregion

    #region Private Fields

    /// <summary>
    /// Set by SetNewController and cleared by CleanUp. While it is null, IsOperationValid throws
    /// and the desktop DNS check returns false.
    /// </summary>
    private ControllerUrl _controllerUrl;
    /// <summary>
    /// Set by InitializeController after a successful provider lookup and overwritten by LoginAsync
    /// from the login data.
    /// </summary>
    private IdentityProviders.IdentityProvider _identityProvider;

    /// <summary>
    /// Fixed at two seconds in the constructor. It bounds both the DnsClient query and the native
    /// resolver's cancellation.
    /// </summary>
    private readonly TimeSpan _dnsResponseTimeout;

    #endregion

    #region Constructor

    public ControllerLoginApi(
        IControllerApi controllerApi,
        ICertificateProvider certificateProvider,
        ISecureStorage secureStorage,
        ITokenProvider tokenProvider,
        bool requireCaCertificateInSystemStorage)
    {
        ControllerApi = controllerApi;
        CertificateProvider = certificateProvider;
        SecureStorage = secureStorage;
        TokenProvider = tokenProvider;
        RequireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
        _dnsResponseTimeout = TimeSpan.FromSeconds(2);
    }

    #endregion

    #region Interface Methods

    #region Private

    /// <summary>
    /// Clears the claims token and authorization data on the token provider and the certificate
    /// provider's login tokens. It is used on every handled failure path of LoginAsync and by
    /// CleanUp.
    /// </summary>
    private void CleanLoginTokens()
    {
        TokenProvider.ClaimsToken = null;
        TokenProvider.AuthorizationData = null;
        CertificateProvider.CleanLoginTokens();
    }

    /// <summary>
    /// Guard for the login steps. Without arguments it only requires a controller URL; with
    /// checkAll it also requires an identity provider. Either missing value throws
    /// InvalidOperationException after logging.
    /// </summary>
    private void IsOperationValid(bool checkAll = false)
    {
        if (_controllerUrl == null)
        {
            Log.Error("Login called without Controller URL.");
            throw new InvalidOperationException();
        }

        if (!checkAll)
            return;

        if (_identityProvider == null)
        {
            Log.Error("Login called without Identity Provider.");
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// True only when a URL and a provider are stored and ControllerApi reports itself initialized,
    /// so it turns false after CleanUp.
    /// </summary>
    public bool IsControllerInitialized()
    {
        return _controllerUrl != null
               && _identityProvider != null
               && ControllerApi.IsInitialized;
    }

    /// <summary>
    /// Pins the controller's CA. If SetNewController returned a certificate, its lowercase SHA-256
    /// thumbprint must match either the current or the next fingerprint the caller supplies.
    /// Example: caFingerprint A and nextCaFingerprint B with a controller certificate hashing to B
    /// succeeds and returns B in newCertificateFingerprint, while a hash C throws
    /// InvalidCertificateError. When no new certificate comes back, no comparison is made. The
    /// controller URL is already stored even if this method throws later.
    /// </summary>
    public void InitializeController(ControllerUrl controllerUrl,
        string caFingerprint,
        string identityProviderName,
        string nextCaFingerprint,
        out IdentityProviders.IdentityProvider identityProvider,
        out string newCertificate, out string newCertificateFingerprint)
    {
        newCertificateFingerprint = null;
        SetNewController(controllerUrl, out newCertificate);
        if (!string.IsNullOrEmpty(newCertificate))
        {
            if (string.IsNullOrEmpty(caFingerprint))
            {
                Log.Warn("No certificate found for the controller. Maybe it's removed " +
                    "from keychain or the keychain is not functional.");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            // An empty caFingerprint was rejected above, so a certificate can never be accepted
            // without a value to compare against.
            string caFingerprintOnController = newCertificate.GetSha256ThumbprintLower();
            if (!CheckFingerprints(caFingerprintOnController, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
            {
                // CheckFingerprints leaves nextCaFingerprint in its out value even when it returns
                // false, so the caller must not receive that unverified value.
                newCertificateFingerprint = null;
                Log.Warn("CA fingerprint does not match the one " +
                         "from the URL. " +
                         $"URL: {caFingerprint}, Controller: {caFingerprintOnController}\n" +
                         $"Full Certificate: {newCertificate}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            Log.Info("CA fingerprint verified.");
        }

        identityProvider = FetchIdentityProvider(identityProviderName);
        Log.Info($"Identity Provider {identityProviderName} found.");

        // Stored only after the lookup succeeded, so a failed lookup leaves any previous provider
        // in place.
        _identityProvider = identityProvider;
    }

    /// <summary>
    /// Compares case-insensitively, first against the current fingerprint and then against the next
    /// one. A null or empty next fingerprint can only match the current one. The out value is the
    /// next fingerprint whenever the first comparison fails, whether or not the method returns
    /// true.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string nextCaFingerprint,
        out string matchingFingerprint)
    {
        if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
        {
            matchingFingerprint = caFingerprint;
            return true;
        }

        matchingFingerprint = nextCaFingerprint;
        return !string.IsNullOrEmpty(nextCaFingerprint)
               && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Stores the URL first, then retrieves the CA certificate and initializes ControllerApi with
    /// it. If retrieval returned null, the provider's existing CaCertificate is used instead. Every
    /// handled failure becomes an ErrorMessageException or IOErrorMessageException with a display
    /// message.
    /// </summary>
    private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
    {
        _controllerUrl = controllerUrl;
        Log.Debug($"HostInfo '{controllerUrl}'");

        try
        {
            newCertificate = CertificateProvider.RetrieveCaCertificate(controllerUrl, ControllerApi,
                SecureStorage, RequireCaCertificateInSystemStorage);
            try
            {
                // On an invalid-CA rejection, one switch to the next CA certificate is attempted.
                // If it succeeds, setup continues with newCertificate null, so the caller skips
                // its fingerprint check. Any other certificate failure, or a failed migration,
                // ends with InvalidCertificateError.
                ControllerApi.Initialize(controllerUrl, newCertificate ?? CertificateProvider.CaCertificate);
            }
            catch (CertificateInvalidException e)
            {
                newCertificate = null;
                if (!e.InvalidCa || !ControllerApi.MigrateNextCaCertificate())
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            newCertificate = null;
            Log.Error($"Incompatible API version with controller '{controllerUrl}'. " +
                      $"Details: {e.Message}]");
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. " +
                      $"Details: {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        catch (HttpException e)
        {
            // Status codes below 500, such as 404, are read as the host not being a controller.
            // Codes of 500 and above, such as 503, are reported as an internal error.
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval" +
                          $" has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException e)
        {
            Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
            throw new IOErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Maps a null lookup result to InvalidIdentityProvider and HTTP failures with the same
    /// below-500 / 500-and-above split used in SetNewController. Other exceptions, such as
    /// IOException, pass through unchanged.
    /// </summary>
    private IdentityProviders.IdentityProvider FetchIdentityProvider(string identityProviderName)
    {
        try
        {
            ProviderNameObject provider = ControllerApi.FetchIdentityProviderByName(identityProviderName);
            if (provider == null)
            {
                Log.Info($"Identity Provider {identityProviderName} could not be found.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            return IdentityProviders.IdentityProvider.CreateDefaultProviderFromContract(provider);
        }
        catch (HttpException e)
        {
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval" +
                          $" has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Only the URL is checked up front. The provider is then taken from loginData, and that is
    /// what lets the later checkAll guards pass. The three token steps run in a fixed order: claims
    /// token, then entitlements, then VPN certificate. Each handled failure clears all login tokens
    /// so that no partial token set survives.
    /// </summary>
    public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
        IsOperationValid();
        _identityProvider = loginData.IdentityProvider;

        Log.Info($"Logging in using '{_identityProvider.Name}'.");
        try
        {
            await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);
            Log.Debug("Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ErrorMessageException)
        {
            Log.Debug("Failed to login.");
            CleanLoginTokens();
            throw;
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. " +
                      $"Details: {e.Message}]");
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (OnBoardingOtpException)
        {
            Log.Info("Two factor authentication required for on-boarding.");
            CleanLoginTokens();
            throw;
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. " +
                      $"Reason: {e.Message}");
            CleanLoginTokens();
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Continues a login that stopped with OnBoardingOtpException. It validates the OTP against the
    /// stored provider and seed, then runs the same entitlement and VPN steps as LoginAsync. Both
    /// the URL and the provider must already be set. Failures here do not call CleanLoginTokens.
    /// </summary>
    public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
    {
        IsOperationValid(true);

        try
        {
            PostAuthenticationResponse response = await ControllerApi
                .ValidateOnBoardingOtpAsync(_identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled)
                .ConfigureAwait(false);
            // The null-conditional allows a null response; in that case no password warning is
            // added.
            AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);
            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);
            Log.Debug("Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // For SAML providers the NoEntitlementException itself propagates, while other
            // providers get the NoEntitlementToken display message.
            if (loginData.IdentityProvider is IdentityProviders.SamlProvider)
                throw;

            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. " +
                      $"Details: {e.Message}]");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. " +
                      $"Reason: {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException)
        {
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException argumentException)
        {
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator
                                            + " (" + argumentException.Message + ")");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Looks up a provider by name without requiring initialization guards. The lookup runs
    /// synchronously inside the async method. After an invalid-CA rejection and a successful
    /// migration to the next CA, it retries exactly once; a certificate failure on that retry is
    /// not caught here.
    /// </summary>
    public async Task<Contracts.ProviderNameObject> GetProviderDetailsAsync(string providerName)
    {
        try
        {
            Log.Info($"Fetching provider details for '{providerName}'.");
            try
            {
                return ControllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException e)
            {
                // A non-CA certificate problem, or a failed migration, becomes
                // IOErrorMessageException with the certificate error text.
                if (!e.InvalidCa || !ControllerApi.MigrateNextCaCertificate())
                    throw new IOErrorMessageException(e.Message);
                return ControllerApi.FetchIdentityProviderByName(providerName);
            }
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. " +
                      $"Reason: (HTTP {e.StatusCode}) {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// First authentication step. It clears the certificate provider's login tokens, requests a
    /// claims token and records any password warning, retrying once after a successful next-CA
    /// migration. The catch order matters: certificate and See Other errors are rethrown for the
    /// callers, specific HTTP statuses get their own mapping, and the general HttpException catch
    /// handles any other status.
    /// </summary>
    private async Task LoginControllerAsync([NotNull] LoginData loginData,
        AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");
        CertificateProvider.CleanLoginTokens();
        try
        {
            PostAuthenticationResponse response;
            try
            {
                response = await ControllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider)
                    .ConfigureAwait(false);
            }
            catch (CertificateInvalidException e)
            {
                if (!e.InvalidCa || !ControllerApi.MigrateNextCaCertificate())
                    throw;
                response = await ControllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider)
                    .ConfigureAwait(false);
            }
            // A null response throws ArgumentNullException, which the ArgumentException catch
            // below turns into PleaseContactYourAdministrator after raising failover.
            if (response == null)
                throw new ArgumentNullException(nameof(response));
            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (CertificateInvalidException)
        {
            throw; //handled in LoginAsync
        }
        catch (HttpSeeOtherException)
        {
            throw; //we are handling this in ViewModel
        }
        catch (HttpNotAcceptableException e)
        {
            // Not Acceptable is treated as an API version mismatch. The new exception goes to
            // LoginAsync, which maps it to ApiIncompatibleError.
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
            // Wrong credentials discard the provider's token and show the caller's
            // AuthenticationFailed text. Failover is not raised, since the controller did answer.
            _identityProvider.DiscardToken(true);
            throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
        }
        catch (HttpPreconditionFailedException e)
        {
            // A Precondition Failed body is read as an on-boarding error. OtpRequired turns it
            // into OnBoardingOtpException; any other case is reported as OnBoardingFailedError.
            OnBoardingRestErrorContract onBoardingError = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
            if (onBoardingError.OtpRequired)
            {
                throw new OnBoardingOtpException
                {
                    OtpMessage = onBoardingError.OtpMessage,
                    Username = onBoardingError.Username
                };
            }

            Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " +
                     onBoardingError.Message);
            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. " +
                      $"Reason: (HTTP {e.StatusCode}) {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // Cryptographic errors pass their message through without raising failover.
            throw new ErrorMessageException(e.Message);
        }
        catch (ArgumentException e) //we also handle ArgumentOutOfRangeExceptions here (thrown by Tls)
        {
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator
                + " (" + e.Message + ")");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Adds a PasswordWarningConsumable carrying the message and expiry only when the controller
    /// sent a warning.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData,
        PasswordWarningContract passwordWarning)
    {
        if (passwordWarning != null)
            loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
    }

    /// <summary>
    /// Requires both URL and provider. A non-empty token list updates loginData. An empty list
    /// throws NoEntitlementException, which none of the catches below handle, so it reaches the
    /// caller. The license-limit catch precedes the general HttpException catch and passes the
    /// status code on with LicenseError.
    /// </summary>
    private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
    {
        IsOperationValid(true);
        try
        {
            Log.Info("Getting entitlement tokens for the first time.");
            AuthorizationData authorizationData = await ControllerApi.UpdateEntitlementTokensAsync()
                .ConfigureAwait(false);
            //Tokens can be empty in some cases where the user has access to the Controller but
            //not enough entitlements to access any resources. In this scenario we will show a dialog
            //to the user preventing connection, letting him know that some entitlements have to be
            //assigned to be able to connect to the controller
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Debug("Successfully retrieved entitlement token(s) during login.");
                UpdateLoginData(loginData, authorizationData);
            }
            else
            {
                Log.Info("No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                      $" Reason: {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpLicenseException e)
        {
            Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login" +
                      $" has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        catch (InvalidClaimsTokenException e)
        {
            // An invalid claims token is reported without raising failover.
            Log.Warn("Claims token update failed: " + e.Message);
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// Adds a full-screen message-of-the-day consumable keyed by the controller host when one is
    /// present. ForceKeepMeSignedIn is always overwritten, and becomes null when the controller
    /// sends no client settings.
    /// </summary>
    private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
    {
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
        }

        loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    /// <summary>
    /// Last login step. A false return from UpdateVpnCertificate throws LoginFailed. IO and HTTP
    /// failures raise failover and keep their original messages.
    /// </summary>
    private async Task UpdateVpnTokenAsync()
    {
        IsOperationValid(true);
        try
        {
            Log.Info("Updating vpn certificate.");
            if (!ControllerApi.UpdateVpnCertificate())
            {
                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }

            Log.Debug("Successfully retrieved vpn certificate during login.");
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                      $" Reason: {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login" +
                      $" has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
    }

    #endregion

    #region Public

    /// <summary>
    /// Uses the currently stored provider without the IsOperationValid guard.
    /// </summary>
    public IOtpSeed InitializeOnBoardingOtpSeed()
    {
        return ControllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
    }

    /// <summary>
    /// True on Android and iOS, where the native resolver path is used.
    /// </summary>
    private static bool IsMobile => System.OperatingSystem.IsAndroid() || System.OperatingSystem.IsIOS();

    /// <summary>
    /// Checks if the DNS server can resolve the controller URL.
    /// On mobile, uses native name resolution (System.Net.Dns) instead of DnsClient.NET.
    /// </summary>
    public async Task<bool> IsDnsResponsive()
    {
        // Mobile platforms skip DnsClient and use the platform resolver.
        if (IsMobile)
        {
            return await HandleMobileIsDnsResponsive();
        }

        //If no server are configured lookup will throw an exception
        // sometimes we release before login is actually completed,
        // we need to handle the null exceptions too.
        try
        {
            // Success means only that a query for the host's A record finished within the timeout
            // with caching disabled; the answer records are not inspected. Any exception,
            // including the one from a null _controllerUrl after CleanUp, yields false.
            LookupClient lookup = new LookupClient();
            await lookup.QueryAsync(new DnsQuestion(_controllerUrl.Url.Host, QueryType.A, QueryClass.IN),
                new DnsQueryAndServerOptions
                {
                    UseCache = false,
                    Timeout = _dnsResponseTimeout
                });
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("DNS lookup failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Resolves DNS using the platform's native resolver via System.Net.Dns.
    /// </summary>
    private async Task<bool> HandleMobileIsDnsResponsive()
    {
        // A missing URL or host yields false without a lookup.
        var host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        try
        {
            // The token source cancels after the two-second timeout; the resulting cancellation
            // exception is caught below and reported as false.
            using var cts = new System.Threading.CancellationTokenSource(_dnsResponseTimeout);
            var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            // Unlike the desktop path, at least one resolved address is required.
            return addresses != null && addresses.Length > 0;
        }
        catch (Exception e)
        {
            Log.Debug($"DNS resolution failed for host '{host}': {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Clears tokens, forgets the URL and provider, and cleans up ControllerApi. Afterwards
    /// IsControllerInitialized is false and the login methods throw InvalidOperationException until
    /// InitializeController runs again.
    /// </summary>
    public void CleanUp()
    {
        CleanLoginTokens();
        _controllerUrl = null;
        _identityProvider = null;
        ControllerApi.CleanUp();
    }

    #endregion

    #endregion

    #region Public Methods

    /// <summary>
    /// Delegates to CleanUp, so disposing an instance resets the same state.
    /// </summary>
    public void Dispose()
    {
        CleanUp();
    }

    #endregion
}
