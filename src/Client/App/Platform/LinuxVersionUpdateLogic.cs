using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.App.Platform
{
    /// <summary>
    /// Client update on Linux: the installer from the controller's client update URL is downloaded into the data
    /// folder's "update" folder and run as a program when the user (or a forced update) starts the update
    /// </summary>
    public class LinuxVersionUpdateLogic : VersionUpdateLogic
    {
        private string _installerPath;

        public LinuxVersionUpdateLogic(ISettingsManager settingsManager, string dataDirectory)
            // The trailing separator makes the downloader create this folder (it creates the parent of the path).
            : base(settingsManager, Path.Combine(dataDirectory, "update") + Path.DirectorySeparatorChar)
        {
        }

        protected override void OnDownloadComplete(string filePath)
        {
            File.SetUnixFileMode(filePath, File.GetUnixFileMode(filePath) | UnixFileMode.UserExecute);
            _installerPath = filePath;
        }

        public override Task<(bool, ErrorMessage)> StartUpdatingAsync()
        {
            // After a restart the pending installer is the last one downloaded.
            var installer = _installerPath ?? (Directory.Exists(InstallerDownloadTempPath)
                ? Directory.EnumerateFiles(InstallerDownloadTempPath).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null);
            if (installer == null || !File.Exists(installer))
            {
                Log.Error("No downloaded installer to run.");
                SettingsManager.HasPendingVersionUpdate = false;
                return Task.FromResult<(bool, ErrorMessage)>((false, DisplayMessages.ClientUpdateStartError));
            }

            try
            {
                using var process = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = false });
                Log.Info($"Installer '{installer}' started (process {process?.Id}).");
            }
            catch (Exception e)
            {
                Log.Error($"Could not start installer '{installer}': {e.Message}");
                return Task.FromResult<(bool, ErrorMessage)>((false, DisplayMessages.ClientUpdateStartError));
            }

            SettingsManager.HasPendingVersionUpdate = false;
            return Task.FromResult<(bool, ErrorMessage)>((true, null));
        }
    }
}
