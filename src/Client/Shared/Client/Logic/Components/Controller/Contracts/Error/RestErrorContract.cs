using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Generic JSON error body of the controller.
    /// </summary>
    public class RestErrorContract
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
