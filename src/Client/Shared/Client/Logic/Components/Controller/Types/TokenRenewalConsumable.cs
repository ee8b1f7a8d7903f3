using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// A claims-token renewal that needs user interaction; <see cref="Done"/> is called when it has finished.
    /// </summary>
    public class TokenRenewalConsumable : IConsumable
    {
        public TokenRenewalConsumable(Action done)
        {
            Done = done;
        }

        public Action Done { get; }
    }
}
