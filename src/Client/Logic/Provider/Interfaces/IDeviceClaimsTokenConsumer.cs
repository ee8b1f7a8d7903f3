/*
 * Exposes the current device claims token and an event that carries each update.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void DeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken);

public interface IDeviceClaimsTokenConsumer
{
    event DeviceClaimsUpdated DeviceClaimsUpdated;

    DeviceClaimsToken DeviceClaimsToken { get; }
}
