/*
 * Prepares a new internal state and discards an old one asynchronously, with a profile-switch
 * start delegate.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic
{
    public delegate void StartProfileSwitchDelegate();

    public interface IStateLogic
    {
        Task DiscardStateAsync(IInternalState discardState);
        Task PrepareStateAsync(IInternalState newState);
    }
}
