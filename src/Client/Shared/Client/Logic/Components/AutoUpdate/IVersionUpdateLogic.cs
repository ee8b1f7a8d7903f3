/*
 * Contract for client version updates: triggering one from a URL (optionally forced), checking
 * whether one is pending, starting it with a success flag and error message, and an async event
 * raised with update state changes.
 */
using System;
using System.Threading.Tasks;

using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public interface IVersionUpdateLogic
    {
        Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate);
        bool HasPendingVersionUpdate();
        Task<(bool success, ErrorMessage errorMessage)> StartUpdatingAsync();
        event Func<UpdateClientResult, Task> UpdateStateChangedAsync;
    }
}
