using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.FIDO2;

/// <summary>
/// FIDO2 communication for platforms without FIDO2 support.
/// </summary>
public class Fido2NullCommunication : IFido2Communication
{
    public Task<Fido2Result> RegisterAsync(string request, CancellationToken token)
    {
        throw new PlatformNotSupportedException("FIDO2 is not supported on this platform.");
    }

    public Task<Fido2Result> AuthenticateAsync(string request, CancellationToken token)
    {
        throw new PlatformNotSupportedException("FIDO2 is not supported on this platform.");
    }

    public bool IsNull() => true;
}
