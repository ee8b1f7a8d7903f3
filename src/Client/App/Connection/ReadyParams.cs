/*
 * Payload of a ready message, mapped to the JSON names autoLogin and storedSettingsBlob.
 */
using System.Text.Json.Serialization;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.App.Connection
{
    public class ReadyParams
    {
        [JsonPropertyName("autoLogin")]
        public bool AutoLogin;


        [JsonPropertyName("storedSettingsBlob")]
        public string StoredSettingsBlob;
    }
}
