/*
 * Runs one profile's session as a state machine that moves from login to a logged-in state, then
 * through disconnecting and back to login, and advances it through repeated ProcessAsync calls
 * that pass the current time. CreateAsync builds the object in IdleState and awaits the move to
 * LoggingInState. Public Logout only queues a DisconnectingState, which ProcessAsync applies
 * before it processes the current state. PrepareStateAsync builds the sub-logics each state type
 * needs, and DiscardStateAsync takes them apart. While logged in, ProcessSubLogicAsync steps
 * through the device network, user actions, controller, VPN driver, sites and client apps in a
 * fixed order. Handlers for token, controller and update events write into shared fields such as
 * the client settings, the unavailable marker and the last network activity time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Holds the session's sub-logics and its current and queued states. Most sub-logic fields are null
/// outside the logged-in and disconnecting phases, so members that use them assume a logged-in
/// session.
/// </summary>
public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    /// Written only through ClientSettings, so each change is logged and pushed to the status
    /// provider.
    /// </summary>
    private ControllerDefinedClientSettings _clientSettings;
    private string _helpUrl;
    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ControllerApi _controllerApi;
    /// <summary>
    /// Built once from the profile and shared with the login and connected factories. It also
    /// collects consumables that arrive before a user action logic exists.
    /// </summary>
    private readonly LoginData _loginData;
    /// <summary>
    /// The sub-logic fields from here down to _clientAppLogic are created in PrepareStateAsync for
    /// LoggedInState. DiscardStateAsync sets them back to null, part of them when LoggedInState is
    /// discarded and the rest when DisconnectingState is discarded.
    /// </summary>
    private VpnDriverLogic _vpnDriverLogic;
    private ControllerLogic _controllerLogic;
    private LoginLogic _loginLogic;
    private UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private SitesLogic _sitesLogic;
    private SiteStatusProvider _siteStatusProvider;
    private IDeviceNetworkLogic _deviceNetworkLogic;
    private ClientAppLogic _clientAppLogic;
    /// <summary>
    /// Set by public Logout and read once by ProcessLoggingInAsync, which then clears it so the
    /// message is shown only once.
    /// </summary>
    private ErrorMessage _logoutErrorMessage;
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// Set at the start of DisposeAsync so that an entitlement update arriving during disposal
    /// skips triggering a client update.
    /// </summary>
    private bool _disposing;
    private SessionLogicState _internalState;
    /// <summary>
    /// A pending state that the next ProcessAsync applies. A second Logout before then simply
    /// overwrites it.
    /// </summary>
    private SessionLogicState _queuedState;

    /// <summary>
    /// Async factory that allows SessionLogic to be initialized with a call
    /// to <see cref="UpdateInternalStateAsync"/> after the class is constructed.
    /// </summary>
    public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter, Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi)
    {
        // The constructor cannot await, so the first transition out of IdleState is made here
        // before the instance is returned.
        var instance = new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory,
            connectedLogicFactory, appConfig, versionUpdateLogic, statusProvider, sessionDetailsHandler,
            certificateProvider, clientType, controllerApi, controllerLoginApi);
        await instance.UpdateInternalStateAsync(new LoggingInState(instance));
        return instance;
    }

    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

    public IActionCenter ActionCenter { get; }

    public SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>
    /// False whenever no site status provider exists, which means false before login and after a
    /// disconnect finishes.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended == true;

    public Profile Profile { get; }

    /// <summary>
    /// Set to the current UTC time when the controller probe fails or a collective failover runs
    /// for this profile.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }
    public Guid? RetryGuid { get; set; }

    public ControllerDefinedClientSettings ClientSettings
    {
        get => _clientSettings;
        private set
        {
            Log.Debug("New client settings from controller.");
            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    public string HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Built fresh on each read from the lowercase SHA-256 thumbprint of the CA certificate and the
    /// controller URL host, so it follows the current certificate.
    /// </summary>
    private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier
    {
        get
        {
            var fingerprint = _certificateProvider.CaCertificate.GetSha256ThumbprintLower();
            var host = _loginData.ControllerUrl.Url.Host;

            return new ConfiguringCollectiveIdentifier(fingerprint, host);
        }
    }

    /// <summary>
    /// Reports Working if either the VPN driver or the sites logic is working. Both must exist, so
    /// it is only meaningful after LoggedInState has been prepared.
    /// </summary>
    public LogicStatus Status => _vpnDriverLogic.Status == LogicStatus.Working
                                    ? LogicStatus.Working
                                    : _sitesLogic.Status == LogicStatus.Working
                                        ? LogicStatus.Working
                                        : LogicStatus.Inactive;

    /// <summary>
    /// Guards _lastNetworkActivity, which the VPN driver's idle event writes and
    /// EvaluateIdleTimeoutAsync reads.
    /// </summary>
    private readonly object _networkActivityLock = new();
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

    private SessionLogic(ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory, ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider, ClientType clientType, ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi)
    {
        ActionCenter = actionCenter;
        // Gives the state machine a current state, so the first DoTransitionAsync in CreateAsync
        // has a state to leave.
        _internalState = new IdleState(this);

        Profile = profile;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;

        _loginData = new LoginData
        {
            ControllerUrl = profile.ControllerUrl,
            IdentityProvider = profile.IdentityProvider
        };

        // Every subscription made here is removed in DisposeAsync, so a new one must be added to
        // both places.
        ActionCenter.OnAppShortcutLaunchedAsync += HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokensAsync;
        // Entitlement updates reach both the session details handler and this class's own handler,
        // which applies settings and client updates.
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

        _controllerApi.OnForceProfileSettingsAsync += HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
    }

    public async ValueTask DisposeAsync()
    {
        Log.Debug("Begin dispose");
        // Set before the unsubscriptions so that any handler still running sees the session as
        // going away.
        _disposing = true;

        ActionCenter.OnAppShortcutLaunchedAsync -= HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokensAsync;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;

        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;

        _controllerApi.OnForceProfileSettingsAsync -= HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
        _logoutErrorMessage = null;

        // The async sub-logics are disposed first: controller, then login, sites and user actions.
        // The synchronous ones follow, and the controller login API is disposed last and
        // unconditionally.
        if (_controllerLogic != null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_loginLogic != null)
        {
            await _loginLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_sitesLogic != null)
        {
            await _sitesLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
        }

        _clientAppLogic?.Dispose();
        _deviceNetworkLogic?.Dispose();
        _siteStatusProvider?.Dispose();
        _vpnDriverLogic?.Dispose();
        _controllerLoginApi.Dispose();
        Log.Debug("Dispose finished");
    }

    public async Task SuspendAsync(bool byPolicy = false)
    {
        // Suspending a disconnected session does nothing.
        if (ConnectionStatus.IsDisconnected())
        {
            return;
        }

        if (_siteStatusProvider != null)
        {
            // Once this is set, IsSuspended is true and ProcessSubLogicAsync stops after the
            // device network step.
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);

        var currentTime = Time.GetTimeInSecondsSinceStart();
        // Synchronizes against an empty site collection with the changed flag set, so the sites
        // logic treats every site as removed. It needs _sitesLogic, so the session must be logged
        // in.
        await _sitesLogic.SynchronizeSitesAsync(new Sites.Types.Sites(), true, currentTime).ConfigureAwait(false);

        // The VPN driver and the client apps are then processed so they react straight away to the
        // emptied site set.
        ProcessVpnDriver(currentTime);

        await _clientAppLogic.ProcessAsync();
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _sitesLogic?.ResetAllSitesDownTimeStamp();
    }

    public void Resume()
    {
        if (ConnectionStatus.IsDisconnected())
        {
            return;
        }

        // Writes Connecting straight into the current state instead of making a transition.
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        SessionDetailsHandler.Resume();

        // Without a site status provider, only the controller timer and the session details are
        // resumed.
        if (_siteStatusProvider == null)
        {
            return;
        }

        _siteStatusProvider.Suspended = false;
        _siteStatusProvider.UpdateSiteConfig();
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        // Routed through AddConsumableAsync, so before login completes the update waits in the
        // login data.
        await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    public async Task AbortPendingUserActionsAsync(Type type)
    {
        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
        }
    }

    public enum ConnectedSitesStatus
    {
        None,
        Some,
        All
    }

    public ConnectedSitesStatus GetConnectedSites() => _sitesLogic.GetConnectedSites();

    public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
    {
        // Returns when the session is disconnected and not suspended, or when no positive
        // inactivity timeout exists; a null AuthenticationData also ends here. A suspended session
        // is still checked, so it can be signed out while suspended.
        if ((_internalState.ConnectionStatus.IsDisconnected() && !IsSuspended)
            || !(_tokenProvider.AuthenticationData?.InactivityTimeoutMinutes > 0))
        {
            return;
        }

        // Converts minutes to seconds. For example, 15 minutes gives 900, so 901 idle seconds
        // signs out and 900 does not.
        var inactivityTimeout = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;

        // UI (human) inactivity
        if (userSecondsIdle > inactivityTimeout)
        {
            Log.Info(
                $"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
            return;
        }

        // Check network inactivity only if enabled
        if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
        {
            return;
        }

        // Derived from the last activity timestamp. If the driver reported 120 seconds idle at
        // 10:00:00, then at 10:05:00 the idle time is 420 seconds.
        double networkSecondsIdle;
        lock (_networkActivityLock)
        {
            networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
        }

        // Network inactivity
        if (networkSecondsIdle > inactivityTimeout)
        {
            Log.Info(
                $"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                $"for {networkSecondsIdle:F0} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
        }
    }

    /// <summary>
    /// Only records the parameters and queues DisconnectingState. The cleanup happens on the next
    /// ProcessAsync, when the queued state is applied.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    /// <summary>
    /// Returns true if the controller answered, false if it is unreachable or the call was
    /// cancelled, and null when DNS is not responding, which points to a local network fault. The
    /// blocking controller calls run on the thread pool.
    /// </summary>
    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(() =>
            {
                // The first probe initializes the controller connection. Later probes fetch the
                // identity provider by name.
                if (!_controllerLoginApi.IsControllerInitialized())
                {
                    _controllerLoginApi.InitializeController(_loginData.ControllerUrl, null,
                        _loginData.IdentityProvider.Name, null, out _, out _, out _);
                }
                else
                {
                    _controllerApi.FetchIdentityProviderByName(_loginData.IdentityProvider.Name);
                }
            }, cancellationToken);
        }
        catch (Exception)
        {
            // A cancelled probe returns false without the DNS check and without marking the
            // profile unavailable.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var isDnsResponsive = await _controllerLoginApi.IsDnsResponsive();
            if (!isDnsResponsive)
            {
                // Local network interface is down, do not release controller.
                // It will be reinitialized when another profile is selected.
                Log.Info("Looks like a local network problem, will not try other profiles yet.");
                return null;
            }

            // Marks this profile unavailable and cleans up the controller API, so another profile
            // can initialize its own controller.
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();
            return false;
        }

        // A probe that succeeded still returns false if cancellation was requested while it ran.
        return !cancellationToken.IsCancellationRequested;
    }

    private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings)
    {
        await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
            profileSettings, ConfiguringCollectiveIdentifier, true).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles the controller logic's refresh request. It returns true only when the session is a
    /// fallback and setup logic wants to reconnect on token renewal; it then clears the unavailable
    /// markers of the profile group and reselects the profile.
    /// </summary>
    private bool HandleRefreshSelectedProfile()
    {
        if (_statusProvider.IsSessionFallback() && _statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
        {
            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfile();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Copies each site's description and entitlement count from its entitlement token. A site with
    /// no token gets a null description and a count of 0. A null site list is passed on unchanged.
    /// </summary>
    private void UpdateAvailableSites()
    {
        var sites = _sitesLogic.GetSites();
        sites?.ForEach(site =>
        {
            var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
            site.Description = entitlementToken?.SiteInfo.Description;
            site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
        });

        SessionDetailsHandler.UpdateSites(sites);
    }

    /// <summary>
    /// Parameterless overload that only clears tokens and unpauses the platform. It is also the
    /// controller logic's OnLogout handler, unlike public Logout, which queues a disconnect.
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");
        _tokenProvider.CleanUp();
        _platformTools.Pause = false;
        Log.Info("Logout done.");
    }

    /// <summary>
    /// Removes the client certificate, the stored credentials and the stored refresh token tied to
    /// this profile's controller and identity provider.
    /// </summary>
    private void ClearLoginSettings()
    {
        Log.Info("Removing VPN certificate.");
        _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

        Log.Info("Removing credentials.");
        _secureStorage.RemoveCredentials(_settingsManager.Profile);

        Log.Info("Removing OIDC refresh token.");
        _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
    }

    /// <summary>
    /// Resets the device-claim timer and marks the entitlement tokens Expired.
    /// </summary>
    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    private async Task HandleNetworkSuspendAsync()
    {
        await SuspendAsync(true).ConfigureAwait(false);
    }

    private void HandleNetworkResume()
    {
        Resume();
    }

    /// <summary>
    /// After an IP address change, both controller timers are reset and the tokens are marked
    /// Expiring rather than Expired.
    /// </summary>
    private void HandleIpAddressChange()
    {
        _controllerLogic.ResetRetryTimer();
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
    }

    /// <summary>
    /// Copies the update result into the app settings and pushes the state. IsDownloading and
    /// HasError both become false for any state other than Downloading or Error.
    /// </summary>
    private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
    {
        var updateClientData = _statusProvider.AppSettings.UpdateClientData;
        updateClientData.UpdateLink = updateResult.UpdateLink;
        updateClientData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
        updateClientData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
        updateClientData.HasError = updateResult.State == UpdateClientState.Error;
        _statusProvider.SendCurrentState();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Before LoggedInState is prepared there is no user action logic, so consumables are kept in
    /// the login data and handed over in PrepareStateAsync.
    /// </summary>
    private async Task AddConsumableAsync(IConsumable consumable)
    {
        if (_userActionLifeCycleLogic == null)
        {
            _loginData.Consumables.Add(consumable);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(consumable);
        }
    }

    private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        // NOTE: Only notify if the launch failed as otherwise we don't want to create
        // log noise, however it could be a useful option to be able to enable if need be.
        if (succeeded == false)
        {
            await AddConsumableAsync(new UnsupportedShortcutConsumable(source)).ConfigureAwait(false);
        }
    }

    private void HandleSessionDetailsUpdated()
    {
        _statusProvider.SendCurrentState();
    }

    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        if (_sitesLogic != null)
        {
            _sitesLogic.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
        }
    }

    /// <summary>
    /// Turns the driver's idle seconds into a timestamp. For example, 30 seconds idle records now
    /// minus 30 seconds as the last activity.
    /// </summary>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    private async Task IdleTimeoutLogoutAsync(Time currentTime)
    {
        // Check if RememberMe is enabled - if so, keep credentials
        var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
        Logout(!rememberMe, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

        // When suspended, ProcessAsync runs at once, so the queued DisconnectingState is applied
        // here instead of waiting for the next process call.
        if (IsSuspended)
        {
            await ProcessAsync(currentTime);
        }
    }

    private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
    {
        _deviceNetworkLogic?.ResetTimeout();

        // Web, Connector and Sso clients ignore profile settings sent by the appliance. All other
        // types forward them to the status provider.
        switch (_clientType)
        {
            // W7 and connector use profileSettings from their app launcher (via client arguments when launched)
            case ClientType.Web:
            case ClientType.Connector:
            case ClientType.Sso:
                // Client doesn't support profileSettings and should therefore disregard any such response from the appliance
                if (authorizationData.ProfileSettings?.ControlledByAdmin == true)
                {
                    Log.Info("Client type doesn't support profile configuration. Disregarding.");
                }
                break;

            default:
                var profileSettings = authorizationData.ProfileSettings;
                // Settings are applied directly when the appliance forces them or the client is
                // Headless.
                var applyDirectly = profileSettings?.Force == true || _clientType == ClientType.Headless;
                await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                    authorizationData.ProfileSettings, ConfiguringCollectiveIdentifier,
                    applyDirectly);
                break;
        }

        // Taken from the token provider's authorization data, not from the parameter.
        ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;
        _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        // Do not merge `ifs`. It will not improve performance and readability.
        if (_clientSettings != null && !_settingsManager.IsService)
        {
            // We apply forced settings on every login. When the value is altered from the client, but not from this `if`.
            // We will force the value back to unmodifiable.
            if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
            {
                Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }

            if (_clientSettings.SamlAutoSignIn != Toggle.Unset)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.Unset)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
            }
        }

        Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");

        // NOTE: Assumes the front end is able to handle multiple instances of being notified about the same update
        // e.g. when the account token is renewed as this method will also be executed then.
        if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
        {
            return;
        }

        // A client update is not triggered once disposal has started.
        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");
            return;
        }

        Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
        var updateTriggered = await _versionUpdateLogic
            .TriggerVersionUpdateAsync(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate)
            .ConfigureAwait(false);

        if (!updateTriggered)
        {
            Log.Warn("Failed to trigger client version update.");
        }
    }

    public void HandleConnectionStatusChanged()
    {
        _statusProvider.SendCurrentState();
    }

    private async Task HandleOnCollectiveFailoverTriggeredAsync()
    {
        // Failover only applies to profile groups. For a single profile this handler does nothing.
        if (!_statusProvider.IsProfileGroup)
        {
            return;
        }

        Log.Info("Collective failover triggered.");

        var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtInGroup();
        var minutesSinceAllProfilesFailed = (DateTimeOffset.Now - firstUnavailableAt).TotalMinutes;

        // Waits one minute after the first profile in the group became unavailable. For example,
        // if that was 30 seconds ago, 0.5 is less than 1 and the handler returns.
        var retryProfileSwitchDelay = 1;
        if (minutesSinceAllProfilesFailed < retryProfileSwitchDelay)
        {
            Log.Warn("All profiles are unavailable. Waiting until next retry.");
            return;
        }

        var isDnsResponsive = await _controllerLoginApi.IsDnsResponsive().ConfigureAwait(false);
        if (!isDnsResponsive)
        {
            // Local network interface is down, do not try another profile.
            Log.Info("Looks like a local network problem, skipping failover.");
            return;
        }

        // Marks this profile unavailable, turns on auto-login and reselects, so setup logic can
        // pick another profile in the group.
        UnavailableAt = DateTimeOffset.UtcNow;
        _statusProvider.ShouldAutoLogin = true;
        _statusProvider.SetupLogic.RefreshSelectedProfile();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // Applying the queued state first means a Logout takes effect before the current state
        // processes again.
        await UpdateToQueuedStateAsync();
        try
        {
            await _internalState.ProcessAsync(currentTime);
        }
        catch (InvalidOperationException e)
        {
            Log.Warn($"InvalidOperationException in Session Process: {e.Message}");
            if (_controllerLogic != null)
            {
                await _controllerLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (_loginLogic != null)
            {
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public bool IsLicenseExpiredErrorMessage()
    {
        var actions = _statusProvider.GetPendingConsumerActions();
        var action = actions.FindFirstLoginAction();
        // True only when the first pending login action carries HTTP 402 Payment Required as its
        // error code.
        return action?.ErrorMessage?.Code == (int)HttpStatusCode.PaymentRequired;
    }

    public void ClearLoginErrorMessage()
    {
        var actions = _statusProvider.GetPendingConsumerActions();
        var action = actions.FindFirstLoginAction();
        if (action == null) return;
        action.RemoveErrorMessage();
    }

    #region Login Loop

    /// <summary>
    /// Returns at once if the platform says not to run. The device network is processed even while
    /// suspended, so that a resume can be detected; everything after that point waits until the
    /// session is resumed.
    /// </summary>
    internal async Task ProcessSubLogicAsync(Time currentTime)
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);

        if (IsSuspended)
        {
            return;
        }

        await _userActionLifeCycleLogic.ProcessAsync();

        await _controllerLogic.ProcessAsync(currentTime);

        // NOTE: Always process VpnDriver in LoggedInState as it could happen that we do not
        // receive any new eligible sites when just processed, but it could still be in a state where
        // actions need to be applied, e.g. internal exclusions or reconnect.
        ProcessVpnDriver(currentTime);

        // The change flag tells the sites logic whether the site set differs from the last call.
        var hasChanged = _siteStatusProvider.GetSitesOnChange(out var sites);
        await _sitesLogic.SynchronizeSitesAsync(sites, hasChanged, currentTime).ConfigureAwait(false);

        await _clientAppLogic.ProcessAsync();

        // Runs last, so the session details show the sites as they were just synchronized.
        UpdateAvailableSites();
    }

    /// <summary>
    /// An incompatible driver is only logged. A malfunction also queues a logout that keeps the
    /// credentials and carries the driver's message.
    /// </summary>
    private void ProcessVpnDriver(Time currentTime)
    {
        try
        {
            _vpnDriverLogic.Process(currentTime);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
        }
        catch (VpnDriverMalfunctionException e)
        {
            Log.Error("Error in TUN driver. Error: " + e.Message);
            Logout(false, new ErrorMessage(e.Message));
        }
    }

    internal async Task ProcessLoggingInAsync(Time currentTime)
    {
        // The stored logout message and the credential flag are handed to the login logic, and the
        // message is then cleared so it appears once.
        var loginFinished = await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout,
            currentTime);
        _logoutErrorMessage = null;
        if (!loginFinished)
        {
            return;
        }

        Log.Debug("Login finished.");

        // Moves to LoggedInState, whose preparation creates all connected sub-logics, before any
        // of them are processed.
        await UpdateInternalStateAsync(
            new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

        // NOTE: We've logged in, so we want the app to ensure suspend/resume is active.
        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        ProcessVpnDriver(currentTime);
        await ProcessSubLogicAsync(currentTime);
    }

    internal async Task ProcessDisconnectingAsync()
    {
        Log.Info("Disconnecting.");
        // Only a logout that asks for credential removal clears certificates, credentials,
        // cookies, remember-me and the certificate pin.
        if (_removeCredentialsOnLogout)
        {
            ClearLoginSettings();
            _platformTools.ClearCookies();
            _statusProvider.AppSettings.Setup.ClearRememberMe();
            (Profile.IdentityProvider as IdentityProviders.CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
        }

        Logout();
        // Carries the policy's KeepMeSignedIn value into the next login.
        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

        await ActionCenter.CleanUpAsync().ConfigureAwait(false);
        SessionDetailsHandler.CleanUp();
        await _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync().ConfigureAwait(false);
        // Goes back to login with auto-login off, clears the group's unavailable markers and
        // reselects the profile.
        await UpdateInternalStateAsync(new LoggingInState(this));
        _statusProvider.ShouldAutoLogin = false;
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();
        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    /// Builds sub-logics in dependency order. The site status provider comes first because the
    /// device network, VPN driver and controller use it, and the user action logic comes before the
    /// sites, client app and controller logics that take it.
    /// </summary>
    public async Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = _loginLogicFactory.Create(
                    _loginData, () => _statusProvider.ShouldAutoLogin, _clientType == ClientType.Sso);
                break;

            case LoggedInState:
                _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                _deviceNetworkLogic.Initialize();
                _deviceNetworkLogic.OnSuspendAsync += HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;
                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;

                // Restarts network idle time at login, so time spent before this session does not
                // count toward the timeout.
                lock (_networkActivityLock)
                {
                    _lastNetworkActivity = DateTimeOffset.UtcNow;
                }

                _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                // Hands over any consumables that were collected in the login data before this
                // point.
                await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables).ConfigureAwait(false);

                _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic,
                    _siteStatusProvider);
                _sitesLogic.OnAllSitesUnavailableAsync += HandleOnCollectiveFailoverTriggeredAsync;

                _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic,
                    _userActionLifeCycleLogic);

                // Needs the token provider's authorization data to be present when the logged-in
                // state is prepared.
                _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);

                _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic,
                    _siteStatusProvider);

                _controllerLogic.OnLogout += Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;
                // Refreshes the site configuration only after every handler is wired, so the first
                // update reaches all of them.
                _siteStatusProvider.UpdateSiteConfig();
                break;
        }
    }

    /// <summary>
    /// Discarding LoggedInState only removes the controller and the user action logic. The device
    /// network, VPN driver, sites, site status provider and client apps stay alive for
    /// DisconnectingState, and are released when that state is discarded.
    /// </summary>
    public async Task DiscardStateAsync(IInternalState internalState)
    {
        Log.Debug($"Discard state '{internalState.PrintClassName()}'");
        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = null;
                break;

            case LoggedInState:
                _controllerLogic.OnLogout -= Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;

                if (_controllerLogic != null)
                {
                    await _controllerLogic.DisposeAsync().ConfigureAwait(false);
                }

                _controllerLogic = null;

                await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                _userActionLifeCycleLogic = null;

                _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;

                break;

            case DisconnectingState:

                _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;

                _deviceNetworkLogic.Dispose();
                _deviceNetworkLogic = null;

                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;

                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;

                _sitesLogic.OnAllSitesUnavailableAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                await _sitesLogic.DisposeAsync().ConfigureAwait(false);
                _sitesLogic = null;

                _clientAppLogic.Dispose();
                _clientAppLogic = null;
                break;
        }
    }

    #endregion Login Loop

    /// <summary>
    /// Writes the entitlement contracts as indented JSON to entitlements.json in the given
    /// directory, overwriting any existing file, then asks the VPN driver to log its own
    /// information if it exists.
    /// </summary>
    public void LogExtraInfo(string systemTempDir)
    {
        var entitlementsContracts = this.SessionDetailsHandler.GetEntitlementsContracts();
        var entitlementsJson = Serializer.ToJson(entitlementsContracts, Serializer.IndentedJson);
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlementsJson);

        _vpnDriverLogic?.LogExtraInfo();
    }

    /// <summary>
    /// Applies the queued state and then clears it, even if the transition was refused.
    /// </summary>
    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    private async Task UpdateInternalStateAsync(SessionLogicState newState)
    {
        // If the current state refuses the transition, nothing changes. The log reads the previous
        // state before the field is overwritten.
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
        _internalState = newState;
    }
}
