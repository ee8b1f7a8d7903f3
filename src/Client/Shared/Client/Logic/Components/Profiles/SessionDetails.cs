using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// UI facing state of a session.
    /// </summary>
    public class SessionDetails
    {
        public bool PortalBannerShown { get; set; }

        public SessionState State { get; set; }

        public bool SuspendedByPolicy { get; set; }
    }
}
