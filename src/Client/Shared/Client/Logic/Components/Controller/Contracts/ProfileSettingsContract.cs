using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Profile configuration pushed by the controller with an authorization.
    /// </summary>
    public class ProfileSettingsContract
    {
        [JsonPropertyName("controlledByAdmin")]
        public bool ControlledByAdmin { get; set; }

        [JsonPropertyName("force")]
        public bool Force { get; set; }

        [JsonPropertyName("profiles")]
        public List<ProfileContract> Profiles { get; set; }

        public override string ToString()
        {
            return $"[ControlledByAdmin: {ControlledByAdmin}, Force: {Force}, Profiles: {Profiles?.Count ?? 0}]";
        }
    }
}
