using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Signs sessions out after inactivity: every tick each session checks its controller-defined inactivity
    /// timeout against the user's idle time and the network idle time reported by the VPN driver.
    /// </summary>
    public class ClientIdleLogic : IClientIdleLogic
    {
        private readonly ISystemInformationProvider _systemInformationProvider;

        public ClientIdleLogic(ISystemInformationProvider systemInformationProvider)
        {
            _systemInformationProvider = systemInformationProvider;
        }

        public async Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
        {
            var userSecondsIdle = GetUserSecondsIdle();
            foreach (var sessionLogic in sessionLogics.ToArray())
            {
                await sessionLogic.EvaluateIdleTimeoutAsync(userSecondsIdle, currentTime).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// <see cref="ISystemInformationProvider"/> offers no user idle time (yet), so the user counts as active and
        /// only the network inactivity rule of the sessions applies.
        /// </summary>
        private static int GetUserSecondsIdle()
        {
            return 0;
        }
    }
}
