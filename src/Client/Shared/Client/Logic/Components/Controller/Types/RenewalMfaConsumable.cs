using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// A claims-token renewal that needs a second factor, with the callbacks for its outcomes.
    /// </summary>
    public class RenewalMfaConsumable : IConsumable
    {
        public RenewalMfaConsumable(string message, Func<PostAuthenticationResponse, Task> doneAsync, Action needNewCredentials, Action logoutOnInitializeFailed,
            Func<Task> triggerCollectiveFailoverAsync)
        {
            Message = message;
            DoneAsync = doneAsync;
            NeedNewCredentials = needNewCredentials;
            LogoutOnInitializeFailed = logoutOnInitializeFailed;
            TriggerCollectiveFailoverAsync = triggerCollectiveFailoverAsync;
        }

        public string Message { get; }

        public Func<PostAuthenticationResponse, Task> DoneAsync { get; }

        public Action NeedNewCredentials { get; }

        public Action LogoutOnInitializeFailed { get; }

        public Func<Task> TriggerCollectiveFailoverAsync { get; }
    }
}
