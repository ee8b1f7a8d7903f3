/*
 * Base for platform-specific updaters: it runs the download, verify and install sequence through a
 * FileDownloader and reports progress through UpdateStateChangedAsync. TriggerVersionUpdateAsync
 * announces Downloading and starts the download, and the downloader's completion and error events
 * then drive verification, the OnDownloadComplete hook and an immediate or deferred install.
 * Derived classes supply StartUpdatingAsync and may override the virtual hooks, which by default
 * do nothing or return true. The pending-update flag lives in the settings manager, not in this
 * object.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Log = Shared.Debug.Log;

using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        protected readonly ISettingsManager SettingsManager;
        private readonly FileDownloader _fileDownloader;
        protected readonly string InstallerDownloadTempPath;

        public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

        public abstract Task<(bool, ErrorMessage?)> StartUpdatingAsync();

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath) : this(settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        {
        }

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;
            SettingsManager = settingsManager;
            _fileDownloader = fileDownloader;
            // Subscribing here is how every outcome of Download comes back to this class.
            _fileDownloader.OnDownloadCompletedAsync += HandleOnDownloadCompletedAsync;
            _fileDownloader.OnDownloadErroredAsync += HandleOnDownloadErrorAsync;
        }

        /// <summary>
        /// Returns true as soon as the download is requested, even when the downloader ignores it
        /// because one is running; results arrive later through the events.
        /// </summary>
        public async Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate)
        {
            // Runs before anything is announced; its bool result does not change the flow.
            OnTriggerUpdate(url);
            await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Downloading))
                            .ConfigureAwait(false);
            _fileDownloader.Download(url, forceUpdate);
            return true;
        }

        private async Task HandleOnDownloadCompletedAsync(string filePath, bool forceUpdate, bool cachedFile)
        {
            // For a cached hit the path is rebuilt from InstallerDownloadTempPath and the file
            // name, so /tmp/x/setup.msi becomes InstallerDownloadTempPath/setup.msi.
            string downloadFilePath = cachedFile ? System.IO.Path.Combine(InstallerDownloadTempPath, System.IO.Path.GetFileName(filePath)) : filePath;

            if (!VerifyInstaller(downloadFilePath))
            {
                Log.Warn("Installer was downloaded but not verified");
                try
                {
                    // Only DirectoryNotFoundException is swallowed here; other delete errors
                    // propagate out of the handler.
                    System.IO.File.Delete(downloadFilePath);
                }
                catch (System.IO.DirectoryNotFoundException) { }
                await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error))
                .ConfigureAwait(false);
                return;
            }

            Log.Info($"Package download finished to '{downloadFilePath}'");

            try
            {
                OnDownloadComplete(downloadFilePath);
            }
            catch (Exception e)
            {
                Log.Error($"Could not complete the downloaded package '{downloadFilePath}': {e.Message}");
                await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error))
                .ConfigureAwait(false);
                return;
            }

            // Set only after verification and OnDownloadComplete succeed; HasPendingVersionUpdate
            // reads it back.
            SettingsManager.HasPendingVersionUpdate = true;

            // Without force, listeners get a Complete result holding StartUpdatingAsync and decide
            // when to install.
            if(!forceUpdate) // Force update monitor should handle in that case calling versionupdatelogic.StartUpdatingAsync()
            {
                await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(StartUpdatingAsync, null))
                .ConfigureAwait(false);
                return;
            }

            // Forced updates install at once; success publishes nothing further, and only a
            // failure is announced as Error.
            var (success, errorMessage) = await StartUpdatingAsync().ConfigureAwait(false);
            if(!success)
            {
                Log.Error(errorMessage?.Message ?? "Automatic software upgrade failed." );
                await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error))
                .ConfigureAwait(false);
            }
        }

        protected virtual bool OnTriggerUpdate(string url)
        {
            return true;
        }

        protected virtual void OnDownloadComplete(string filePath)
        {
            return;
        }

        protected virtual bool VerifyInstaller(string filePath)
        {
            return true;
        }

        private async Task HandleOnDownloadErrorAsync(Exception exception)
        {
            await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(UpdateClientState.Error))
                            .ConfigureAwait(false);
        }

        public bool HasPendingVersionUpdate()
        {
            return SettingsManager.HasPendingVersionUpdate;
        }
    }
}
