using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Remedies of which one has to be fulfilled ("remedy-actions-one-of").
    /// </summary>
    public class OneOfContract
    {
        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; }

        [JsonPropertyName("actions")]
        public List<OneOfActionContract> Actions { get; set; }
    }
}
