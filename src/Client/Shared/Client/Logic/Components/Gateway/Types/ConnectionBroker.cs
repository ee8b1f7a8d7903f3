namespace Shared.Client.Logic.Components.Gateway.Types
{
    /// <summary>
    /// A connection broker of a site as deployed to the VPN driver.
    /// </summary>
    public class ConnectionBroker
    {
        public ConnectionBroker(string name, string host)
        {
            Name = name;
            Host = host;
        }

        public string Name { get; }

        public string Host { get; }
    }
}
