using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Describes the client's persisted settings, with JSON names for serialization. Many members
    /// have default bodies that return fixed values and ignore sets, so they take effect only when
    /// an implementer overrides them. Managed app config arrives as a JSON string-to-string map.
    /// Keys prefixed "ag_" drive settings such as the safari flag and profile links, and every
    /// other key becomes a device claim. ConfirmedMessageOfTheDay is kept as a JSON map from
    /// collective to the last confirmed message, read and rewritten through AddOrUpdateSetting.
    /// </summary>
    public interface ISettingsManager
    {
        [JsonPropertyName("IsWeb")]
        public bool IsWeb => false;

        [JsonPropertyName("IsService")]
        public bool IsService => false;

        [JsonPropertyName("DefaultRememberMe")]
        public bool DefaultRememberMe => false;

        // Multiple profile link strings
        // The profiles can be >1 only when ManagedAppConfig is set, otherwise will
        // be only one
        [JsonPropertyName("DefaultProfiles")]
        public List<string> DefaultProfiles
        {
            get => null;
            set { }
        }

        public bool UseSafariForAuthentication
        {
            get => false;
            set { }
        }

        [JsonPropertyName("PinCaching")]
        public bool PinCaching
        {
            get => false;
            set { }
        }

        [JsonPropertyName("TimeoutSettings")]
        public TimeoutSettings TimeoutSettings { get; }

        public bool AreScriptsDisabled => false;

        public string PreferredAuthenticationCertificateName => null;

        [JsonPropertyName("ControllerUrl")]
        public Uri ControllerUrl { get; set; }

        [JsonPropertyName("ManagedAppConfig")]
        public string ManagedAppConfig
        {
            get => null;
            set { }
        }

        static string ManagedAppConfigMainKey = "ag_config";

        /// <summary>
        /// Its value may list several profile links separated by ';'.
        /// </summary>
        static string ManagedAppConfigControllerUrl = "ag_url";

        public static string ManagedAppConfigUseSafariForAuthentication =
                                                    "ag_use_safari_for_external_authentication";

        [JsonPropertyName("ScriptsPath")]
        public string ScriptsPath { get; }

        [JsonPropertyName("AutoStart")]
        public bool AutoStart { get; set; }

        [JsonPropertyName("AutoSaml")]
        public bool AutoSaml { get; set; }

        [JsonPropertyName("HasPendingVersionUpdate")]
        public bool HasPendingVersionUpdate { get; set; }

        [JsonPropertyName("UiControllerSettings")]
        public UiControllerSettingsContract UiControllerSettings
        {
            get => null;
            set { }
        }

        public bool NoIntroMessage
        {
            get => false;
            set { }
        }

        [JsonPropertyName("HasUserApproval")]
        public bool HasUserApproval { get; set; }

        [JsonPropertyName("Profile")]
        public string Profile { get; set; }

        [JsonPropertyName("ProfilesControlledByAdminCollectives")]
        public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

        public bool ProtectionProfileMode => false;

        public string ConfirmedMessageOfTheDay
        {
            get => null;
            set { }
        }

        /// <summary>
        /// Parses the managed config and keeps only keys without the "ag_" prefix. For example,
        /// {"ag_url":"x","dept":"sales"} gives {dept: sales}. A null or empty config, or a
        /// FormatException while parsing, returns an empty dictionary.
        /// </summary>
        public Dictionary<string, object> ManagedAppConfigDeviceClaims()
        {
            Dictionary<string, object> cleanClaims = new Dictionary<string, object>();
            var config = ManagedAppConfig;
            if (!String.IsNullOrEmpty(config))
            {
                try
                {
                    var claimsList = Serializer.ToObject<Dictionary<string, string>>(config);
                    foreach (var key in claimsList.Keys)
                    {
                        // The comparison is case-sensitive, so a key such as "AG_url" is passed
                        // through as a claim.
                        if (!key.StartsWith("ag_", StringComparison.InvariantCulture))
                            cleanClaims.Add(key, claimsList[key]);
                    }
                }
                catch (FormatException e)
                {
                    Log.Error($"Error while loading managed app config: {e}");
                }
            }
            return cleanClaims;
        }

        /// <summary>
        /// Applies a provisioned managed config to the settings. Passing enforced=true reapplies it
        /// even when it equals the stored config.
        /// </summary>
        public void ProcessManagedAppConfig(string provisionedConfig, bool enforced = false)
        {
            try
            {
                if (String.IsNullOrEmpty(provisionedConfig))
                {
                    Log.Info("No managed app config found.");
                    return;
                }

                Log.Info("Found managed app config.");

                if (!enforced && (provisionedConfig == ManagedAppConfig))
                    //some platforms call our code repeatedly with the same config.
                    return;

                var config = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
                Log.Info("App config keys: " + String.Join(", ", config.Keys));

                // Always overwritten. A missing or empty key, or any value other than "true" in
                // any letter case, sets false.
                UseSafariForAuthentication =
                    config.TryGetValue(ManagedAppConfigUseSafariForAuthentication, out var value) &&
                    !String.IsNullOrEmpty(value) &&
                    value.Equals("true", StringComparison.OrdinalIgnoreCase);

                if (config.TryGetValue(ManagedAppConfigControllerUrl, out var urlValue) &&
                    !String.IsNullOrEmpty(urlValue))
                {
                    // Split keeps empty entries, so "a;b;" yields three links, the last one empty.
                    // Without this key, DefaultProfiles keeps its previous value.
                    DefaultProfiles = urlValue.Split(";").ToList();
                    Log.Info("Found managed profile links: " + String.Join(", ",
                        DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink)));
                }

                // ControllerUrl is cleared whenever a config is applied, even one without ag_url.
                // The config is stored last, so a config that threw earlier is not saved. The next
                // call with the same text is then processed again instead of being skipped as a
                // duplicate.
                ControllerUrl = null;
                ManagedAppConfig = provisionedConfig;
            }
            catch (Exception e)
            {
                Log.Error($"Invalid managed app config: {e}");
            }
        }

        /// <summary>
        /// Parses currentJson as a string map, starting from an empty map when it is null or parses
        /// to null, then sets the key and serializes the result. For example, {"a":"1"} with key
        /// "b" and value "2" gives {"a":"1","b":"2"}, and an existing key has its value replaced.
        /// </summary>
        public string AddOrUpdateSetting(string currentJson, string key, string value)
        {
            Dictionary<string, string> settings = currentJson == null
                                                      ? null
                                                      : Serializer
                                                            .ToObject<Dictionary<string, string>>(currentJson);

            settings ??= new Dictionary<string, string>();

            if (settings.ContainsKey(key))
            {
                settings[key] = value;
            }
            else
            {
                settings.TryAdd(key, value);
            }

            return Serializer.ToJson(settings);
        }

        /// <summary>
        /// Reads, changes and writes back the whole map, keyed by collective, so each collective
        /// keeps only its latest confirmed message.
        /// </summary>
        public void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message)
        {
            var setting = ConfirmedMessageOfTheDay;
            ConfirmedMessageOfTheDay = AddOrUpdateSetting(setting, collective, message);
        }

        public bool IsConfirmedMessageOfTheDay(string collective, string message)
        {
            var setting = ConfirmedMessageOfTheDay;
            var settings = setting == null ? null : Serializer.ToObject<Dictionary<string, string>>(setting);
            // True only when the collective is present and its stored message equals the given one
            // exactly (ordinal, case-sensitive). No stored setting yields false.
            return settings?.TryGetValue(collective, out var value) == true && message == value;
        }
        public void Wipe();
    }
}
