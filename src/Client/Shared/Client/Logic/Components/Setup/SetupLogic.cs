using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup
{
    /// <summary>
    /// Profile setup: loads the stored profiles, turns the profile links of the settings into profiles, creates,
    /// selects and removes profiles, and applies the profile configurations pushed by administrators (collectives).
    /// A new profile is checked against its controller first (CA fingerprint, identity provider).
    /// </summary>
    public class SetupLogic
    {
        private static readonly TimeSpan RetryUnavailableDelay = TimeSpan.FromMinutes(1);

        private readonly Setup _setup;
        private readonly ISettingsManager _settingsManager;
        private readonly Func<ControllerLoginApi> _controllerLoginApiFactory;
        private readonly object _retrieveLock = new();
        private Task _retrieveTask;
        private bool _migrationPending;

        public SetupLogic(Setup setup, ISettingsManager settingsManager, Func<ControllerLoginApi> controllerLoginApiFactory)
        {
            _setup = setup;
            _settingsManager = settingsManager;
            _controllerLoginApiFactory = controllerLoginApiFactory;
            _migrationPending = GetProfileLinksFromSettings().Any();
        }

        public event InitializeSetupResultDelegate OnInitializeSetupResult;

        public event System.Action OnSetupUpdated;

        public event System.Action OnSetupWillBeUpdated;

        /// <summary>
        /// Profile links of the settings are still to be turned into profiles.
        /// </summary>
        public bool WillMigrate => _migrationPending;

        /// <summary>
        /// One tick of the setup state. Retrieves the setup once; returns true when there is a profile to work with.
        /// </summary>
        public bool Process(Time currentTime)
        {
            if (!_setup.UserApproval)
            {
                return false;
            }

            Task retrieveTask;
            lock (_retrieveLock)
            {
                retrieveTask = _retrieveTask ??= RetrieveSetupInternalAsync();
            }

            if (!retrieveTask.IsCompleted)
            {
                return false;
            }

            return _setup.Created;
        }

        public Task AcceptUserApprovalAsync()
        {
            Log.Info("User approval accepted.");
            _setup.AcceptUserApproval();
            OnSetupUpdated?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Applies the stored profile configurations of the collectives: profiles a collective no longer configures
        /// are removed, newly configured ones are created.
        /// </summary>
        public async Task ApplyProfileConfigurationsFromDiskAsync()
        {
            var configurations = _setup.GetAndDeleteProfileConfigurations().ToList();
            if (configurations.Count == 0)
            {
                return;
            }

            foreach (var (identifier, contracts) in configurations)
            {
                var fingerprint = identifier.Fingerprint;
                Log.Info($"Applying profile configuration of collective '{fingerprint}' with {contracts?.Count ?? 0} profile(s).");
                var urlConfigurations = ParseProfileContracts(contracts);

                foreach (var profile in ProfilesConfiguredBy(fingerprint))
                {
                    if (!urlConfigurations.Any(configuration => Matches(profile, configuration)))
                    {
                        _setup.RemoveProfile(profile);
                    }
                }

                foreach (var urlConfiguration in urlConfigurations)
                {
                    if (ProfilesConfiguredBy(fingerprint).Any(profile => Matches(profile, urlConfiguration)))
                    {
                        continue;
                    }

                    try
                    {
                        await CreateProfileAsync(urlConfiguration, fingerprint).ConfigureAwait(false);
                    }
                    catch (ErrorMessageException e)
                    {
                        Log.Error($"Failed to create configured profile for '{urlConfiguration.ControllerUrl}': {e.Message}");
                    }
                }
            }

            _setup.Preload();
            OnSetupUpdated?.Invoke();
        }

        /// <summary>
        /// Creates (and selects) a profile from a profile link; an existing ungrouped profile for the same
        /// controller and identity provider is selected instead.
        /// </summary>
        public async Task<Profile> CreateNewProfileAsync(string url)
        {
            UrlConfiguration urlConfiguration;
            try
            {
                var adminControlledCollectives = ListProfiles().Select(profile => profile.ConfiguringCollective)
                    .Where(collective => !string.IsNullOrEmpty(collective)).Distinct().ToList();
                UrlFormatter.ValidateControllerUrl(url, adminControlledCollectives, out urlConfiguration);
            }
            catch (UrlException e)
            {
                Log.Warn($"Invalid profile link: {e.Message}");
                throw new ErrorMessageException(e.UserFriendlyError);
            }

            var existing = _setup.FindProfile(urlConfiguration.ControllerUrl.Url, urlConfiguration.IdentityProviderName);
            if (existing is { Grouping: null })
            {
                Log.Info($"Profile link belongs to the existing {existing.ToLogString()}.");
                _setup.SetProfile(existing);
                OnSetupUpdated?.Invoke();
                return existing;
            }

            var profile = await CreateProfileAsync(urlConfiguration, null).ConfigureAwait(false);
            _setup.SetProfile(profile);
            OnSetupUpdated?.Invoke();
            return profile;
        }

        public Profile FindProfile(string url, string identityProviderName)
        {
            return _setup.FindProfile(new Uri(url), identityProviderName);
        }

        /// <summary>
        /// Takes the profile settings a collective sent with an authorization. Returns true when changed profiles
        /// wait for the user's approval; with <paramref name="applyProfilesDirectly"/> they are applied at once.
        /// </summary>
        public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,
            ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            var fingerprint = configuringCollectiveIdentifier.Fingerprint;
            var controlledCollectives = (_settingsManager.ProfilesControlledByAdminCollectives ?? Array.Empty<string>()).ToList();
            var isControlled = controlledCollectives.Contains(fingerprint, StringComparer.OrdinalIgnoreCase);

            if (!profileSettings.ControlledByAdmin)
            {
                if (isControlled)
                {
                    Log.Info($"Collective '{fingerprint}' no longer configures the profiles.");
                    _settingsManager.ProfilesControlledByAdminCollectives = controlledCollectives
                        .Where(collective => !string.Equals(collective, fingerprint, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    _setup.RemoveConfiguringCollectiveForCaFingerprint(fingerprint);
                }

                return false;
            }

            if (!isControlled)
            {
                controlledCollectives.Add(fingerprint);
                _settingsManager.ProfilesControlledByAdminCollectives = controlledCollectives;
            }

            var contracts = profileSettings.Profiles ?? new List<ProfileContract>();
            var urlConfigurations = ParseProfileContracts(contracts);
            var configuredProfiles = ProfilesConfiguredBy(fingerprint);
            var unchanged = configuredProfiles.Count == urlConfigurations.Count
                            && urlConfigurations.All(configuration => configuredProfiles.Any(profile => Matches(profile, configuration)));
            if (unchanged)
            {
                return false;
            }

            Log.Info($"Collective '{fingerprint}' sent a changed profile configuration (apply directly: {applyProfilesDirectly}).");
            _setup.StoreProfileConfiguration(configuringCollectiveIdentifier, contracts);
            if (applyProfilesDirectly)
            {
                _ = ApplyProfileConfigurationsFromDiskAsync();
                return false;
            }

            return true;
        }

        public List<Profile> ListProfiles()
        {
            return _setup.Profiles;
        }

        /// <summary>
        /// Selects the selected profile (group) again, so the session is chosen anew.
        /// </summary>
        public void RefreshSelectedProfile()
        {
            var profile = _setup.SelectedProfile;
            if (profile == null)
            {
                return;
            }

            Log.Info($"Refreshing the selection of {profile.ToLogString()}.");
            _setup.SetProfile(profile);
        }

        public async Task ReloadProfilesForWebAsync()
        {
            Log.Info("Reloading profiles.");
            OnSetupWillBeUpdated?.Invoke();
            await _setup.ReloadProfilesForWebAsync().ConfigureAwait(false);
            await RetrieveSetupAsync().ConfigureAwait(false);
        }

        public Task RemoveProfileAsync(Profile profile)
        {
            _setup.RemoveProfile(profile);
            OnSetupUpdated?.Invoke();
            return Task.CompletedTask;
        }

        public void ResetAllUnavailableAtForCurrentProfileGroup()
        {
            if (_setup.SelectedProfile == null)
            {
                return;
            }

            _setup.ResetAllUnavailableAtForCurrentProfileGroup();
        }

        /// <summary>
        /// Loads the setup again (stored profiles, profile links of the settings, stored profile configurations).
        /// </summary>
        public Task RetrieveSetupAsync()
        {
            lock (_retrieveLock)
            {
                var previous = _retrieveTask ?? Task.CompletedTask;
                _retrieveTask = previous.ContinueWith(_ => RetrieveSetupInternalAsync(), TaskScheduler.Default).Unwrap();
                return _retrieveTask;
            }
        }

        public Task SetProfileAsync(string id)
        {
            _setup.SetProfile(id);
            OnSetupUpdated?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Whether a session running on a fallback profile should try to get back to a primary profile of its
        /// group: true when the group has a primary profile that has not been found unavailable recently.
        /// </summary>
        public bool ShouldTryReconnectOnTokenRenewal()
        {
            var now = DateTimeOffset.UtcNow;
            return _setup.GetSessionsForCurrentProfile()
                .Any(session => session.Profile.Grouping?.Weight > 0 && now - session.UnavailableAt > RetryUnavailableDelay);
        }

        private async Task RetrieveSetupInternalAsync()
        {
            OnSetupWillBeUpdated?.Invoke();
            _setup.Loading = true;
            string error = null;
            try
            {
                _setup.Preload();
                await ApplyProfileConfigurationsFromDiskAsync().ConfigureAwait(false);
                var migrated = await CreateProfilesFromSettingsAsync().ConfigureAwait(false);
                _setup.Preload();
                SelectStartupProfile(migrated);
            }
            catch (ErrorMessageException e)
            {
                error = e.Message;
            }
            catch (Exception e) when (e is UriFormatException or FormatException)
            {
                error = e.Message;
            }
            finally
            {
                _migrationPending = false;
                _setup.Loading = false;
            }

            if (error != null)
            {
                Log.Error($"Failed to retrieve the setup: {error}");
            }

            _setup.ErrorMessage = error;
            OnInitializeSetupResult?.Invoke(error);
            OnSetupUpdated?.Invoke();
        }

        /// <summary>
        /// Creates the profiles of the profile links in the settings that do not exist yet. Returns the first of them.
        /// </summary>
        private async Task<Profile> CreateProfilesFromSettingsAsync()
        {
            Profile first = null;
            ErrorMessageException firstError = null;
            foreach (var link in GetProfileLinksFromSettings())
            {
                try
                {
                    var urlConfiguration = UrlFormatter.Parse(link);
                    var existing = _setup.FindProfile(urlConfiguration.ControllerUrl.Url, urlConfiguration.IdentityProviderName);
                    if (existing != null)
                    {
                        continue;
                    }

                    Log.Info($"Creating profile from the settings for '{urlConfiguration.ControllerUrl}'.");
                    var profile = await CreateProfileAsync(urlConfiguration, null).ConfigureAwait(false);
                    first ??= profile;
                }
                catch (UrlException e)
                {
                    Log.Error($"Invalid profile link in the settings: {e.Message}");
                    firstError ??= new ErrorMessageException(e.UserFriendlyError);
                }
                catch (ErrorMessageException e)
                {
                    Log.Error($"Failed to create profile from the settings: {e.Message}");
                    firstError ??= e;
                }
            }

            if (firstError != null)
            {
                throw firstError;
            }

            return first;
        }

        private void SelectStartupProfile(Profile migrated)
        {
            var profiles = _setup.Profiles;
            if (_setup.SelectedProfile != null && profiles.Contains(_setup.SelectedProfile))
            {
                return;
            }

            var stored = profiles.FirstOrDefault(profile => profile.Id == _settingsManager.Profile);
            var startupProfile = stored ?? migrated;
            if (startupProfile == null)
            {
                return;
            }

            Log.Info($"Selecting {startupProfile.ToLogString()}.");
            _setup.SetProfile(startupProfile.Id);
        }

        private IEnumerable<string> GetProfileLinksFromSettings()
        {
            var links = new List<string>();
            if (_settingsManager.ControllerUrl != null)
            {
                links.Add(_settingsManager.ControllerUrl.OriginalString);
            }

            if (_settingsManager.DefaultProfiles != null)
            {
                links.AddRange(_settingsManager.DefaultProfiles.Where(link => !string.IsNullOrWhiteSpace(link)));
            }

            return links.Distinct();
        }

        /// <summary>
        /// Checks the controller of the link (CA fingerprint, identity provider) and stores the new profile.
        /// </summary>
        private async Task<Profile> CreateProfileAsync(UrlConfiguration urlConfiguration, string configuringCollective)
        {
            var controllerLoginApi = _controllerLoginApiFactory();
            try
            {
                Profile profile = null;
                string newCertificate = null;
                await Task.Run(() =>
                {
                    controllerLoginApi.InitializeController(urlConfiguration.ControllerUrl,
                        urlConfiguration.CaFingerprint,
                        urlConfiguration.IdentityProviderName,
                        urlConfiguration.NextCaFingerprint,
                        out var identityProvider,
                        out newCertificate,
                        out var newCertificateFingerprint);

                    profile = new Profile
                    {
                        Name = string.IsNullOrEmpty(urlConfiguration.Name)
                            ? urlConfiguration.ControllerUrl.Url.Host
                            : urlConfiguration.Name,
                        ControllerUrl = urlConfiguration.ControllerUrl,
                        IdentityProvider = identityProvider,
                        CaFingerprint = newCertificateFingerprint ?? urlConfiguration.CaFingerprint,
                        ConfiguringCollective = configuringCollective,
                        Grouping = urlConfiguration.GroupId == null
                            ? null
                            : new ProfileGrouping { GroupId = urlConfiguration.GroupId, Weight = urlConfiguration.GroupWeight }
                    };
                }).ConfigureAwait(false);

                _setup.StoreProfile(profile, newCertificate);
                Log.Info($"Created {profile.ToLogString()}.");
                return profile;
            }
            finally
            {
                controllerLoginApi.Dispose();
            }
        }

        private List<Profile> ProfilesConfiguredBy(string fingerprint)
        {
            return _setup.Profiles
                .Where(profile => string.Equals(profile.ConfiguringCollective, fingerprint, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static List<UrlConfiguration> ParseProfileContracts(IEnumerable<ProfileContract> contracts)
        {
            var urlConfigurations = new List<UrlConfiguration>();
            foreach (var contract in contracts ?? Enumerable.Empty<ProfileContract>())
            {
                try
                {
                    urlConfigurations.Add(UrlFormatter.Parse(contract.Url));
                }
                catch (UrlException e)
                {
                    Log.Warn($"Ignoring invalid configured profile link: {e.Message}");
                }
            }

            return urlConfigurations;
        }

        private static bool Matches(Profile profile, UrlConfiguration urlConfiguration)
        {
            return profile.ControllerUrl.Url.Equals(urlConfiguration.ControllerUrl.Url)
                   && profile.IdentityProvider?.Name == urlConfiguration.IdentityProviderName;
        }
    }
}
