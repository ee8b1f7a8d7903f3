/*
 * Implements IDeviceNetworkLogic with no behavior: its events are never raised, and Initialize,
 * ProcessAsync and ResetTimeout use the interface's empty defaults.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Func<Task> OnSuspendAsync;

    public event Resume OnResume;

#pragma warning disable 0067
    public event IpAddressChange OnIpAddressChange;
#pragma warning restore 0067

    public void Dispose()
    {
    }
}
