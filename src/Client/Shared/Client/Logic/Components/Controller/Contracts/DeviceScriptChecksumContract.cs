using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device script the controller wants to run, identified by its SHA-256 checksum.
    /// </summary>
    public class DeviceScriptChecksumContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("filename")]
        public string Filename { get; set; }

        [JsonPropertyName("checksumSha256")]
        public string ChecksumSha256 { get; set; }

        public override string ToString()
        {
            return $"[{Name}: {Filename} {ChecksumSha256}]";
        }
    }
}
