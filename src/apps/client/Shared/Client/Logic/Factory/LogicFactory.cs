/*
 * Builds the client's shared logic graph once per factory and hands out BusinessLogic instances
 * over it. Static presets choose the client type: Proxy is Lite with the caller's update logic,
 * Mobile is Full, and Web is Web, the last two without version updates. The public constructor
 * builds a VpnDriver factory from a text communication factory. The private constructor creates
 * one SessionCollection shared by Setup, StatusProvider and SessionCollectionLogic, a
 * profile-creation controller API used by SetupLogic, and a SessionLogicFactory for the
 * per-session objects. StatusProvider and SessionCollectionLogic refer to each other, so one of
 * those links is set after construction.
 */
#nullable enable

using System;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Factory;

public class LogicFactory
{
    private readonly AppConfiguration _appConfig;
    private readonly SetupLogic _setupLogic;
    private readonly SessionCollectionLogic _sessionCollectionLogic;

    public readonly EmpowerLiveAppFactory EmpowerLiveAppFactory;

    public readonly StatusProvider StatusProvider;
    public readonly OverrideSrcIpProvider OverrideSrcIpProvider;

    /// <summary>
    /// Read through the app configuration on each access.
    /// </summary>
    public Os OsInformation => _appConfig.SystemInformationProvider.OsInformation;

    public static LogicFactory Proxy(AppConfiguration appConfig,
        Func<IVpnDriver> createVpnDriver,
        IVersionUpdateLogic versionUpdateLogic)
    {
        return new LogicFactory(appConfig, createVpnDriver, versionUpdateLogic, ClientType.Lite);
    }

    public static LogicFactory Mobile(AppConfiguration appConfig,
        Func<IVpnDriver> createVpnDriver)
    {
        return new LogicFactory(appConfig,
            createVpnDriver,
            new NullVersionUpdateLogic(),
            ClientType.Full);
    }

    public static LogicFactory Web(AppConfiguration appConfig,
        ITextCommunicationFactory textCommunicationFactory)
    {
        // Each call of this driver factory creates a new VpnDriver, which builds its own
        // VpnDriverCommunication.
        return new LogicFactory(appConfig,
            () => new VpnDriver(textCommunicationFactory, appConfig.PlatformTools),
            new NullVersionUpdateLogic(),
            ClientType.Web);
    }

    public LogicFactory(AppConfiguration appConfig,
        ITextCommunicationFactory textCommunicationFactory,
        IVersionUpdateLogic updateLogic,
        ClientType clientType)
        : this(appConfig, () => new VpnDriver(textCommunicationFactory, appConfig.PlatformTools), updateLogic, clientType)
    {
    }

    private LogicFactory(AppConfiguration appConfig,
        Func<IVpnDriver> createVpnDriver,
        IVersionUpdateLogic versionUpdateLogic,
        ClientType clientType)
    {
        _appConfig = appConfig;
        var settingsManager = _appConfig.SettingsManager;
        var secureStorage = _appConfig.SecureStorage;
        var systemInformationProvider = _appConfig.SystemInformationProvider;
        // A single collection instance is shared by Setup, StatusProvider and
        // SessionCollectionLogic below, so all three see the same sessions.
        var sessionCollection = new SessionCollection();
        var setup = new Setup(settingsManager, secureStorage, sessionCollection);
        // A factory rather than an instance: it is invoked once here for profile creation and once
        // per session by SessionLogicFactory.
        var deviceClaimsHandlerFactory = () =>
            _appConfig.CreateDeviceClaimsHandler.Invoke(setup, _appConfig, clientType);

        OverrideSrcIpProvider = new OverrideSrcIpProvider();

        // Controller API for profile creation
        var tokenProviderForProfileCreation = new TokenProvider();
        // This token and certificate provider pair is separate from the pairs each session
        // creates. It is shared by the profile-creation controller API and every
        // ControllerLoginApi that SetupLogic builds.
        var certificateProviderForProfileCreation = new CertificateProvider(secureStorage, tokenProviderForProfileCreation);
        var controllerApiForProfileCreation = new ControllerApi(appConfig.SecureStorage,
            appConfig.SystemInformationProvider,
            certificateProviderForProfileCreation,
            tokenProviderForProfileCreation,
            setup,
            deviceClaimsHandlerFactory(),
            OverrideSrcIpProvider,
            settingsManager.TimeoutSettings.ConnectionTimeout);

        var logPackageHandler = new LogPackageHandler(settingsManager, systemInformationProvider);

        // The lambda makes a new ControllerLoginApi each time it is invoked, all over the same
        // profile-creation controller API and providers.
        _setupLogic = new SetupLogic(setup, settingsManager, () => new ControllerLoginApi(controllerApiForProfileCreation, certificateProviderForProfileCreation, secureStorage, tokenProviderForProfileCreation, appConfig.SettingsManager.ProtectionProfileMode));

        // AppSettings takes AutoStart, AutoSaml and PinCaching from the settings manager when the
        // factory is built, not on each use.
        StatusProvider = new StatusProvider(_setupLogic, logPackageHandler, settingsManager, secureStorage, systemInformationProvider, versionUpdateLogic, new AppSettings(setup)
        {
            AutoStart = settingsManager.AutoStart,
            AutoSaml = settingsManager.AutoSaml,
            PinCaching = settingsManager.PinCaching,
            ClientType = clientType
        }, sessionCollection);
        // The external authentication handler gets the same StatusProvider that the session
        // factory and live apps use.
        appConfig.ExternalAuthenticationHandler.StatusProvider = StatusProvider;
        // Must come after StatusProvider, since the SessionLogicFactory constructor reads
        // StatusProvider.AppSettings.
        var sessionLogicFactory = new SessionLogicFactory(_appConfig,
            StatusProvider,
            setup,
            createVpnDriver,
            appConfig.ExternalAuthenticationHandler,
            versionUpdateLogic,
            deviceClaimsHandlerFactory,
            clientType,
            logPackageHandler,
            OverrideSrcIpProvider);
        // Only Lite and Full clients get a ClientIdleLogic; Web gets a NullClientIdleLogic.
        var clientIdleLogic = clientType is ClientType.Lite or ClientType.Full
            ? new ClientIdleLogic(appConfig.SystemInformationProvider)
            : (IClientIdleLogic)new NullClientIdleLogic();
        _sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, clientIdleLogic);
        // Closes the cycle: StatusProvider was built before SessionCollectionLogic existed, so it
        // receives it through this property.
        StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;

        EmpowerLiveAppFactory = new EmpowerLiveAppFactory(StatusProvider, clientType == ClientType.Web);
    }

    /// <summary>
    /// Entry point to create a business logic instance.
    /// </summary>
    public BusinessLogic CreateBusinessLogic(bool waitForReady = true)
    {
        // Each call creates a new BusinessLogic, but all of them share this factory's setup logic,
        // status provider and session collection logic; waitForReady and the logic timeout are
        // passed through.
        return BusinessLogic.Create(_setupLogic,
            StatusProvider,
            _sessionCollectionLogic,
            _appConfig.SettingsManager.TimeoutSettings.LogicTimeout,
            waitForReady);
    }
}
