namespace Shared.Client.Spa
{
    /// <summary>
    /// SPA settings of a site together with the SPA mode the gateway expects.
    /// </summary>
    public class SpaConfigWithMode : SpaConfig
    {
        public string Mode { get; set; }
    }
}
