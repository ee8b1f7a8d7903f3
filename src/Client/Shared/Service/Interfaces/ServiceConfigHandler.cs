/*
 * Builds the status reply for the configurator from the shared StatusProvider, and leaves
 * connection status text, the current error, suspension and reload to subclasses. GetStatus
 * combines the subclass status and error with per-site details and entitlements while connected.
 * It also adds an extra note when collective-controlled profiles have taken over configuration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public abstract class ServiceConfigHandler : IServiceConfigHandler
    {
        private readonly StatusProvider _statusProvider;

        protected ServiceConfigHandler(StatusProvider statusProvider)
        {
            _statusProvider = statusProvider;
        }

        public abstract bool Suspended { get; }

        public abstract Task ReloadAsync();

        public StatusResponseContract GetStatus(StatusContract? statusContract)
        {
            var response = new StatusResponseContract { Status = GetConnectionStatus() };
            var error = GetError();
            if (!string.IsNullOrEmpty(error))
            {
                response.Errors = [error];
            }
            // ShowDetails counts as requested unless it is explicitly false, so a null contract or
            // a null flag both give details. Details are gathered only while connected, and an
            // empty site list is reported as an error, creating the error list if none existed.
            if (statusContract?.ShowDetails != false && _statusProvider.ConnectionStatus.IsConnected())
            {
                response.SiteDetails = GetSiteDetails();
                if (!response.SiteDetails.Any())
                {
                    response.Errors ??= [];
                    response.Errors.Add("Not connected to any sites");
                }
            }

            if (TryGetExtraInformation(out var infos))
            {
                response.ExtraInformation = infos;
            }

            return response;
        }

        protected abstract string GetConnectionStatus();
        protected abstract string? GetError();

        private List<SiteDetails> GetSiteDetails()
        {
            // A null site list yields an empty result rather than an exception.
            return (_statusProvider.SessionDetailsHandler.Sites ?? [])
                .Select(site => new SiteDetails
                {
                    Name = site.Name,
                    Gateway = site.Gateway,
                    Connected = site.Connected,
                    Entitlements = GetEntitlements(site.Name)
                }).ToList();
        }

        private List<string> GetEntitlements(string? siteName)
        {
            // An empty or null site name matches every entry, so it collects the entitlement names
            // of all sites.
            return _statusProvider.SessionDetailsHandler.SiteEntitlements
                .Where(p => string.IsNullOrEmpty(siteName) || p.Name == siteName)
                .SelectMany(siteEntitlement => siteEntitlement.Entitlements.Select(entitlement => entitlement.Name)).ToList();
        }

        private bool TryGetExtraInformation(out List<string> infos)
        {
            infos = [];

            var profilesControlledByAdminCollectives = _statusProvider.ProfilesControlledByAdminCollectives ?? [];
            // The note is added when any profiles are collective-controlled and either no current
            // collective is known or the current one is in that list, compared without regard to
            // case.
            if (profilesControlledByAdminCollectives.Any() && (_statusProvider.CurrentCollective is null || profilesControlledByAdminCollectives.CaseInsensitiveContains(_statusProvider.CurrentCollective)))
            {
                infos.Add("Client profile configuration is controlled by Collective. Please use reload service command to re-claim control.");
            }

            return infos.Any();
        }
    }
}
