/*
 * JSON payload for a changed UI setting: an integer type and a boolean value, each left out of the
 * output when it holds its default.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiSettingsChanged
    {
        [JsonPropertyName("type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Type = 0;

        [JsonPropertyName("value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Value = false;
    }
}
