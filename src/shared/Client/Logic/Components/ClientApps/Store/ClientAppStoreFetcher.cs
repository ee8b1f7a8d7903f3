/*
 * Binds one app ID to the store and looks the app up afresh on each call. Results therefore follow
 * later store updates, and a call throws MissingIdException once the app is gone.
 */
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store
{
    public class ClientAppStoreFetcher
    {
        private string _id;

        private ClientAppStore _clientAppStore;

        public ClientAppStoreFetcher(string entitlementId, ClientAppStore clientAppStore)
        {
            _id = entitlementId;
            _clientAppStore = clientAppStore;
        }

        public ClientApp GetClientApp()
        {
            if (!_clientAppStore.TryGetStoredApp(_id, out var clientApp))
                throw new MissingIdException("Could not retrieve stored client app with entitlement ID '" + _id + "'");
            return clientApp.ClientApp;
        }
    }
}
