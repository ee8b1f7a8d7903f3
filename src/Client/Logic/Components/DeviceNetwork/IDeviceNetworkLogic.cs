/*
 * Contract for the device network component. Its default bodies make Initialize, ProcessAsync and
 * ResetTimeout no-ops unless an implementation supplies them.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface IDeviceNetworkLogic : IDisposable
{
    event Func<Task> OnSuspendAsync;

    event Resume OnResume;

    event IpAddressChange OnIpAddressChange;

    void Initialize()
    {
    }

    Task ProcessAsync(Time currentTime) => Task.CompletedTask;
    void ResetTimeout(int? addSeconds = null)
    {
    }
}
