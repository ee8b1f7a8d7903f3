using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Platform facts used for device claims, the device info and log packages.
    /// </summary>
    public interface ISystemInformationProvider
    {
        DeviceInfo DeviceInfo { get; }

        Os OsInformation { get; }

        bool IsAdmin();

        string GetClientVersion();

        string GetLocale();

        ComparableDictionary GetCustomClaims();

        ComparableList GetFilteredMacAddresses();

        IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

        IEnumerable<string> GetDnsSuffixes();

        bool IsFirewallEnabled();

        IEnumerable<string> GetFilteredDnsSuffixes() => GetDnsSuffixes();

        void SetWebInformation(string locale, string osName, string deviceId, object browser)
        {
        }

        /// <returns>(directory, name inside the log package) of every log location</returns>
        IEnumerable<(string, string)> GetLogPaths()
        {
            return string.IsNullOrEmpty(Log.LogFile)
                ? []
                : [(Path.GetDirectoryName(Path.GetFullPath(Log.LogFile)), "application")];
        }
    }
}
