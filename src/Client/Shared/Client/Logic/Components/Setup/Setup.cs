/*
 * Manages client profiles by combining secure storage, the settings manager and a session
 * collection. Stored profile JSON is read back through FetchAllProfiles or FetchProfile, while
 * writes serialize a profile and store it under its id. The session collection holds the in-memory
 * profile list and the selected profile, and selections and removals go into its queues rather
 * than taking effect at once. User approval is read from settings once, at construction, and both
 * the property and the setting are set together when the user accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;

namespace Shared.Client.Logic.Components.Setup
{
    public class Setup
    {
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage   _secureStorage;
        private readonly SessionCollection _sessionCollection;

        public bool Loading = true;

        /// <summary>
        /// True only after approval, and then only while the Loading flag is set or a session
        /// addition or selection is still queued; without approval it is always false.
        /// </summary>
        public bool SetupIsLoading => UserApproval && (Loading || HasPendingSessionCreation);
        public bool UserApproval { get; private set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Needs both approval and at least one profile in the session collection's in-memory list;
        /// stored profiles that were never synchronized do not count.
        /// </summary>
        public bool Created => UserApproval && Profiles.Any();

        public IEnumerable<Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts.ProfileMetaDataContract> ProfileContracts => _sessionCollection.PrioritizedProfileContracts;
        public List<Profile> Profiles => _sessionCollection.Profiles;
        public Profile SelectedProfile => _sessionCollection.SelectedProfile;

        public bool AreScriptsDisabled => _settingsManager.AreScriptsDisabled;
        public bool HasPendingVersionUpdate => _settingsManager.HasPendingVersionUpdate;

        private bool HasPendingSessionCreation => _sessionCollection.HasQueuedSessionAdditions() || _sessionCollection.HasQueuedSessionSelections();

        public Setup(ISettingsManager settingsManager, ISecureStorage secureStorage, SessionCollection sessionCollection)
        {
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _sessionCollection = sessionCollection;
            UserApproval = _settingsManager.HasUserApproval;
        }

        /// <summary>
        /// Sets the in-memory flag and the persisted setting, so a later Setup built from the same
        /// settings starts already approved.
        /// </summary>
        public void AcceptUserApproval()
        {
            UserApproval = true;
            _settingsManager.HasUserApproval = true;
        }

        public void UpdateIdentityProvider(IdentityProviders.IdentityProvider identityProvider)
        {
            // With no selected profile, neither the session collection nor storage is touched.
            if (SelectedProfile == null)
                return;

            _sessionCollection.UpdateIdentityProvider(identityProvider);
            // Persists the selected profile's JSON after the collection has been given the new
            // provider.
            _secureStorage.StoreProfile(SelectedProfile.Id, SelectedProfile.ToJsonString());
        }

        /// <summary>
        /// Reads every stored profile and hands the full list to the session collection to
        /// reconcile its sessions.
        /// </summary>
        public void Preload()
        {
            var profiles = FetchAllProfiles();
            _sessionCollection.SynchronizeSessions(profiles);
        }

        private Profile FetchProfile(string id)
        {
            // A stored entry that is missing or cannot be converted yields null, which is logged
            // here and returned to the caller.
            if (_secureStorage.LoadProfile(id).ToProfileSafe()  is not { } profile)
            {
                Debug.Log.Info($"Failed to find profile with ID '{id}'.");
                return null;
            }

            return profile;
        }

        /// <summary>
        /// A missing profile returns quietly. Only the listed exception types are logged and
        /// swallowed, and any other exception reaches the caller. StartupProfile is assigned only
        /// while it is still null, so the first profile restored here keeps it.
        /// </summary>
        public void SetProfile(string id)
        {
            try
            {
                if (FetchProfile(id) is not { } profile)
                {
                    return;
                }
                SetProfile(profile);
                _sessionCollection.StartupProfile ??= profile;
            }
            catch (Exception e) when (e is ArgumentNullException or ErrorMessageException or FormatException or NotSupportedException or UrlException)
            {
                Debug.Log.Error($"Restore invalid profile (ID: {id}): {e.Message}.");
            }
        }

        /// <summary>
        /// Records the id in settings and queues the selection; until the queue is processed,
        /// SetupIsLoading stays true. The profile itself is not stored here.
        /// </summary>
        public void SetProfile(Profile profile)
        {
            _settingsManager.Profile = profile.Id;
            _sessionCollection.QueueSessionSelection(profile);
        }

        /// <summary>
        /// Matches sessions that share the selected profile's group id, or whose profile has the
        /// same id. Example: if the selected profile A is in group G1, a session for profile B in
        /// G1 is included, while one for an ungrouped profile C is not.
        /// </summary>
        public List<ISessionLogic> GetSessionsForCurrentProfile()
        {
            var profile = _sessionCollection.SelectedProfile;
            return _sessionCollection.SessionLogics.Where(s =>
                    (s.Profile.Grouping != null
                     && profile.Grouping != null
                     && s.Profile.Grouping.GroupId == profile.Grouping.GroupId)
                    || s.Profile.Id == profile.Id)
                .ToList();
        }

        public void ResetAllUnavailableAtForCurrentProfileGroup()
        {
            GetSessionsForCurrentProfile()
            .ForEach(s =>
            {
                // MinValue resets the unavailable timestamp for every matched session, and each
                // one's login error is cleared as well.
                s.UnavailableAt = DateTimeOffset.MinValue;
                s.ClearLoginErrorMessage();
            });
        }

        public void SynchronizeProfile(Profile profile) => _sessionCollection.SynchronizeProfilesMetadata(new List<Profile> { profile });

        /// <summary>
        /// A null profile only logs a warning. Otherwise it removes the stored profile, then the
        /// credentials (skipped when running as a service), then the OIDC refresh token, and
        /// finally queues the session removal.
        /// </summary>
        public void RemoveProfile(Profile profile)
        {
            if (profile == null)
            {
                Debug.Log.Warn("Not possible to remove non existing profiles");
                return;
            }

            Debug.Log.Info($"Removing {profile.ToLogString()}.");
            _secureStorage.RemoveProfile(profile.Id);

            if (!_settingsManager.IsService)
            {
                _secureStorage.RemoveCredentials(profile.Id);
            }

            // The refresh token is keyed by the identity provider's name rather than the profile
            // id.
            _secureStorage.RemoveOidcRefreshToken(profile.IdentityProvider.Name);

            _sessionCollection.QueueSessionRemoval(profile);
        }

        public List<Profile> FetchAllProfiles()
        {
            var profileIds = _secureStorage.FetchProfileIds();
            // Loads the JSON for each stored id, and ToProfilesSafe converts the whole sequence
            // into profiles.
            return profileIds.Select(id => _secureStorage.LoadProfile(id)).ToProfilesSafe();
        }

        private void SafeStoreProfile(Profile newProfile)
        {
            try
            {
                var profiles = FetchAllProfiles();
                // Compared against every stored profile before writing, so a clash is resolved by
                // RenameIfExists before the store.
                newProfile.RenameIfExists(profiles);
                _secureStorage.StoreProfile(newProfile.Id, newProfile.ToJsonString());
            }
            catch (Exception e) when (e is ArgumentNullException or FormatException or UrlException)
            {
                Debug.Log.Error("Failed to store profile: " + e.Message + ".");
            }
        }

        public void StoreProfile(Profile profile, string newCertificate)
        {
            // Providers that support remember-me take the settings default before the profile is
            // stored.
            if ( profile.IdentityProvider is IdentityProviders.Interfaces.IRememberMe identityProviderWithRememberMe )
            {
                identityProviderWithRememberMe.RememberMe = _settingsManager.DefaultRememberMe;
            }

            SafeStoreProfile(profile);

            // A null certificate means there is nothing new to store. Otherwise the certificate is
            // keyed by the controller URL's host.
            if (newCertificate is not null)
            {
                _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, newCertificate);
            }
        }

        /// <summary>
        /// Scans the stored profiles in order and returns the first whose URL equals controllerUrl
        /// and whose provider name matches exactly; returns null when none matches.
        /// </summary>
        public Profile FindProfile(Uri controllerUrl, string identityProviderName)
        {
            foreach (var profile in FetchAllProfiles())
            {
                if (profile.ControllerUrl.Url.Equals(controllerUrl) && profile.IdentityProvider.Name == identityProviderName)
                {
                    return profile;
                }
            }

            return null;
        }

        public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profiles)
        {
            var configuringCollectiveId = configuringCollectiveIdentifier.ToString();
            var profilesJson = Utility.Json.Serializer.ToJson(profiles);
            _secureStorage.StoreProfileConfiguration(configuringCollectiveId, profilesJson);
        }

        /// <summary>
        /// Clears the pending configurations from storage; ToList enumerates the returned sequence
        /// and the result is discarded.
        /// </summary>
        public void DeleteProfileConfigurations() => _secureStorage.GetAndDeleteProfileConfigurations()?.ToList();

        public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint)
        {
            // Only in-memory profiles are checked, using exact case-sensitive equality, and each
            // match is cleared and stored again.
            foreach (var profile in Profiles.Where(profile => profile.ConfiguringCollective == caFingerprint))
            {
                Debug.Log.Info($"Removing ConfiguringCollective from {profile.ToLogString()}.");
                profile.ConfiguringCollective = null;
                _secureStorage.StoreProfile(profile.Id, profile.ToJsonString());
            }
        }

        public IEnumerable<(ConfiguringCollectiveIdentifier, List<ProfileContract>)> GetAndDeleteProfileConfigurations()
        {
            var configurations = new List<(ConfiguringCollectiveIdentifier, List<ProfileContract>)>();
            // A null result from storage is treated as empty.
            foreach (var (id, configurationJson) in _secureStorage.GetAndDeleteProfileConfigurations() ?? Array.Empty<(string, string)>())
            {
                try
                {
                    var configuration = Utility.Json.Serializer.ToArray<ProfileContract>(configurationJson);
                    configurations.Add((new ConfiguringCollectiveIdentifier(id), configuration));
                }
                catch (Exception e) when (e is FormatException or System.Text.Json.JsonException) {
                    Debug.Log.Error("Failed to apply profile configuration: " + e.Message);
                }
            }
            return configurations;
        }

        public void ClearRememberMe()
        {
            // With no selected profile this is null, the type check fails and nothing changes.
            var identityProvider = SelectedProfile?.IdentityProvider;
            if ( identityProvider is IdentityProviders.Interfaces.IRememberMe identityProviderWithRememberMe )
            {
                identityProviderWithRememberMe.RememberMe = false;
                _sessionCollection.UpdateIdentityProvider(identityProvider);
                _secureStorage.StoreProfile(SelectedProfile.Id, SelectedProfile.ToJsonString());
            }
        }

        public void MigrateProfilesCaFingerprints(string currentCaCertificateFingerprint, string nextCaCertificateFingerprint)
        {
            var profiles = FetchAllProfiles();
            bool migrated = false;
            foreach (var profile in profiles)
            {
                bool updated = false;
                // Both fields are compared case-insensitively. Example: with current "AB" and a
                // CaFingerprint of "ab", the fingerprint is replaced by
                // nextCaCertificateFingerprint and the profile is stored again.
                if (currentCaCertificateFingerprint.Equals(profile.CaFingerprint, StringComparison.InvariantCultureIgnoreCase))
                {
                    profile.CaFingerprint = nextCaCertificateFingerprint;
                    updated = true;
                }
                if (currentCaCertificateFingerprint.Equals(profile.ConfiguringCollective, StringComparison.InvariantCultureIgnoreCase))
                {
                    profile.ConfiguringCollective = nextCaCertificateFingerprint;
                    updated = true;
                }

                if (updated)
                {
                    migrated = true;
                    _secureStorage.StoreProfile(profile.Id, profile.ToJsonString());
                }
            }
            // Runs only if at least one profile changed. It then synchronizes metadata for the
            // full fetched list, including unchanged profiles, and discards any pending profile
            // configurations.
            if (migrated)
            {
                _sessionCollection.SynchronizeProfilesMetadata(profiles);
                _secureStorage.GetAndDeleteProfileConfigurations();
            }
        }

        public async Task ReloadProfilesForWebAsync()
        {
            // Storage is wiped before the sessions are cleared.
            _secureStorage.Wipe();
            await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
        }
    }
}
