using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// Holds the known profiles and the session logics created for them. Additions, removals and selections are
    /// queued here (from any thread) and carried out by <see cref="SessionCollectionLogic"/> on the logic thread.
    /// Profiles with the same <see cref="ProfileGrouping.GroupId"/> form a group: one of them is selected by weight
    /// and reachability; weight 0 marks a fallback profile.
    /// </summary>
    public class SessionCollection
    {
        private readonly object _lock = new();
        private readonly List<Profile> _profiles = new();
        private readonly Queue<Profile> _queuedAdditions = new();
        private readonly Queue<Profile> _queuedRemovals = new();
        private readonly Queue<Profile> _queuedSelections = new();
        private ISessionLogic _currentSessionLogic;
        private Profile _selectedProfile;

        public event SessionChangingDelegate OnSessionChanging;

        public event StartProfileSwitchDelegate OnStartProfileSwitch;

        /// <summary>
        /// A copy of the known profiles.
        /// </summary>
        public List<Profile> Profiles
        {
            get
            {
                lock (_lock)
                {
                    return _profiles.ToList();
                }
            }
        }

        public Profile SelectedProfile
        {
            get
            {
                lock (_lock)
                {
                    return _selectedProfile;
                }
            }
        }

        /// <summary>
        /// The profile selected when the client started.
        /// </summary>
        public Profile StartupProfile { get; set; }

        public ISessionLogic CurrentSessionLogic
        {
            get => _currentSessionLogic;
            set
            {
                if (!ReferenceEquals(_currentSessionLogic, value))
                {
                    // Raised before the change, so listeners can still detach from the previous session.
                    OnSessionChanging?.Invoke(value);
                    _currentSessionLogic = value;
                }

                lock (_lock)
                {
                    _selectedProfile = value?.Profile;
                }
            }
        }

        public List<ISessionLogic> SessionLogics { get; } = new();

        /// <summary>
        /// The profiles as shown to the user: every ungrouped profile, and one profile per group (the selected one
        /// if it is in the group, otherwise the one with the highest weight).
        /// </summary>
        public IEnumerable<ProfileMetaDataContract> PrioritizedProfileContracts
        {
            get
            {
                List<Profile> profiles;
                Profile selected;
                lock (_lock)
                {
                    profiles = _profiles.ToList();
                    selected = _selectedProfile;
                }

                var shown = new List<Profile>();
                foreach (var profile in profiles)
                {
                    if (profile.Grouping?.GroupId == null)
                    {
                        shown.Add(profile);
                        continue;
                    }

                    if (shown.Any(p => IsSameGroup(p, profile)))
                    {
                        continue;
                    }

                    var group = profiles.Where(p => IsSameGroup(p, profile)).ToList();
                    shown.Add(group.FirstOrDefault(p => p.Equals(selected))
                              ?? group.OrderByDescending(p => p.Grouping.Weight).First());
                }

                return shown.Select(profile => profile.CreateOutgoingContract()).ToList();
            }
        }

        public async Task ClearSessionsAsync()
        {
            List<ISessionLogic> sessions;
            lock (_lock)
            {
                _profiles.Clear();
                _queuedAdditions.Clear();
                _queuedRemovals.Clear();
                _queuedSelections.Clear();
                _selectedProfile = null;
                sessions = SessionLogics.ToList();
                SessionLogics.Clear();
            }

            CurrentSessionLogic = null;
            foreach (var session in sessions)
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The profile to use when none is selected or when <paramref name="current"/> goes away: another profile
        /// of the group of <paramref name="current"/>, else the startup profile, else the first profile.
        /// Fallback profiles (weight 0) come last within a group. Null when there is no other profile.
        /// </summary>
        public Profile GetFirstPrioritizedProfile(Profile current = null)
        {
            List<Profile> candidates;
            lock (_lock)
            {
                candidates = _profiles.Where(profile => !profile.Equals(current)).ToList();
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            if (current?.Grouping?.GroupId != null)
            {
                var sameGroup = candidates.Where(profile => IsSameGroup(profile, current))
                    .OrderByDescending(profile => profile.Grouping.Weight)
                    .FirstOrDefault();
                if (sameGroup != null)
                {
                    return sameGroup;
                }
            }

            var startupProfile = StartupProfile;
            if (startupProfile != null && candidates.Contains(startupProfile))
            {
                return candidates.First(profile => profile.Equals(startupProfile));
            }

            var first = candidates[0];
            if (first.Grouping?.GroupId == null)
            {
                return first;
            }

            return candidates.Where(profile => IsSameGroup(profile, first))
                .OrderByDescending(profile => profile.Grouping.Weight)
                .First();
        }

        public bool HasQueuedSessionAdditions()
        {
            lock (_lock)
            {
                return _queuedAdditions.Count > 0;
            }
        }

        public bool HasQueuedSessionSelections()
        {
            lock (_lock)
            {
                return _queuedSelections.Count > 0;
            }
        }

        /// <summary>
        /// Forgets the profile at once, drops its pending selections and queues the removal of its session, if it has one
        /// (it stays the selected profile until its session is removed on the logic thread).
        /// </summary>
        public void QueueSessionRemoval(Profile profile)
        {
            if (profile == null)
            {
                return;
            }

            lock (_lock)
            {
                _profiles.Remove(profile);
                if (profile.Equals(StartupProfile))
                {
                    StartupProfile = null;
                }

                _queuedRemovals.Enqueue(profile);
                var selections = _queuedSelections.Where(p => !profile.Equals(p)).ToList();
                _queuedSelections.Clear();
                selections.ForEach(_queuedSelections.Enqueue);
            }
        }

        /// <summary>
        /// Queues the switch to <paramref name="profile"/>, unless its removal is queued; an unknown profile is added to the
        /// collection as in <see cref="SynchronizeSessions"/>. It becomes the selected profile when its session (or one of
        /// its group) becomes the current one.
        /// </summary>
        public void QueueSessionSelection(Profile profile)
        {
            if (profile == null)
            {
                return;
            }

            lock (_lock)
            {
                if (_queuedRemovals.Contains(profile))
                {
                    return;
                }

                var known = _profiles.FirstOrDefault(p => p.Equals(profile));
                if (known == null)
                {
                    AddProfile(profile);
                    known = profile;
                }

                _queuedSelections.Enqueue(known);
            }

            OnStartProfileSwitch?.Invoke();
        }

        /// <summary>
        /// Updates the stored data of the known profiles (the instances used by the sessions) from <paramref name="profiles"/>.
        /// </summary>
        public void SynchronizeProfilesMetadata(List<Profile> profiles)
        {
            lock (_lock)
            {
                foreach (var profile in profiles)
                {
                    var known = _profiles.FirstOrDefault(p => p.Equals(profile));
                    if (known == null || ReferenceEquals(known, profile))
                    {
                        continue;
                    }

                    CopyMetadata(profile, known);
                }
            }
        }

        /// <summary>
        /// Makes <paramref name="profiles"/> the known profiles: vanished profiles are removed (with their sessions),
        /// known ones are updated and new ones added. Sessions of new grouped profiles are created ahead, as the
        /// selection of a group chooses among the sessions of the group.
        /// </summary>
        public void SynchronizeSessions(List<Profile> profiles)
        {
            lock (_lock)
            {
                foreach (var vanished in _profiles.Where(known => !profiles.Contains(known)).ToList())
                {
                    Log.Info($"Removing vanished {vanished.ToLogString()}.");
                    _profiles.Remove(vanished);
                    _queuedRemovals.Enqueue(vanished);
                }

                foreach (var profile in profiles)
                {
                    var known = _profiles.FirstOrDefault(p => p.Equals(profile));
                    if (known != null)
                    {
                        CopyMetadata(profile, known);
                        continue;
                    }

                    AddProfile(profile);
                }
            }
        }

        /// <summary>
        /// Adds a new profile (under the lock); the session of a grouped one is created ahead, as the selection of a
        /// group chooses among the sessions of the group.
        /// </summary>
        private void AddProfile(Profile profile)
        {
            _profiles.Add(profile);
            if (profile.Grouping?.GroupId != null)
            {
                _queuedAdditions.Enqueue(profile);
            }
        }

        public bool TryDequeueSessionAddition(out Profile profile)
        {
            lock (_lock)
            {
                return _queuedAdditions.TryDequeue(out profile);
            }
        }

        public bool TryDequeueSessionRemoval(out ISessionLogic session)
        {
            lock (_lock)
            {
                while (_queuedRemovals.TryDequeue(out var profile))
                {
                    session = SessionLogics.FirstOrDefault(s => profile.Equals(s.Profile));
                    if (session != null)
                    {
                        return true;
                    }
                }
            }

            session = null;
            return false;
        }

        public bool TryDequeueSessionSelection(out Profile profile)
        {
            lock (_lock)
            {
                return _queuedSelections.TryDequeue(out profile);
            }
        }

        public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
        {
            sessionLogic = SessionLogics.FirstOrDefault(s => s.Profile.Equals(profile));
            return sessionLogic != null;
        }

        /// <summary>
        /// The sessions of the group of <paramref name="profile"/>, or its own session when it is not grouped.
        /// </summary>
        public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
        {
            sessionLogics = profile?.Grouping?.GroupId == null
                ? SessionLogics.Where(s => s.Profile.Equals(profile)).ToList()
                : SessionLogics.Where(s => IsSameGroup(s.Profile, profile)).ToList();
            return sessionLogics.Count > 0;
        }

        public void UpdateIdentityProvider(IdentityProvider identityProvider)
        {
            lock (_lock)
            {
                if (_selectedProfile != null)
                {
                    _selectedProfile.IdentityProvider = identityProvider;
                }
            }
        }

        private static bool IsSameGroup(Profile profile, Profile other)
        {
            return profile.Grouping?.GroupId != null
                   && string.Equals(profile.Grouping.GroupId, other.Grouping?.GroupId, StringComparison.Ordinal);
        }

        private static void CopyMetadata(Profile source, Profile target)
        {
            target.Name = source.Name;
            target.CaFingerprint = source.CaFingerprint;
            target.ConfiguringCollective = source.ConfiguringCollective;
            target.Grouping = source.Grouping;
        }
    }
}
