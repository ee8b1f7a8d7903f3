namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Operating system facts of this device.
    /// </summary>
    public class Os
    {
        public Os(string name, string family, string version, string type, string architecture, string machineName)
        {
            Name = name;
            Family = family;
            Version = version;
            Type = type;
            Architecture = architecture;
            MachineName = machineName;
        }

        public string Name { get; }

        public string Family { get; }

        public string Version { get; }

        public string Type { get; }

        public string Architecture { get; }

        public string MachineName { get; }

        public override string ToString()
        {
            return $"{Name} ({Family} {Version}, {Type}, {Architecture})";
        }
    }
}
