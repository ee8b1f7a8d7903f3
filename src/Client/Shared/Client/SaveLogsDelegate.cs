using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client
{
    /// <summary>
    /// Asks the current session to write its extra information into <paramref name="systemTempDir"/> (the folder that
    /// becomes the log package); returns the app shortcuts to include.
    /// </summary>
    public delegate AppShortcutStore SaveLogsDelegate(string systemTempDir);
}
