using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// The OIDC refresh token as kept in secure storage (JSON), with the user it belongs to.
    /// </summary>
    public class OidcRefreshToken
    {
        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        /// <returns>null for an empty string</returns>
        /// <exception cref="FormatException">the stored value is not such JSON</exception>
        public static OidcRefreshToken CreateFromJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<OidcRefreshToken>(json);
            }
            catch (JsonException e)
            {
                throw new FormatException(e.Message, e);
            }
        }
    }
}
