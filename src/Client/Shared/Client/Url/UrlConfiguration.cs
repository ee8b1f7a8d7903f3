using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Url
{
    /// <summary>
    /// Everything a profile link carries. See <see cref="UrlFormatter"/> for the link format.
    /// </summary>
    public class UrlConfiguration
    {
        public ControllerUrl ControllerUrl { get; init; }

        public string IdentityProviderName { get; init; }

        /// <summary>SHA-256 fingerprint of the controller's CA certificate, lower-case hex.</summary>
        public string CaFingerprint { get; init; }

        /// <summary>SHA-256 fingerprint of the controller's next CA certificate, lower-case hex, or null.</summary>
        public string NextCaFingerprint { get; init; }

        /// <summary>Profile name proposed by the link, or null.</summary>
        public string Name { get; init; }

        /// <summary>Profile group (collective failover) id, or null when the profile is not grouped.</summary>
        public string GroupId { get; init; }

        /// <summary>Weight of the profile within its group.</summary>
        public int GroupWeight { get; init; }
    }
}
