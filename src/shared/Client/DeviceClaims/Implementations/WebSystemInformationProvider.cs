/*
 * Holds system information for a browser-hosted client. Most values come from SetWebInformation,
 * which stores the locale, OS name, device id and browser data. Until it is called, OsInformation,
 * GetLocale and GetCustomClaims reflect null values. Network queries return empty sequences, admin
 * and firewall checks return false, and GetLogPaths names two subdirectories of the log directory
 * given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class WebSystemInformationProvider : ISystemInformationProvider
    {
        private string logDirectory;
        private string _locale;
        private string _osName;
        private BrowserInformation _browser;

        public WebSystemInformationProvider(string logDirectory)
        {
            this.logDirectory = logDirectory;
            // One DeviceInfo instance lives for the provider's lifetime; SetWebInformation later
            // fills in its DeviceId.
            DeviceInfo = new DeviceInfo{ MachineName = Environment.MachineName, Platform="web"};
        }

        public DeviceInfo DeviceInfo { get; }

        public Os OsInformation
        {
            get
            {
                // The family is derived again from _osName on each access.
                string family = ParseFamily(_osName);

                // DeviceType is null until SetWebInformation has supplied a browser.
                return new Os(_osName, family, "unknown", _browser?.DeviceType, "unknown", DeviceInfo.MachineName);
            }
        }

        public ComparableList GetMacAddresses() => new();
        public ComparableList GetFilteredMacAddresses() => GetMacAddresses();
        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => [];
        public IEnumerable<string> GetDnsSuffixes() => [];

        public string GetClientVersion() => ApplicationVersion.Current().Version;

        /// <summary>
        /// The "browser" claim holds the BrowserInformation object itself, or null before
        /// SetWebInformation.
        /// </summary>
        public ComparableDictionary GetCustomClaims() =>
            new ComparableDictionary(new Dictionary<string, object>{{"browser", _browser} });

        /// <summary>
        /// Examples: "Ubuntu" gives "linux", "macOS" gives "macOS", "Windows" gives "windows", and
        /// an unmatched name comes back lowercased, so "Other OS" gives "other os"; null gives an
        /// empty string.
        /// </summary>
        private static string ParseFamily(string osName)
        {
            var osNameLower = osName?.ToLower();
            if (osNameLower is null)
            {
                return "";
            }
            if (osNameLower.Contains("ubuntu") || osNameLower.Contains("fedora") || osNameLower.Contains("centos"))
            {
                return "linux";
            }
            if (osNameLower.Contains("macos"))
            {
                return "macOS";
            }
            return osNameLower.Contains("windows") ? "windows" : osNameLower;
        }

        public string GetLocale() => _locale;

        public bool IsAdmin() => false;

        public bool IsFirewallEnabled() => false;

        public void SetWebInformation(string locale, string osName, string deviceId, object browser)
        {
            // locale must not be null, because ToLower is called on it directly.
            _locale = locale.ToLower();
            _osName = osName;
            DeviceInfo.DeviceId = deviceId;
            // A null browser passes the cast, but an object of any other type throws
            // InvalidCastException after the locale, OS name and device id have already been
            // stored.
            _browser = (BrowserInformation)browser;

            if (_browser != null)
            {
                Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                         $"Web Engine: {_browser.Engine}, " +
                         $"TimeZone: {_browser.TimeZone}, " +
                         $"DeviceType: {_browser.DeviceType}, " +
                         $"CPUArch: {_browser.CpuArch}, " +
                         $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                         $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                         $"Nr. of Plugins: {_browser.Plugins?.Length}");
            }
        }

        public IEnumerable<(string, string)> GetLogPaths()
        {
            // Each entry pairs a directory path with its label; a null logDirectory makes
            // Path.Combine throw.
            return new(string, string)[]
            {
                (Path.Combine(logDirectory, "application"), "application"),
                (Path.Combine(logDirectory, "driver"), "driver"),
            };
        }
    }
}
