/*
 * Contract for maintaining device claims. It adds reason claims under a suffix, runs an
 * asynchronous update from on-demand claims and script checksums using a callback that downloads
 * scripts by name, and cleans up afterwards.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceClaimsHandler : IDeviceClaimsTokenConsumer
    {
        void AddReasonClaim(string claimSuffix, string value);

        Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            System.Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);
        void CleanUp();
    }
}
