using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// What a session's login works with and collects: the controller, the identity provider, the on-boarding OTP
    /// state, and the consumables (messages, warnings) to show once logged in.
    /// </summary>
    public class LoginData
    {
        public ControllerUrl ControllerUrl { get; set; }

        public IdentityProvider IdentityProvider { get; set; }

        public List<IConsumable> Consumables { get; } = new List<IConsumable>();

        /// <summary>
        /// "Keep me signed in" as enforced by the controller's client settings; null when not known yet.
        /// </summary>
        public Toggle? ForceKeepMeSignedIn { get; set; }

        public string OnBoardingOtpMessage { get; set; }

        public IOtpSeed OnBoardingOtpSeed { get; set; }

        public bool UseStoredCredentials { get; set; }
    }
}
