using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// UI facing state of a session.
    /// </summary>
    public class SessionDetails
    {
        [JsonPropertyName("portalBannerShown")]
        public bool PortalBannerShown { get; set; }

        [JsonPropertyName("state")]
        public SessionState State { get; set; }

        [JsonPropertyName("suspendedByPolicy")]
        public bool SuspendedByPolicy { get; set; }
    }
}
