using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// Turns a gateway "app-update" notification into client apps.
    /// </summary>
    public static class ClientAppParser
    {
        /// <summary>
        /// One client app per app data of each entitlement; the entitlement name is the key of <see cref="AppsContract.Apps"/>.
        /// </summary>
        public static List<ClientApp> ParseSiteApps(string siteName, AppsContract appsContract)
        {
            var clientApps = new List<ClientApp>();
            if (appsContract?.Apps == null)
            {
                return clientApps;
            }

            foreach (var (entitlementName, app) in appsContract.Apps)
            {
                if (app == null)
                {
                    continue;
                }

                var status = ParseStatus(entitlementName, app.Status);
                var remedies = ParseRemedies(app);
                var appDatas = app.AppDatas?.Count > 0 ? app.AppDatas : new List<AppDataContract> { app.AppData };

                foreach (var appData in appDatas.Where(appData => appData != null))
                {
                    var id = $"{siteName}/{entitlementName}/{appData.Name}";
                    var displayName = string.IsNullOrEmpty(appData.Name) ? app.DisplayName : appData.Name;
                    var data = new ClientAppData(appData.Description, appData.GroupName, appData.Url, appData.ColorCode);
                    clientApps.Add(new ClientApp(id, entitlementName, siteName, displayName, status, data, remedies));
                }
            }

            return clientApps;
        }

        private static ClientAppStatus ParseStatus(string entitlementName, string status)
        {
            if (Enum.TryParse<ClientAppStatus>(status, true, out var appStatus))
            {
                return appStatus;
            }

            Log.Warn($"Unknown status '{status}' of app '{entitlementName}'. Treating it as blocked.");
            return ClientAppStatus.Blocked;
        }

        private static List<ClientAppRemedy> ParseRemedies(AppContract app)
        {
            return (app.Remedies ?? new List<AppRemedyContract>())
                .Where(remedy => remedy != null)
                .Select(remedy => new ClientAppRemedy(remedy.Type, remedy.Active, remedy.GroupId,
                    new ClientAppRemedyParams(remedy.ActionIdentifier, remedy.Message,
                        new RemedyProperties(remedy.ClaimSuffix, remedy.ProviderId, app.DisplayName))))
                .ToList();
        }
    }
}
