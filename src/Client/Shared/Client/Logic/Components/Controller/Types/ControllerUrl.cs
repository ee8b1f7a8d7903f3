using System;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The controller part of a profile link: the REST base URL (http or https) and the SPA settings used to reach it.
    /// </summary>
    public class ControllerUrl
    {
        [JsonConstructor]
        public ControllerUrl(Uri url, SpaConfig spa = null)
        {
            Url = url ?? throw new ArgumentNullException(nameof(url));
            Spa = spa;
        }

        public Uri Url { get; }

        public SpaConfig Spa { get; }

        public override string ToString()
        {
            return Url.ToString();
        }
    }
}
