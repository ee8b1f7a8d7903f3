using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// Aggregates the client apps of all sites, keeps those the user is entitled to, publishes them as
    /// app shortcuts and runs the app's remedies before launching it.
    /// </summary>
    public class ClientAppLogic : IDisposable
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly IClientAppSourcesProvider _sourcesProvider;
        private readonly IActionCenter _actionCenter;
        private readonly ClientAppStore _clientAppStore;
        private readonly AppInteractionHandler _appInteractionHandler;
        private readonly object _lock = new object();

        /// <summary>
        /// Apps per source as received, before matching them to entitlements.
        /// </summary>
        private readonly Dictionary<string, (bool isOnline, List<ClientApp> clientApps)> _sourceApps;

        /// <summary>
        /// Entitlement names per site name.
        /// </summary>
        private Dictionary<string, HashSet<string>> _entitlements;

        private List<IClientAppSourceProvider> _sources;
        private bool _changed;

        public ClientAppLogic(ITokenProvider tokenProvider, IClientAppSourcesProvider sourcesProvider,
            IUserActionInteractionProvider userActionInteractionProvider, IActionCenter actionCenter)
        {
            _tokenProvider = tokenProvider;
            _sourcesProvider = sourcesProvider;
            _actionCenter = actionCenter;
            _clientAppStore = new ClientAppStore();
            _appInteractionHandler = new AppInteractionHandler(_clientAppStore, userActionInteractionProvider, actionCenter);
            _sourceApps = new Dictionary<string, (bool, List<ClientApp>)>();
            _entitlements = new Dictionary<string, HashSet<string>>();
            _sources = new List<IClientAppSourceProvider>();

            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            _actionCenter.OnAppTriggered += HandleAppTriggeredAsync;
            _actionCenter.OnAppCancelled += HandleAppCancelled;
        }

        /// <summary>
        /// Sets the entitlements that client apps are matched to.
        /// </summary>
        public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
        {
            var entitlements = new Dictionary<string, HashSet<string>>();
            foreach (var site in siteEntitlements ?? new List<SiteEntitlements>())
            {
                if (site?.Name == null)
                {
                    continue;
                }

                if (!entitlements.TryGetValue(site.Name, out var names))
                {
                    names = new HashSet<string>();
                    entitlements[site.Name] = names;
                }

                foreach (var entitlement in site.Entitlements ?? new List<Entitlement>())
                {
                    names.Add(entitlement.Name);
                }
            }

            lock (_lock)
            {
                _entitlements = entitlements;
                _changed = true;
            }
        }

        public async Task ProcessAsync()
        {
            if (_sourcesProvider.AppSourceProvidersChanged(out var sources))
            {
                var sourceList = sources?.ToList() ?? new List<IClientAppSourceProvider>();
                lock (_lock)
                {
                    _sources = sourceList;
                    var ids = _sources.Select(source => source.Id).ToList();
                    foreach (var removedId in _sourceApps.Keys.Where(id => !ids.Contains(id)).ToList())
                    {
                        _sourceApps.Remove(removedId);
                    }

                    _changed = true;
                }
            }

            lock (_lock)
            {
                foreach (var source in _sources.Where(source => source.SourceChanged))
                {
                    var clientApps = source.ConsumeClientApps();
                    _sourceApps[source.Id] = (source.IsOnline, clientApps);
                    _changed = true;
                }

                if (_changed)
                {
                    _changed = false;
                    UpdateStoreAndShortcuts();
                }
            }

            await _appInteractionHandler.SynchronizeInteractionsAsync().ConfigureAwait(false);
        }

        public void Dispose()
        {
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _actionCenter.OnAppTriggered -= HandleAppTriggeredAsync;
            _actionCenter.OnAppCancelled -= HandleAppCancelled;
            _appInteractionHandler.HandleAppCancelled(null);
            _actionCenter.AppShortcutStore = new AppShortcutStore();
        }

        private void UpdateStoreAndShortcuts()
        {
            var shortcutStore = new AppShortcutStore();
            foreach (var (sourceId, (isOnline, clientApps)) in _sourceApps)
            {
                var entitledApps = clientApps.Where(IsEntitled).ToList();
                _clientAppStore.Update(sourceId, isOnline, entitledApps);
                shortcutStore.Add(sourceId, entitledApps.Select(app => CreateShortcut(app, isOnline)).ToList());
            }

            _clientAppStore.RemoveUnusedSources(_sourceApps.Keys);
            Log.Debug($"Client apps updated: {_sourceApps.Count} sources, {shortcutStore.GetShortcuts().Count()} shortcuts.");
            _actionCenter.AppShortcutStore = shortcutStore;
        }

        private bool IsEntitled(ClientApp clientApp)
        {
            return clientApp.SiteName != null &&
                   _entitlements.TryGetValue(clientApp.SiteName, out var names) &&
                   names.Contains(clientApp.EntitlementName);
        }

        private static AppShortcut CreateShortcut(ClientApp clientApp, bool connected)
        {
            return new AppShortcut
            {
                Id = clientApp.Id,
                Name = clientApp.DisplayName,
                Description = clientApp.Data.Description,
                GroupName = clientApp.Data.GroupName,
                Url = clientApp.Data.Uri,
                ColorCode = clientApp.Data.Color,
                SiteName = clientApp.SiteName,
                Connected = connected,
                Status = clientApp.Status.ToString().ToLowerInvariant(),
                Blocked = clientApp.IsBlocked(),
                BlockedDescription = clientApp.BlockedDescription
            };
        }

        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            ParseEntitlementToken(authorizationData?.SiteEntitlements);
            return Task.CompletedTask;
        }

        private async Task HandleAppTriggeredAsync(string id)
        {
            try
            {
                await _appInteractionHandler.HandleAppPressedAsync(id).ConfigureAwait(false);
            }
            catch (MissingIdException e)
            {
                Log.Warn($"App shortcut '{id}' could not be triggered: {e.Message}");
            }
        }

        private void HandleAppCancelled(string id)
        {
            _appInteractionHandler.HandleAppCancelled(id);
        }
    }
}
