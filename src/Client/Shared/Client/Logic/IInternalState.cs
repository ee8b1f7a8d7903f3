/*
 * A client logic state that processes by time and can transition to another state, reporting a
 * bool.
 */
using System.Threading.Tasks;

using Shared.Base.Types;

namespace Shared.Client.Logic
{
    public delegate void FinishProfileSwitchDelegate();
    public interface IInternalState
    {
        Task<bool> DoTransitionAsync(IInternalState newState);
        Task ProcessAsync(Time currentTime);
    }
}
