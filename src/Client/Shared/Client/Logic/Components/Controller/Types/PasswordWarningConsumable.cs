using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Password expiration warning received with an authentication.
    /// </summary>
    public class PasswordWarningConsumable : IConsumable
    {
        public PasswordWarningConsumable(string message, string expires)
        {
            Message = message;
            Expires = expires;
        }

        public string Message { get; }

        public string Expires { get; }
    }
}
