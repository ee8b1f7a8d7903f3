using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// A profile configured by an administrator (part of the controller's profile settings).
    /// The profile link carries everything else (see <see cref="Shared.Client.Url.UrlFormatter"/>).
    /// </summary>
    public class ProfileContract
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
