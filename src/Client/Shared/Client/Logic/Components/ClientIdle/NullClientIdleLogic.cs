using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Idle logic of clients that never sign out on inactivity (headless, web).
    /// </summary>
    public class NullClientIdleLogic : IClientIdleLogic
    {
        public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
        {
            return Task.CompletedTask;
        }
    }
}
