using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Collects the device claims (system facts, the controller's on-demand claims, the output of its device scripts
    /// and the reasons the user gave) and produces the <see cref="DeviceClaimsToken"/>.
    /// Claims: clientVersion, clientType, os{name, family, version, type, architecture}, hostname, deviceId, platform,
    /// locale, isAdmin, firewallEnabled, macAddresses[], dnsSuffixes[], custom{}, onDemand{name: value},
    /// scripts{name: output (JSON when the output is JSON)}, reason{suffix: text}.
    /// </summary>
    public class DeviceClaimsHandler : IDeviceClaimsHandler
    {
        private const int ScriptTimeoutMilliseconds = 30000;

        private readonly AppConfiguration _appConfig;
        private readonly ClientType _clientType;
        private readonly object _lock = new();
        private readonly Dictionary<string, string> _reasons = new();
        private Dictionary<string, object> _onDemandClaims = new();
        private Dictionary<string, object> _scriptClaims = new();
        private string _lastClaimsJson;
        private DeviceClaimsToken _deviceClaimsToken;

        public event Action DeviceClaimsNeedUpdate;

        public event DeviceClaimsUpdated DeviceClaimsUpdated;

        public DeviceClaimsHandler(Logic.Components.Setup.Setup setup, AppConfiguration appConfig, ClientType clientType)
        {
            _appConfig = appConfig;
            _clientType = clientType;
        }

        public DeviceClaimsToken DeviceClaimsToken
        {
            get
            {
                lock (_lock)
                {
                    return _deviceClaimsToken;
                }
            }
        }

        public void AddReasonClaim(string claimSuffix, string value)
        {
            lock (_lock)
            {
                _reasons[claimSuffix] = value;
            }

            Log.Info($"Reason claim '{claimSuffix}' added.");
            UpdateToken();
        }

        public async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            var onDemand = EvaluateOnDemandClaims(onDemandClaims ?? new List<OnDemandClaimContract>());
            var scripts = await RunDeviceScriptsAsync(deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                downloadFunction).ConfigureAwait(false);
            lock (_lock)
            {
                _onDemandClaims = onDemand;
                _scriptClaims = scripts;
            }

            UpdateToken();
        }

        public void CleanUp()
        {
            lock (_lock)
            {
                _reasons.Clear();
                _onDemandClaims = new Dictionary<string, object>();
                _scriptClaims = new Dictionary<string, object>();
                _deviceClaimsToken = null;
                _lastClaimsJson = null;
            }

            _appConfig.DeviceScriptHandler.CleanUp();
        }

        private void UpdateToken()
        {
            DeviceClaimsToken token;
            bool hadToken;
            lock (_lock)
            {
                var claims = CollectClaims();
                var claimsJson = JsonSerializer.Serialize(claims);
                if (claimsJson == _lastClaimsJson)
                {
                    return;
                }

                hadToken = _deviceClaimsToken != null;
                _lastClaimsJson = claimsJson;
                _deviceClaimsToken = token = new DeviceClaimsToken(claims);
            }

            Log.Info("Device claims updated.");
            DeviceClaimsUpdated?.Invoke(token);
            if (hadToken)
            {
                DeviceClaimsNeedUpdate?.Invoke();
            }
        }

        private Dictionary<string, object> CollectClaims()
        {
            var system = _appConfig.SystemInformationProvider;
            var os = system.OsInformation;
            var custom = new Dictionary<string, object>(system.GetCustomClaims() ?? new Dictionary<string, object>());
            foreach (var (key, value) in _appConfig.SettingsManager.ManagedAppConfigDeviceClaims())
            {
                custom[key] = value;
            }

            var claims = new Dictionary<string, object>
            {
                ["clientVersion"] = system.GetClientVersion(),
                ["clientType"] = _clientType.ToString().ToLowerInvariant(),
                ["os"] = new Dictionary<string, object>
                {
                    ["name"] = os?.Name,
                    ["family"] = os?.Family,
                    ["version"] = os?.Version,
                    ["type"] = os?.Type,
                    ["architecture"] = os?.Architecture
                },
                ["hostname"] = system.DeviceInfo?.MachineName,
                ["deviceId"] = system.DeviceInfo?.DeviceId,
                ["platform"] = system.DeviceInfo?.Platform,
                ["locale"] = system.GetLocale(),
                ["isAdmin"] = system.IsAdmin(),
                ["firewallEnabled"] = system.IsFirewallEnabled(),
                ["macAddresses"] = system.GetFilteredMacAddresses()?.ToList() ?? new List<string>(),
                ["dnsSuffixes"] = system.GetFilteredDnsSuffixes()?.ToList() ?? new List<string>(),
                ["custom"] = custom
            };

            lock (_lock)
            {
                claims["onDemand"] = new Dictionary<string, object>(_onDemandClaims);
                claims["scripts"] = new Dictionary<string, object>(_scriptClaims);
                claims["reason"] = new Dictionary<string, string>(_reasons);
            }

            return claims;
        }

        private Dictionary<string, object> EvaluateOnDemandClaims(List<OnDemandClaimContract> onDemandClaims)
        {
            var provider = _appConfig.DemandClaimProvider;
            var result = new Dictionary<string, object>();
            foreach (var claim in onDemandClaims)
            {
                try
                {
                    var argument = claim.Argument;
                    object value = claim.Function switch
                    {
                        "FileSize" => provider.FileSize(argument),
                        "FileExists" => provider.FileExists(argument),
                        "FileCreated" => provider.FileCreated(argument),
                        "FileUpdated" => provider.FileUpdated(argument),
                        "FileVersion" => provider.FileVersion(argument),
                        "FileSHA512" => provider.FileSHA512(argument),
                        "ProcessRunning" => provider.ProcessRunning(argument),
                        "ProcessList" => provider.ProcessList(),
                        "ServiceRunning" => provider.ServiceRunning(argument),
                        "ServiceList" => provider.ServiceList(),
                        "RegExists" => provider.RegExists(argument),
                        "RegQuery" => provider.RegQuery(argument),
                        _ => throw new NotSupportedException($"Unknown on-demand claim function '{claim.Function}'.")
                    };
                    result[claim.Name] = value;
                }
                catch (Exception e)
                {
                    Log.Warn($"On-demand claim {claim} failed: {e.Message}");
                    result[claim.Name] = null;
                }
            }

            return result;
        }

        private async Task<Dictionary<string, object>> RunDeviceScriptsAsync(List<DeviceScriptChecksumContract> checksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            var result = new Dictionary<string, object>();
            if (checksums.Count == 0)
            {
                return result;
            }

            if (_appConfig.SettingsManager.AreScriptsDisabled)
            {
                Log.Info("Device scripts are disabled.");
                return result;
            }

            var scriptHandler = _appConfig.DeviceScriptHandler;
            var toDownload = scriptHandler.CheckScripts(checksums, out var existing);
            try
            {
                if (toDownload.Count > 0)
                {
                    Log.Info($"Downloading device scripts: {string.Join(", ", toDownload.Keys)}.");
                    await scriptHandler.SaveScriptsAsync(Task.Run(() => downloadFunction(toDownload.Keys.ToList())))
                        .ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Downloading device scripts failed: {e.Message}");
                toDownload.Clear();
            }

            foreach (var (name, path) in existing.Concat(toDownload))
            {
                using var cancellation = new CancellationTokenSource(ScriptTimeoutMilliseconds * 2);
                var output = await scriptHandler.RunDeviceScriptAsync(Task.FromResult(path), null,
                    ScriptTimeoutMilliseconds, cancellation.Token).ConfigureAwait(false);
                result[name] = ParseScriptOutput(output);
            }

            return result;
        }

        private static object ParseScriptOutput(string output)
        {
            if (string.IsNullOrWhiteSpace(output))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<JsonElement>(output);
            }
            catch (JsonException)
            {
                return output.Trim();
            }
        }
    }
}
