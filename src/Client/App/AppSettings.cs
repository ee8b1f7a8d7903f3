/*
 * Holds the client's runtime settings together with small data holders for update state, the last
 * profile switch and the settings a controller pushes to the client. AppSettings decides
 * IsMultiUser once, in its constructor, and keeps the Setup it was given. It owns one
 * UpdateClientData instance that callers change in place.
 */
using System;
using Shared.Client.Logic.Components.Setup;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Client.App
{
    public class AppSettings
    {
        public Client.DeviceClaims.ClientType ClientType { get; init; }

        public bool IsMultiUser { get; }

        public AppSettings(Setup setup)
        {
            // Evaluated once per instance: true only when shim_mum_enable returns OK, and the
            // value never changes for the life of the settings.
            IsMultiUser = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;
            Setup = setup;
        }

        public bool AutoStart { get; set; }

        public bool AutoSaml { get; set; }

        public bool PinCaching { get; set; }

        public string CryptoKey { get; set; }

        public bool NoIntroMessage { get; set; }

        public string BrowserHost { get; set; }

        public Setup Setup { get; }

        /// <summary>
        /// Getter-only and created with the settings, so every caller reads and updates the same
        /// instance instead of replacing it.
        /// </summary>
        public UpdateClientData UpdateClientData { get; } = new UpdateClientData();

        public SwitchingProfileInformation LastProfileSwitch { get; set; }

        public override string ToString()
        {
            // Reports only these two values; the other properties do not appear in log output that
            // uses ToString.
            return $"AutoStart: {AutoStart}, ClientType: {ClientType}";
        }
    }

    public class UpdateClientData
    {
        public bool HasPendingVersionUpdate { get; set; }
        public bool IsClientUpdating { get; set; }
        public bool IsDownloading { get; set; }
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsUpgradableGnomeSoftware { get; set; }
        public string UpdateLink { get; set; }
    }

    public class SwitchingProfileInformation
    {
        public ProfileSwitching SwitchingStatus { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    /// <summary>
    /// Holds the UI options a controller defines, each a show/hide, toggle or attention-level
    /// value, set once at creation.
    /// </summary>
    public class ControllerDefinedClientSettings
    {

        public override string ToString()
        {
            return $"{nameof(ListEntitlements)}: {ListEntitlements}, {nameof(AttentionLevel)}: {AttentionLevel}, {nameof(AutoStart)}: {AutoStart}, {nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, {nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, {nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, {nameof(Quit)}: {Quit}, {nameof(SignOut)}: {SignOut}, {nameof(SuspendAndResume)}: {SuspendAndResume}, {nameof(NewUserOnboarding)}: {NewUserOnboarding}";
        }

        public ShowOrHide ListEntitlements { get; init; }

        public AttentionLevelSetting AttentionLevel { get; init; }

        public Toggle AutoStart { get; init; }

        public ShowOrHide ShowAddAndRemoveProfiles { get; init; }

        public Toggle SamlAutoSignIn { get; init; }

        public Toggle KeepMeSignedIn { get; init; }

        public ShowOrHide Quit { get; init; }

        public ShowOrHide SignOut { get; init; }

        public ShowOrHide SuspendAndResume { get; init; }
        
        /// <summary>
        /// Unlike the other members, this one has a public setter, so it can still change after the
        /// object is built.
        /// </summary>
        public ShowOrHide NewUserOnboarding { get; set; }
    }

}
