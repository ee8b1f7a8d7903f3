using System;
using System.Collections.Generic;

namespace Shared.Client.Tokens;

/// <summary>
/// The claims the client reports about its device ("untrusted claims"). Sent as an unsigned JWT,
/// see <see cref="TokenParser.CreateDeviceClaimsToken"/>. Claim values must be JSON-serializable.
/// </summary>
public class DeviceClaimsToken
{
    public DeviceClaimsToken(Dictionary<string, object> claims)
    {
        Claims = claims;
        IssuedAt = DateTimeOffset.UtcNow;
    }

    public Dictionary<string, object> Claims { get; }

    public DateTimeOffset IssuedAt { get; }
}
