/*
 * Keeps one SiteLogic per site id in step with status snapshots and drives them each cycle.
 * SynchronizeSitesAsync adds and removes sites when told the set changed, then runs every site
 * needing work in parallel on the thread pool. It marks Status Idle when all sites are connected,
 * and raises OnAllSitesUnavailableAsync after all sites have stayed unreachable for more than a
 * minute. As an IClientAppSourcesProvider it reports the sites' ClientAppSources only after a
 * change, using a flag set by each source's OnSourceChanged event plus a site count. The
 * dictionary doubles as the lock for that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites
{
    public class SitesLogic : IClientAppSourcesProvider, IAsyncDisposable
    {
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        /// <summary>
        /// Time all sites were first seen unreachable. It is cleared after the event fires, when
        /// any site becomes reachable, or through ResetAllSitesDownTimeStamp.
        /// </summary>
        private DateTimeOffset? _allSitesDownTimeStamp;

        /// <summary>
        /// Keyed by site id. Also the lock object guarding _appSourceChanged and _appSourceCount.
        /// </summary>
        private readonly Dictionary<string, SiteLogic> _siteLogics;
        private bool _appSourceChanged;
        /// <summary>
        /// Site count at the last report, so an added or removed site triggers a report even
        /// without a source event.
        /// </summary>
        private int _appSourceCount;

        public SitesLogic(IGatewayLogicFactory gatewayLogicFactory)
        {
            _gatewayLogicFactory = gatewayLogicFactory;

            _allSitesDownTimeStamp = null;
            _siteLogics = new Dictionary<string, SiteLogic>();
            // Starts Working; only SynchronizeSitesAsync sets it to Idle.
            Status = LogicStatus.Working;
        }

        public LogicStatus Status { get; private set; }

        public event Func<Task> OnAllSitesUnavailableAsync;

        /// <summary>
        /// Returns connection status of all sites
        /// </summary>
        public SessionLogic.ConnectedSitesStatus GetConnectedSites()
        {
            var connections = _siteLogics.Values.Count(logic => logic.IsConnected);

            // With no sites the count is 0, so the result is None.
            if (connections == 0)
            {
                return SessionLogic.ConnectedSitesStatus.None;
            }

            // E.g. 3 sites with 2 connected gives Some; all 3 connected gives All.
            return connections == _siteLogics.Values.Count
                ? SessionLogic.ConnectedSitesStatus.All
                : SessionLogic.ConnectedSitesStatus.Some;
        }

        /// <summary>
        /// Returns sites and their connection status
        /// </summary>
        public List<Vpn.Site> GetSites()
        {
            // Builds a fresh Vpn.Site per site with a snapshot of Connected, Unreachable and
            // TrafficMode, in dictionary enumeration order.
            return _siteLogics?.Select(pair => pair.Value)
                .Select(siteLogic => new Vpn.Site(siteLogic.SiteInfo)
                    {
                        Connected = siteLogic.IsConnected,
                        Unreachable = siteLogic.Unreachable,
                        TrafficMode = siteLogic.TrafficMode
                    }
                ).ToList();
        }

        /// <summary>
        /// Returns client app sources if they have changed.
        /// </summary>
        public bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources)
        {
            lock (_siteLogics)
            {
                // No report when no event has fired and the count matches. E.g. 3 sites last time
                // and 2 now returns true even with the flag clear.
                if (!_appSourceChanged && _appSourceCount == _siteLogics.Count)
                {
                    sources = null;
                    return false;
                }

                // A deferred LINQ query over the live dictionary values, evaluated when the caller
                // enumerates it.
                sources = _siteLogics.Values.Select(logic => logic.ClientAppSource);
                _appSourceCount = _siteLogics.Count;
                _appSourceChanged = false;
                return true;
            }
        }

        public void ResetAllSitesDownTimeStamp()
        {
            _allSitesDownTimeStamp = null;
        }

        public async Task SynchronizeSitesAsync(Types.Sites sites, bool hasChanged, Time currentTime)
        {
            // Working for the whole cycle, until the idle check below.
            Status = LogicStatus.Working;

            if (hasChanged)
            {
                // The site set is reshaped only when the caller reports a change; otherwise the
                // existing SiteLogics are reused.
                UpdateSites(sites);
            }

            // Runs after UpdateSites, so sites added this cycle are processed in the same cycle.
            await ProcessSitesAsync(currentTime, sites.Statuses).ConfigureAwait(false);

            // Idle means every site is connected. With zero sites All is true, so Status becomes
            // Idle.
            if (AreAllSiteLogicsIdle())
            {
                Status = LogicStatus.Idle;
            }

            // The count check matters because All is true on an empty dictionary.
            if (AreAllSitesUnreachable() && _siteLogics.Count > 0)
            {
                // ??= keeps the first time seen. E.g. first seen at 10:00:00, a cycle at 10:01:05
                // raises the event and clears the stamp, so another event needs another full
                // minute.
                _allSitesDownTimeStamp ??= DateTimeOffset.UtcNow;
                if ((DateTimeOffset.UtcNow - _allSitesDownTimeStamp.Value).TotalMinutes > 1)
                {
                    _allSitesDownTimeStamp = null;

                    await AsyncEvent.InvokeAsync(OnAllSitesUnavailableAsync).ConfigureAwait(false);
                }
            }
            else
            {
                // Any reachable site, or an empty set, restarts the one-minute wait.
                if (_allSitesDownTimeStamp.HasValue)
                {
                    _allSitesDownTimeStamp = null;
                }
            }
        }

        public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
        {
            // Only fallback sites known here get the list; unknown names are ignored.
            foreach (var fallbackSiteName in fallbackSites)
            {
                if (_siteLogics.TryGetValue(fallbackSiteName, out var siteLogic))
                {
                    siteLogic.NotifySitesUnreachableUpdated(unreachableSites);
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            Log.Debug($"Dispose all {_siteLogics.Count} siteLogics");

            // Each site is disposed on the thread pool. A failure is logged by WaitForTasksAsync,
            // not thrown.
            var logoutTasks = _siteLogics.Select(siteLogic => Task.Run(() => siteLogic.Value.Dispose())).ToList();

            await WaitForTasksAsync(logoutTasks).ConfigureAwait(false);
            // Cleared only after every dispose task has finished.
            _siteLogics.Clear();
        }

        /// <summary>
        /// Subscribed to every site's ClientAppSource in CreateSiteLogic; takes the same lock as
        /// AppSourceProvidersChanged.
        /// </summary>
        private void ClientAppSourceChanged(string id)
        {
            lock (_siteLogics)
            {
                Log.Debug(id.CreateCallerLog($"AppSource updated"));
                _appSourceChanged = true;
            }
        }

        private void UpdateSites(Types.Sites sites)
        {
            // The new site set is the key set of the status snapshot.
            var siteIds = sites.Statuses.Keys.ToList();
            var deletedSites = FindDeletedSiteLogics(siteIds);

            foreach (var siteId in deletedSites)
            {
                if (_siteLogics.ContainsKey(siteId))
                {
                    Log.Info($"Removing Site '{siteId}' as it doesn't exist anymore.");
                    RemoveSiteLogic(siteId);
                }
            }

            var newSiteIds = FindNewSites(siteIds);
            foreach (var siteId in newSiteIds)
            {
                Log.Debug($"Add sitelogic with id '{siteId}'");

                // Removals run before additions. Every id here is absent from the dictionary, so
                // no existing SiteLogic is overwritten.
                _siteLogics[siteId] = CreateSiteLogic(siteId);
            }
        }

        private SiteLogic CreateSiteLogic(string siteId)
        {
            var siteLogic = new SiteLogic(siteId, _gatewayLogicFactory);

            // Lets this site's app source changes set the change flag; RemoveSiteLogic
            // unsubscribes.
            siteLogic.ClientAppSource.OnSourceChanged += ClientAppSourceChanged;

            return siteLogic;
        }

        private void RemoveSiteLogic(string siteId)
        {
            // Unsubscribe, dispose, then remove, so the removed site's source no longer sets the
            // flag.
            _siteLogics[siteId].ClientAppSource.OnSourceChanged -= ClientAppSourceChanged;
            _siteLogics[siteId].Dispose();
            _siteLogics.Remove(siteId);
        }

        private async Task ProcessSitesAsync(Time currentTime, IReadOnlyDictionary<string, SiteStatus> siteStatuses)
        {
            var tasks = new List<Task>();
            foreach (var sitePair in _siteLogics)
            {
                var siteLogic = sitePair.Value;
                var siteId = siteLogic.SiteInfo.SiteId;

                // A site missing from this snapshot keeps its current state and is not processed.
                if (!siteStatuses.TryGetValue(siteId, out var siteStatus))
                {
                    Log.Debug($"Site {siteId} is not found in the statuses. Skipping it.");
                    continue;
                }

                // An Up site whose SiteLogic reports no need for an update is left alone this
                // cycle.
                if (!siteLogic.NeedsUpdate && siteStatus.SiteState == SiteState.Up)
                {
                    continue;
                }

                // Sites are processed concurrently, each on its own thread-pool task.
                tasks.Add(Task.Run(() => siteLogic.Process(siteStatus, currentTime)));
            }

            await WaitForTasksAsync(tasks).ConfigureAwait(false);
        }

        private static async Task WaitForTasksAsync(List<Task> tasks)
        {
            try
            {
                // Waits for all tasks. When any fail, awaiting rethrows the first exception, which
                // is logged, and the method returns normally.
                await Task.WhenAll(tasks.ToArray()).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"Exception of type '{e.GetType()}' " +
                          $"with message '{e.Message}' and stacktrace '{e.StackTrace}']");
            }
        }

        private bool AreAllSiteLogicsIdle()
        {
            // Despite the name, the test is IsConnected on every site.
            return _siteLogics.Values.All(siteLogic => siteLogic.IsConnected);
        }

        private bool AreAllSitesUnreachable()
        {
            // True for an empty dictionary, hence the count check in SynchronizeSitesAsync.
            return _siteLogics.Values.All(siteLogic => siteLogic.Unreachable);
        }

        private IEnumerable<string> FindNewSites(IList<string> siteIds)
        {
            // A null list gives an empty list.
            return siteIds?.Where(siteId => !_siteLogics.ContainsKey(siteId)).ToList() ?? new List<string>();
        }

        private IEnumerable<string> FindDeletedSiteLogics(ICollection<string> siteIds)
        {
            if (siteIds == null)
            {
                return new List<string>();
            }

            // Ids held here but absent from the new snapshot.
            return _siteLogics.Select(sitePair => sitePair.Value)
                .Select(siteLogic => siteLogic.SiteInfo.SiteId)
                .Where(siteId => !siteIds.Contains(siteId))
                .ToList();
        }
    }
}
