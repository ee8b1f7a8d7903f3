/*
 * Runs idle handling asynchronously for the current time across the given list of session logics.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle
{
    public interface IClientIdleLogic
    {
        Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics);
    }
}
