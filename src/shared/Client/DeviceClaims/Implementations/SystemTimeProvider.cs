/*
 * TimingMonitor reads the clock through ITimeProvider, and SystemTimeProvider answers with
 * DateTime.UtcNow.
 */
using System;

namespace Shared.Client.DeviceClaims.Implementations
{
    public interface ITimeProvider
    {
        DateTime UtcNow { get; }
    }

    public class SystemTimeProvider : ITimeProvider
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
