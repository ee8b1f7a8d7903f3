using System;
using System.Threading.Tasks;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// The client run as a system service.
    /// </summary>
    public interface ISystemService : IAsyncDisposable
    {
        Task StartService(bool blocking = false);
    }
}
