using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// A profile configuration pushed by the controller, applied once the user accepts it.
    /// </summary>
    public class ProfileConfigurationUpdateConsumable : IConsumable
    {
        private readonly Func<Task> _applyProfileConfiguration;

        public ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration)
        {
            _applyProfileConfiguration = applyProfileConfiguration;
        }

        public Task ApplyProfileConfigurationAsync()
        {
            return _applyProfileConfiguration();
        }
    }
}
