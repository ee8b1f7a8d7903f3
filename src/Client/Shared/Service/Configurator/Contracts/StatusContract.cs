using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Request of "get-status".
    /// </summary>
    public class StatusContract
    {
        [JsonPropertyName("showDetails")]
        public bool? ShowDetails { get; set; }
    }
}
