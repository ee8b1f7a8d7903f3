using System;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Subscription to network address changes; disposing it unsubscribes.
/// </summary>
public interface INetworkChangeSubscription : IDisposable
{
}
