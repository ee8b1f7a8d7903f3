using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    public class AppContract
    {
        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = null!;

        [JsonPropertyName("status")]
        public string Status { get; set; } = null!;

        [JsonPropertyName("appData")]
        public AppDataContract AppData { get; set; } = null!;

        [JsonPropertyName("appDatas")]
        public List<AppDataContract> AppDatas { get; set; } = null!;

        [JsonPropertyName("remedies")]
        public List<AppRemedyContract> Remedies { get; set; } = null!;
    }

    public class AppDataContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = null!;

        [JsonPropertyName("description")]
        public string Description { get; set; } = null!;

        [JsonPropertyName("url")]
        public string Url { get; set; } = null!;

        [JsonPropertyName("colorCode")]
        public int ColorCode { get; set; }

        [JsonPropertyName("groupName")]
        public string GroupName { get; set; } = null!;
    }
}
