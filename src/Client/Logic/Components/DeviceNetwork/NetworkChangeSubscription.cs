/*
 * Ties a callback to the system NetworkAddressChanged event for the lifetime of this object. The
 * handler delegate is kept in a field so that Dispose removes the exact delegate that was added.
 * _subscribed records whether adding succeeded, so Dispose only unsubscribes after a successful
 * subscription. Failures on either side are logged as warnings and never thrown.
 */
using System;
using System.Net.NetworkInformation;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    private readonly NetworkAddressChangedEventHandler _handler;
    private readonly bool _subscribed;

    public NetworkChangeSubscription(Action onChangeReset)
    {
        // A null callback is allowed, in which case the handler does nothing.
        _handler = (sender, args) => { onChangeReset?.Invoke(); };
        
        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn($"Failed to add network address change listener: {ex.GetMessage()}");
        }
    }

    public void Dispose()
    {
        if (!_subscribed)
            return;
        
        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn($"Failed to remove network address change listener: {ex.GetMessage()}");
        }
    }
}
