/*
 * Supplies fixed placeholder system information. Only the OS name, taken from PlatformInformation,
 * reflects the real machine. Admin and firewall checks return false, and the network queries
 * return empty results.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        public Os OsInformation
        {
            get
            {
                var osName = PlatformInformation.PrintOs();
                // The same printed OS name serves as both flavor and family.
                var flavor = osName;
                var family = osName;
                var type = "desktop";
                var architecture = "x64";

                // The machine name passed here is always null, because DeviceInfo builds a new
                // instance with MachineName null on every access.
                return new Os(flavor, family, "x", type, architecture, DeviceInfo.MachineName);
            }
        }

        public DeviceInfo DeviceInfo
        {
            // Each read creates a new object with a fresh random DeviceId, so two reads never
            // return the same id; keep the instance if a stable id is needed.
            get => new()
            {
                DeviceId = Guid.NewGuid().ToString(),
                MachineName = null,
                Platform = "all"
            };
        }

        public bool IsAdmin() => false;

        public string GetClientVersion() => "1.0";

        public string GetLocale() => "en_us";

        public ComparableDictionary GetCustomClaims() =>
            new ComparableDictionary(new Dictionary<string, object> { { "custom", "custom1" } });

        public ComparableList GetMacAddresses() => new();
        public ComparableList GetFilteredMacAddresses() => GetMacAddresses();
        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => Array.Empty<NetworkInterface>();
        public IEnumerable<string> GetDnsSuffixes() => Array.Empty<string>();
        public bool IsFirewallEnabled() => false;
    }
}
