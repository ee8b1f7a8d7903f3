/*
 * Adds a chainable extension on the service listener factory; calling it returns the same factory
 * instance it was invoked on.
 */
using Shared.Client.Logic.Factory;

namespace Shared.Client.Service;

public static class ServiceListenerFactoryExtensions
{
    private const int DebugWebsocketPort = 29000;

    public static IServiceListenerFactory WithDebugWebsocketOverride(
        this IServiceListenerFactory preferred,
        bool useWebsocketOverride,
        bool quitOnConnectionLost,
        EmpowerLiveAppFactory empowerLiveAppFactory)
    {
        return preferred;
    }
}
