using System;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the logics a session runs once it is logged in (see <see cref="Components.Session.LoggedInState"/>).
/// One factory per session: it holds the session's providers, controller API, action center and VPN driver.
/// </summary>
public class ConnectedLogicFactory
{
    /// <summary>
    /// How often the controller logic sends the device claims again, in seconds.
    /// </summary>
    private const int UpdateDeviceClaimsFrequencySeconds = 300;

    /// <summary>
    /// The version the control-channel messages to the gateways carry.
    /// </summary>
    private const int ControlChannelApiVersion = 4;

    private readonly ITokenProvider _tokenProvider;
    private readonly CertificateProvider _certificateProvider;
    private readonly ControllerApi _controllerApi;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly ActionCenter _actionCenter;
    private readonly AppConfiguration _appConfig;
    private readonly IVpnDriver _vpnDriver;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly SessionDetailsHandler _sessionDetailsHandler;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;

    public ConnectedLogicFactory(ITokenProvider tokenProvider,
        CertificateProvider certificateProvider,
        ControllerApi controllerApi,
        DeviceClaimsHandler deviceClaimsHandler,
        ActionCenter actionCenter,
        AppConfiguration appConfig,
        IVpnDriver vpnDriver,
        ProviderHandlerFactory providerHandlerFactory,
        SessionDetailsHandler sessionDetailsHandler,
        LogPackageHandler logPackageHandler,
        OverrideSrcIpProvider overrideSrcIpProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _controllerApi = controllerApi;
        _deviceClaimsHandler = deviceClaimsHandler;
        _actionCenter = actionCenter;
        _appConfig = appConfig;
        _vpnDriver = vpnDriver;
        _providerHandlerFactory = providerHandlerFactory;
        _sessionDetailsHandler = sessionDetailsHandler;
        _logPackageHandler = logPackageHandler;
        _overrideSrcIpProvider = overrideSrcIpProvider;
    }

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData)
    {
        return new SiteStatusProvider(_tokenProvider, _certificateProvider);
    }

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
    {
        return new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _appConfig.SystemInformationProvider);
    }

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        return new VpnDriverLogic(_vpnDriver,
            new RetryTimerIncreasing(1.0f, 60.0f, RetryTimer.Behavior.Inactive),
            siteStatusProvider,
            _certificateProvider);
    }

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
    {
        return new UserActionLifeCycleLogic(loginData.IdentityProvider,
            _actionCenter,
            _controllerApi,
            _deviceClaimsHandler,
            _providerHandlerFactory,
            _appConfig.Fido2Handler,
            _tokenProvider,
            _appConfig.SettingsManager,
            loginData.ControllerUrl);
    }

    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        return new SitesLogic(new GatewayLogicFactory(ControlChannelApiVersion,
            new VpnDriverTextCommunicationFactory(_vpnDriver),
            userActionLifeCycleLogic,
            siteStatusProvider,
            tokenProvider,
            _deviceClaimsHandler,
            _logPackageHandler));
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic)
    {
        return new ClientAppLogic(tokenProvider, sitesLogic, userActionLifeCycleLogic, _actionCenter);
    }

    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        return new ControllerLogic(loginData.ControllerUrl,
            loginData.IdentityProvider,
            _controllerApi,
            userActionLifeCycleLogic,
            _tokenProvider,
            _certificateProvider,
            siteStatusProvider,
            UpdateDeviceClaimsFrequencySeconds);
    }
}
