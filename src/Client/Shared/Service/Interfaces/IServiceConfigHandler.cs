using System.Threading.Tasks;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Applies and reports the headless service configuration.
    /// </summary>
    public interface IServiceConfigHandler
    {
        bool Suspended { get; }

        Task ReloadAsync();

        StatusResponseContract GetStatus(StatusContract statusContract);
    }
}
