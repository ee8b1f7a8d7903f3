using System;

namespace Shared.Client.DeviceClaims.Implementations
{
    public interface ITimeProvider
    {
        public DateTime UtcNow { get; }
    }
}
