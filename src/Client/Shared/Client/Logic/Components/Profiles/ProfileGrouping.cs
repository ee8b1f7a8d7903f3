using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// Membership of a profile in a profile group. Profiles of one group are alternatives of each other;
    /// a profile with weight 0 is a fallback of its group.
    /// </summary>
    public class ProfileGrouping
    {
        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }

        [JsonPropertyName("weight")]
        public int Weight { get; set; }
    }
}
