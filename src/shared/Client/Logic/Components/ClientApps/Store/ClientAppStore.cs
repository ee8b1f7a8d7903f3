/*
 * Holds client apps grouped by the source ID that delivered them; Update replaces a source's whole
 * list and RemoveUnusedSources drops sources. Lookups search every source for an app ID and return
 * the first match, so an ID listed by two sources returns whichever the dictionary enumerates
 * first. GetStoredApps, TryGetStoredApp, Update and RemoveUnusedSources each run under _storeLock.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store
{
    public class ClientAppStore
    {
        private readonly ConcurrentDictionary<string, IEnumerable<StoredClientApp>> _storedSourceClientApps;
        private readonly object _storeLock = new object();

        public ClientAppStore()
        {
            _storedSourceClientApps = new ConcurrentDictionary<string, IEnumerable<StoredClientApp>>();
        }

        public ConcurrentDictionary<string, IEnumerable<StoredClientApp>> GetStoredApps()
        {
            lock (_storeLock)
            {
                // Returns the live dictionary, not a copy; the lock covers only handing out the
                // reference.
                return _storedSourceClientApps;
            }
        }

        public bool TryGetStoredApp(string entitlementId, out StoredClientApp foundStoredClientApp)
        {
            lock (_storeLock)
            {
                foreach (var clientApps in _storedSourceClientApps.Values)
                {
                    foreach (var storedClientApp in clientApps)
                    {
                        if (storedClientApp.ClientApp.Id != entitlementId) continue;
                        foundStoredClientApp = storedClientApp;
                        return true;
                    }
                }
            }

            // On a miss, the out value is a default StoredClientApp whose ClientApp is itself a
            // default struct.
            foundStoredClientApp = new StoredClientApp();
            return false;
        }

        public bool StoredAppExists(string entitlementId)
        {
            return TryGetStoredApp(entitlementId, out _);
        }

        public void Update(string storeId, bool sourceConnected, IEnumerable<ClientApp> clientAppsEnumerable)
        {
            lock (_storeLock)
            {
                // The input is copied once. The stored value is a deferred Select over that copy,
                // so each enumeration builds fresh StoredClientApp values with the sourceConnected
                // flag given here.
                var clientApps = clientAppsEnumerable.ToList();
                var newStoredClientApps =
                    clientApps.Select(app => new StoredClientApp(sourceConnected, app));
                if (_storedSourceClientApps.ContainsKey(storeId))
                {
                    _storedSourceClientApps.TryRemove(storeId, out _);
                }

                _storedSourceClientApps.TryAdd(storeId, newStoredClientApps);
            }
        }

        public void RemoveUnusedSources(IEnumerable<string> existingIdsEnumerable)
        {
            lock (_storeLock)
            {
                var existingIds = existingIdsEnumerable.ToList();
                var unusedSourceIds = new List<string>();
                // Keys are collected first and removed afterwards. Example: stored sources a, b
                // and c with existing IDs [a, c] removes only b.
                foreach (var sourceId in _storedSourceClientApps.Keys)
                {
                    if (existingIds.Contains(sourceId)) continue;
                    unusedSourceIds.Add(sourceId);
                }

                foreach (var unusedSourceId in unusedSourceIds)
                {
                    _storedSourceClientApps.TryRemove(unusedSourceId, out _);
                }
            }
        }
    }
}
