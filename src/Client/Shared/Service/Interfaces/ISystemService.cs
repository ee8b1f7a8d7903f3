using System;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// The client run as a system service.
    /// </summary>
    public interface ISystemService : IAsyncDisposable
    {
    }
}
