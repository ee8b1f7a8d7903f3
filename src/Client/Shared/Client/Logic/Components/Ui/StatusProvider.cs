/*
 * Bridges the client's session, setup and settings logic to the UI consumer. The constructor
 * subscribes to setup, log-package, secure-storage and session-collection events.
 * HandleSessionChanging moves the action-center and web-status subscriptions to each newly current
 * session, so most session activity comes out as this class's own events, usually followed by
 * SendCurrentState. Session-dependent properties read through CurrentSessionLogic and fall back to
 * local defaults when no session is current. SessionCollectionLogic must be assigned before the
 * methods that dereference it directly, such as Logout, SuspendAsync or IsSessionFallback, are
 * called.
 */
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Status provider for UI
    /// </summary>
    public class StatusProvider : IActionCenterConsumer
    {
        private readonly LogPackageHandler _logPackageHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        public readonly AppSettings AppSettings;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        /// <summary>
        /// Set when a reload request arrives while the connection is not idle; Logout performs the
        /// deferred reload and clears it.
        /// </summary>
        private bool _profilesNeedReload;
        private readonly SessionCollection _sessionCollection;
        private SessionCollectionLogic _sessionCollectionLogic;

        /// <summary>
        /// Defaults returned by AppShortcutStore, ClientSettings and SessionDetailsHandler when no
        /// session is current, so those properties never yield null.
        /// </summary>
        private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
        private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();


        /// <summary>
        /// Constructor
        /// </summary>
        public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, IVersionUpdateLogic versionUpdateLogic, AppSettings appSettings, SessionCollection sessionCollection)
        {
            SetupLogic = setupLogic;
            _versionUpdateLogic = versionUpdateLogic;
            // Any setup update is forwarded to the UI as a full state refresh.
            SetupLogic.OnSetupUpdated += SendCurrentState;

            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogs += HandleSaveLogs;

            _settingsManager = settingsManager;

 
            _secureStorage = secureStorage;
            // Secure-storage reloads trigger ReloadWebProfiles, which may defer the reload until
            // logout.
            _secureStorage.OnReload += this.ReloadWebProfiles;
 
            _systemInformationProvider = systemInformationProvider;
            AppSettings = appSettings;
            _sessionCollection = sessionCollection;
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
            _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
        }

        public event SuspendOrResumeDelegate OnSuspendOrResume;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;
        public event ShutdownDelegate OnShutdown;
        public event ReadyDelegate OnReady;
        public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
        public event SamlLinkDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event LogoutDelegate OnLogout;
        public event System.Action OnWebStatusUpdated;
        public SetupLogic SetupLogic { get; }
		public SessionCollectionLogic SessionCollectionLogic
		{
			private get
			{
				return _sessionCollectionLogic;
			}
			// Each assignment attaches the state, profile-switch and profile-selection handlers to
			// the given instance. A selected profile id is written straight into the settings
			// manager. The getter is private, so only this class reads the value back.
			set
			{
				_sessionCollectionLogic = value;
				_sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
				_sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
				_sessionCollectionLogic.OnProfileSelected += (profileId) => _settingsManager.Profile = profileId;
			}
		}

		public bool IsSessionFallback()
		{
			return _sessionCollectionLogic.IsFallbackSession();
		}

		public DateTimeOffset GetFirstUnavailableAtInGroup()
		{
			return _sessionCollectionLogic.GetFirstUnavailableAtInGroup();
		}

		/// <summary>
		/// Resolved on every access, so it follows whichever session the collection currently
		/// holds, and it may be null.
		/// </summary>
		private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

        public List<IAction> GetPendingConsumerActions()
        {
            // With no current session an empty list is returned rather than null.
            return ActionCenter == null ? new List<IAction>() : ActionCenter.GetPendingConsumerActions();
        }

        public IUserAction GetUserActionFromId(string id)
        {
            return ActionCenter?.GetUserActionFromId(id);
        }

        public void HandleIsClientUpdatingState(bool isUpdating)
        {
            AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
            SendCurrentState();
        }

        private void HandleOnStartProfileSwitch()
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Switching,
                Timestamp = DateTimeOffset.Now,
            };
            SendCurrentState();
        }

        /// <summary>
        /// Only a switch recorded as in progress moves to Done; a finish without a prior start
        /// leaves LastProfileSwitch unchanged. Unlike the start handler, it does not send state
        /// itself.
        /// </summary>
        private void HandleOnFinishProfileSwitch()
        {
            if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
            {
                AppSettings.LastProfileSwitch = new SwitchingProfileInformation
                {
                    SwitchingStatus = ProfileSwitching.Done,
                    Timestamp = DateTimeOffset.Now
                };
            }
        }

        /// <summary>
        /// Moves event forwarding from the session the collection currently resolves to onto
        /// sessionLogic. Removing a handler that was never added is a no-op, so the detach steps
        /// are harmless on first use. With a null sessionLogic the handlers stay detached and
        /// nothing is re-attached.
        /// </summary>
        private void HandleSessionChanging(ISessionLogic sessionLogic)
        {
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
            }

            // SessionDetailsHandler falls back to a default instance, so this check always passes.
            if (SessionDetailsHandler != null)
            {
                SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
            }

            if (sessionLogic == null)
            {
                Log.Info("No session currently in use");
                return;
            }
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
            // Raised immediately so the UI reflects the new session's web status without waiting
            // for its first update.
            OnWebStatusUpdated?.Invoke();
            Log.Debug("Session has been updated");

            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }

		public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// Logs out through the session collection, then runs any profile reload that
        /// ReloadWebProfiles deferred, for example a storage reload that arrived while connected.
        /// The reload task is started without being awaited.
        /// </summary>
        public void Logout(bool clearCredentials)
        {
            Log.Debug("Logging out");
            _sessionCollectionLogic.Logout(clearCredentials);
            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                SetupLogic.ReloadProfilesForWebAsync();
            }
        }

        /// <summary>
        /// Suspend the controller
        /// </summary>
        public async Task SuspendAsync()
        {
            Log.Debug("Suspending");
            await SessionCollectionLogic.SuspendAsync();
            NotifyOnSuspendOrResume();
        }

        /// <summary>
        /// Resume the controller
        /// </summary>
        public void Resume()
        {
            Log.Debug("Resuming");
            SessionCollectionLogic.Resume();
            NotifyOnSuspendOrResume();
        }

        /// <summary>
        /// Shutdown the controller
        /// </summary>
        public void Shutdown()
        {
            Log.Debug("Shutting down");
            OnShutdown?.Invoke();
        }

        /// <summary>
        /// Switch profile
        /// </summary>
        public void SwitchProfile(string id)
        {
            Log.Debug("Switch profile " + id);
            SetupLogic.SetProfileAsync(id);
        }

        /// <summary>
        /// Abort profile switch
        /// </summary>
        public void AbortProfileSelection() => _sessionCollectionLogic.AbortProfileSelection();

        public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");
            // ConnectionStatus reads Idle when no session is current, so in that case the reload
            // also runs immediately.
            if (ConnectionStatus == ConnectionStatus.Idle)
            {
                SetupLogic.ReloadProfilesForWebAsync();
            }
            else
            {
                _profilesNeedReload = true;
            }
        }

        public void ClearProfiles()
        {
            // Starts a removal for each profile in the collection; the returned tasks are not
            // awaited.
            foreach (var p in _sessionCollection.Profiles)
            {
                SetupLogic.RemoveProfileAsync(p);
            }
        }

        public void WipeData()
        {
            Log.Debug("Wiping data");
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        /// <summary>
        /// Restores stored settings when the UI provides a blob, then raises OnReady and sends
        /// state.
        /// </summary>
        public void Ready(ReadyParams readyParams)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"NotifyOnReady with '{Shared.Utility.Json.Serializer.ToJson(readyParams)}'");
            }

            Log.Trace("Received ready");

            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info("Received storage blob from the UI.");
                _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
                // AutoSaml and NoIntroMessage are read back from the settings manager only after
                // the blob has been saved.
                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                if (AppSettings.NoIntroMessage)
                {
                    // With the intro message disabled, the portal banner is marked as already
                    // shown on the current session details, which is the default handler when no
                    // session exists.
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }
            OnReady?.Invoke();
            SendCurrentState();
            // Assigned only after OnReady and SendCurrentState have been raised.
            ShouldAutoLogin = readyParams.AutoLogin;
        }

        /// <summary>
        /// Set whether UI shall start the next time the controller starts
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Set whether to automatically open SAML in browser
        /// </summary>
        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }

        public void SetLocale(string locale)
        {
            Log.Info("Setting locale to " + locale + ".");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }

        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            // The version is only logged. Locale, os, deviceId and browser go to the system
            // information provider, and host is kept in AppSettings.
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            AppSettings.BrowserHost = host;
        }

        public Task<string> SaveLogsAsync() => _logPackageHandler.SaveLogsAsync();

        public void PortalIntroductionShown()
        {
            SessionCollectionLogic.PortalBannerShown();
        }

        /// <summary>
        /// Send stored settings to the primary consumer.
        /// </summary>
        /// <param name="secureStorageBlob">A blob of stored settings</param>
        public void SendStoredSettings(string secureStorageBlob)
        {
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        /// <summary>
        /// Persists the four user toggles from settings into the settings manager and refreshes UI
        /// state. When the settings manager runs as a service, nothing is persisted and no state is
        /// sent, although the caller has already changed AppSettings.
        /// </summary>
        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");
            if (_settingsManager.IsService)
            {
                return;
            }
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;
            // Turning pin caching off also removes the cached pin of the selected profile's
            // certificate, if that profile uses a CertificateProvider.
            if (!settings.PinCaching)
            {
                (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?.SecureCertificate?.RemoveCertificatePin();
            }
            SendCurrentState();
        }

        private void NotifyOnSuspendOrResume()
        {
            Log.Trace("[NotifyOnSuspendOrResume]");
            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }

		/// <summary>
		/// Updates the client according to platform.
		/// </summary>
		public async Task<(bool succeeded, ErrorMessage errorMessage)> StartUpdatingAsync()
		{
			// Marks the client as updating and notifies before awaiting the update. On success
			// IsClientUpdating stays true and any earlier error is cleared. On failure the error
			// text is stored and IsClientUpdating returns to false. State is sent again in both
			// cases, and the result tuple is returned unchanged.
			AppSettings.UpdateClientData.IsClientUpdating = true;
			SendCurrentState();
			var (succeeded, errorMessage) = await _versionUpdateLogic.StartUpdatingAsync().ConfigureAwait(false);
			if (succeeded)
			{
				AppSettings.UpdateClientData.HasError = false;
				AppSettings.UpdateClientData.ErrorMessage = null;
			}
			else
			{
				AppSettings.UpdateClientData.HasError = true;
				AppSettings.UpdateClientData.ErrorMessage = errorMessage.Message;
				AppSettings.UpdateClientData.IsClientUpdating = false;
			}
			SendCurrentState();
			return (succeeded, errorMessage);
		}

		public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            // Handles profile settings pushed for a collective. Null settings or a null collective
            // identifier end the call without sending state.
            Log.Trace("[NotifyOnProfileConfigurationReceived]");
            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }
            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }
            if (applyProfilesDirectly)
            {
                // Direct application also turns on auto-login, and does so before the
                // configuration is handled.
                ShouldAutoLogin = true;
            }
            var needsUserAction = SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly);
            // If SetupLogic needs the user to confirm, a user action is queued whose callback
            // applies the configurations saved on disk. Otherwise any such pending action is
            // removed.
            if (needsUserAction)
            {
                await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
            }
            else
            {
                await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
            }
            SendCurrentState();
        }

        private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
        {
            // Awaits every async subscriber through AsyncEvent before sending state.
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
            SendCurrentState();
        }

        private void NotifyOnSendSamlLink(string url, Guid? instance)
        {
            // Without an instance, only the first subscriber in the invocation list receives the
            // link, called dynamically with a null instance. With an instance, every subscriber is
            // invoked.
            Log.Trace("[NotifyOnSendSamlLink]");
            if (instance == null)
            {
                (OnSendSamlLink?.GetInvocationList().FirstOrDefault())?.DynamicInvoke(url, null);
            }
            else
            {
                OnSendSamlLink?.Invoke(url, instance);
            }
        }

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace("[NotifyOnSendWeblink]");
            OnSendWeblink?.Invoke(url);
        }

        private void NotifyOnWebStatusUpdated()
        {
            OnWebStatusUpdated?.Invoke();
        }

        private AppShortcutStore HandleSaveLogs(string systemTempDir)
        {
            // Lets the current session, if any, write extra information into the temp directory.
            // Returns the shortcut store to include, which is the default store when there is no
            // action center.
            CurrentSessionLogic?.LogExtraInfo(systemTempDir);
            return AppShortcutStore;
        }

        public bool ShouldAutoLogin { get; set; }
        /// <summary>
        /// Uses the null-forgiving operator, so it requires a current session; with none, reading
        /// it throws NullReferenceException.
        /// </summary>
        public bool IsProfileGroup => CurrentSessionLogic!.Profile.Grouping is not null;

        public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

        public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;

        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

        public string HelpUrl => CurrentSessionLogic?.HelpUrl;

        /// <summary>
        /// No current session counts as Idle.
        /// </summary>
        public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;

        public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

        /// <summary>
        /// Null when no session is current.
        /// </summary>
        public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

        /// <summary>
		/// Whether there's a pending update.
		/// </summary>
		public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();

        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }
	}
}
