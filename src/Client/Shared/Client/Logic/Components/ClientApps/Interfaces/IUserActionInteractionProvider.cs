/*
 * Creates user interactions asynchronously for one or several consumable user actions. Each call
 * passes shared properties and a listener to be told when the action ends, and TryRemoveExisting
 * attempts to remove an existing interaction.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    public interface IUserActionInteractionProvider
    {
        Task CreateUserInteractionAsync(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);
        Task CreateMultipleUserInteractionsAsync(IEnumerable<IConsumable> userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);
        void TryRemoveExisting();
    }
}
