using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// A profile as shown by the UI; its id is what setProfile/removeProfile take.
    /// </summary>
    public class ProfileMetaDataContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }
    }
}
