using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// No-op update logic: it never downloads, never reports a pending update and never raises its
/// event.
/// </summary>
public class NullVersionUpdateLogic : IVersionUpdateLogic
{
    public event System.Func<UpdateClientResult, Task>? UpdateStateChangedAsync;
    public Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate)
    {
        return Task.FromResult(false);
    }

    public bool HasPendingVersionUpdate()
    {
        return false;
    }

    public Task<(bool, ErrorMessage?)> StartUpdatingAsync()
    {
        return Task.FromResult<(bool, ErrorMessage?)>((false, null));
    }
}
