using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// The whole state shown by the UI ("setModel"), sent on every change.
    /// </summary>
    public class SetModelContract
    {
        [JsonPropertyName("view")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ModelViewType View { get; set; }

        [JsonPropertyName("suspended")]
        public bool Suspended { get; set; }

        [JsonPropertyName("loginAction")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public LoginActionContract LoginAction { get; set; }

        [JsonPropertyName("userActions")]
        public List<UserActionContract> UserActions { get; set; }

        [JsonPropertyName("appShortcuts")]
        public List<AppShortcut> AppShortcuts { get; set; }

        [JsonPropertyName("sessionDetails")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public object SessionDetails { get; set; }

        [JsonPropertyName("sites")]
        public List<Site> Sites { get; set; }

        [JsonPropertyName("clientSettings")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public UiControllerSettingsContract ClientSettings { get; set; }

        [JsonPropertyName("helpUrl")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string HelpUrl { get; set; }

        [JsonPropertyName("clientType")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ClientType ClientType { get; set; }

        [JsonPropertyName("isMultiUser")]
        public bool IsMultiUser { get; set; }

        [JsonPropertyName("autoStart")]
        public bool AutoStart { get; set; }

        [JsonPropertyName("autoSaml")]
        public bool AutoSaml { get; set; }

        [JsonPropertyName("pinCaching")]
        public bool PinCaching { get; set; }

        [JsonPropertyName("noIntroMessage")]
        public bool NoIntroMessage { get; set; }

        [JsonPropertyName("hasPendingVersionUpdate")]
        public bool HasPendingVersionUpdate { get; set; }

        [JsonPropertyName("isClientUpdating")]
        public bool IsClientUpdating { get; set; }

        [JsonPropertyName("isDownloadingUpdate")]
        public bool IsDownloadingUpdate { get; set; }

        [JsonPropertyName("updateErrorMessage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string UpdateErrorMessage { get; set; }

        [JsonPropertyName("updateLink")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string UpdateLink { get; set; }

        [JsonPropertyName("profileSwitching")]
        public bool ProfileSwitching { get; set; }

        [JsonPropertyName("profileSelectionOngoing")]
        public bool ProfileSelectionOngoing { get; set; }

        [JsonPropertyName("isSessionFallback")]
        public bool IsSessionFallback { get; set; }

        [JsonPropertyName("userApproval")]
        public bool UserApproval { get; set; }

        [JsonPropertyName("setupCreated")]
        public bool SetupCreated { get; set; }

        [JsonPropertyName("setupIsLoading")]
        public bool SetupIsLoading { get; set; }

        [JsonPropertyName("setupErrorMessage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SetupErrorMessage { get; set; }

        [JsonPropertyName("profiles")]
        public List<ProfileMetaDataContract> Profiles { get; set; }

        [JsonPropertyName("selectedProfile")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SelectedProfile { get; set; }
    }
}
