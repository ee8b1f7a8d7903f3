using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Admin-defined preference for an authentication certificate: certificates whose name equals <see cref="Name"/>
    /// (case-insensitive) are preferred, lower <see cref="Priority"/> first.
    /// </summary>
    public class CertificatePrioritiesContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("priority")]
        public int Priority { get; set; }
    }
}
