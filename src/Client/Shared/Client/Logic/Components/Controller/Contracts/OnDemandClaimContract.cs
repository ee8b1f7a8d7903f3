using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device claim the controller asks the client to evaluate on demand: <see cref="Function"/> names an
    /// IOnDemandClaimProvider check (e.g. "FileExists", "ProcessRunning") applied to <see cref="Argument"/>;
    /// the result is reported as claim <see cref="Name"/>.
    /// </summary>
    public class OnDemandClaimContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("function")]
        public string Function { get; set; }

        [JsonPropertyName("argument")]
        public string Argument { get; set; }

        public override string ToString()
        {
            return $"[{Name}: {Function}({Argument})]";
        }
    }
}
