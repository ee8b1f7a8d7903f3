using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;

namespace Shared.Client.App.Platform
{
    /// <summary>
    /// Device scripts on Linux: a saved script is made executable by its owner only, so it runs as a program
    /// </summary>
    public class LinuxDeviceScriptHandler : DeviceScriptHandler
    {
        public LinuxDeviceScriptHandler(ISettingsManager settingsManager) : base(settingsManager)
        {
        }

        protected override void SetFilePermissions(string filePath)
        {
            File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
