namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet-authorization settings used when connecting to a controller or gateway.
    /// An empty <see cref="Name"/> or <see cref="Key"/> means no SPA packet is sent.
    /// </summary>
    public class SpaConfig
    {
        public string Name { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// The configuration used when the profile link carries no SPA settings: no key, so no SPA packet.
        /// </summary>
        public static SpaConfig BuiltIn()
        {
            return new SpaConfig();
        }

        public override string ToString()
        {
            return $"[SpaConfig: Name '{Name}']";
        }
    }
}
