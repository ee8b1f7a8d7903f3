using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// System information of a Linux machine: a device id that stays, the OS from /etc/os-release, network interfaces and DNS suffixes
    /// </summary>
    public class LinuxSystemInformationProvider : ISystemInformationProvider
    {
        private readonly string _dataDirectory;

        public LinuxSystemInformationProvider(string dataDirectory)
        {
            _dataDirectory = dataDirectory;
            DeviceInfo = new DeviceInfo
            {
                DeviceId = ReadDeviceId(),
                MachineName = Environment.MachineName,
                Platform = "linux"
            };
        }

        public DeviceInfo DeviceInfo { get; }

        public Os OsInformation
        {
            get
            {
                var release = ReadOsRelease();
                release.TryGetValue("NAME", out var name);
                release.TryGetValue("VERSION_ID", out var version);
                return new Os(name ?? "Linux", "linux", version ?? Environment.OSVersion.Version.ToString(), "desktop",
                    RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), DeviceInfo.MachineName);
            }
        }

        public bool IsAdmin() => Environment.UserName == "root";

        public string GetClientVersion() => ApplicationVersion.Current().Version;

        public string GetLocale() => CultureInfo.CurrentCulture.Name.Replace('-', '_').ToLowerInvariant();

        public ComparableDictionary GetCustomClaims() => new ComparableDictionary(new Dictionary<string, object>());

        public ComparableList GetFilteredMacAddresses()
        {
            var macAddresses = new ComparableList();
            macAddresses.AddRange(GetFilteredNetworkInterfaces()
                .Select(i => string.Join(":", i.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")))));
            return macAddresses;
        }

        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
            NetworkInterface.GetAllNetworkInterfaces().Where(i =>
                i.OperationalStatus == OperationalStatus.Up &&
                i.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                i.GetPhysicalAddress().GetAddressBytes().Length == 6);

        public IEnumerable<string> GetDnsSuffixes()
        {
            const string resolvConf = "/etc/resolv.conf";
            if (!File.Exists(resolvConf))
            {
                return Array.Empty<string>();
            }
            return File.ReadAllLines(resolvConf)
                .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length > 1 && (p[0] == "search" || p[0] == "domain"))
                .SelectMany(p => p.Skip(1))
                .Distinct()
                .ToList();
        }

        public IEnumerable<string> GetFilteredDnsSuffixes() => GetDnsSuffixes();

        public bool IsFirewallEnabled() => false;

        public IEnumerable<(string, string)> GetLogPaths()
        {
            // The log file only: the data folder also holds the secure storage.
            return string.IsNullOrEmpty(Log.LogFile) ? [] : new (string, string)[] { (Log.LogFile, "application") };
        }

        private string ReadDeviceId()
        {
            var deviceIdFile = Path.Combine(_dataDirectory, "device-id");
            if (!File.Exists(deviceIdFile))
            {
                var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
                File.WriteAllText(deviceIdFile, machineId.Length > 0 ? machineId : Guid.NewGuid().ToString());
                Log.Info($"Device id stored in '{deviceIdFile}'.");
            }
            return File.ReadAllText(deviceIdFile).Trim();
        }

        private static Dictionary<string, string> ReadOsRelease()
        {
            const string osRelease = "/etc/os-release";
            return !File.Exists(osRelease)
                ? new Dictionary<string, string>()
                : File.ReadAllLines(osRelease)
                    .Select(l => l.Split('=', 2))
                    .Where(p => p.Length == 2)
                    .GroupBy(p => p[0])
                    .ToDictionary(g => g.Key, g => g.First()[1].Trim('"'));
        }
    }
}
