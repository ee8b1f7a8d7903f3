using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    public class StatusResponseContract
    {
        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("errors")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> Errors { get; set; }

        [JsonPropertyName("siteDetails")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<SiteDetails> SiteDetails { get; set; }

        [JsonPropertyName("extraInformation")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> ExtraInformation { get; set; }
    }
}
