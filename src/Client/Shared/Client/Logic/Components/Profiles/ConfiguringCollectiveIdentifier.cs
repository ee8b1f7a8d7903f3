namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// Identifies the collective (controller CA fingerprint + host) that pushed a profile configuration.
    /// Its string form (the fingerprint) is the key of the stored profile configuration.
    /// </summary>
    public class ConfiguringCollectiveIdentifier
    {
        public ConfiguringCollectiveIdentifier(string fingerprint)
        {
            Fingerprint = fingerprint;
        }

        public ConfiguringCollectiveIdentifier(string fingerprint, string host)
        {
            Fingerprint = fingerprint;
            Host = host;
        }

        public string Fingerprint { get; }

        public string Host { get; }

        public override string ToString()
        {
            return Fingerprint;
        }
    }
}
