using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Body of a 401 answer to an on-boarding OTP. <see cref="FailureType"/> "Login" means the initial authentication has expired.
    /// </summary>
    public class AuthenticationErrorContract
    {
        [JsonPropertyName("failureType")]
        public string FailureType { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
