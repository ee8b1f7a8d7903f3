using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Client settings defined by the controller, as shown by the UI and kept in the settings.
    /// </summary>
    public class UiControllerSettingsContract
    {
        [JsonPropertyName("listEntitlements")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ShowOrHide ListEntitlements { get; set; }

        [JsonPropertyName("attentionLevel")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public AttentionLevelSetting AttentionLevel { get; set; }

        [JsonPropertyName("autoStart")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Toggle AutoStart { get; set; }

        [JsonPropertyName("showAddAndRemoveProfiles")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ShowOrHide ShowAddAndRemoveProfiles { get; set; }

        [JsonPropertyName("samlAutoSignIn")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Toggle SamlAutoSignIn { get; set; }

        [JsonPropertyName("keepMeSignedIn")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Toggle KeepMeSignedIn { get; set; }

        [JsonPropertyName("quit")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ShowOrHide Quit { get; set; }

        [JsonPropertyName("signOut")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ShowOrHide SignOut { get; set; }

        [JsonPropertyName("suspendAndResume")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ShowOrHide SuspendAndResume { get; set; }

        [JsonPropertyName("newUserOnboarding")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ShowOrHide NewUserOnboarding { get; set; }

        public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            return new UiControllerSettingsContract
            {
                ListEntitlements = settings.ListEntitlements,
                AttentionLevel = settings.AttentionLevel,
                AutoStart = settings.AutoStart,
                ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles,
                SamlAutoSignIn = settings.SamlAutoSignIn,
                KeepMeSignedIn = settings.KeepMeSignedIn,
                Quit = settings.Quit,
                SignOut = settings.SignOut,
                SuspendAndResume = settings.SuspendAndResume,
                NewUserOnboarding = settings.NewUserOnboarding
            };
        }
    }
}
