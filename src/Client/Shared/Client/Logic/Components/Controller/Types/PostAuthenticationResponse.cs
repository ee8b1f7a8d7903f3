using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// What a successful authentication leaves for the caller to show, beyond the stored tokens.
    /// </summary>
    public class PostAuthenticationResponse
    {
        public PasswordWarningContract PasswordWarning { get; set; }
    }
}
