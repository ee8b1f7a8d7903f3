using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client
{
    /// <summary>
    /// Collects the log files (<see cref="ISystemInformationProvider.GetLogPaths"/>), system information and the
    /// current session's extra information into a zip package in the temp folder (UI "save logs" and the gateway's
    /// "send-logs" request).
    /// </summary>
    public class LogPackageHandler
    {
        private const int MaxProfileLinkLength = 48;

        private readonly ISettingsManager _settingsManager;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly SemaphoreSlim _lock = new(1, 1);

        public event SaveLogsDelegate OnSaveLogs;

        public LogPackageHandler(ISettingsManager settingsManager, ISystemInformationProvider systemInformationProvider)
        {
            _settingsManager = settingsManager;
            _systemInformationProvider = systemInformationProvider;
        }

        /// <returns>the path of the created zip file</returns>
        public async Task<string> SaveLogsAsync()
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Task.Run(CreatePackage).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        private string CreatePackage()
        {
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var packageDir = Path.Combine(Path.GetTempPath(), $"logs-{timestamp}-{Guid.NewGuid():N}");
            var zipPath = packageDir + ".zip";
            Directory.CreateDirectory(packageDir);
            try
            {
                Log.Info("Creating log package.");
                foreach (var (path, name) in _systemInformationProvider.GetLogPaths())
                {
                    CopyLogs(path, Path.Combine(packageDir, name));
                }

                WriteSystemInformation(packageDir);

                var shortcuts = OnSaveLogs?.Invoke(packageDir);
                if (shortcuts != null)
                {
                    File.WriteAllText(Path.Combine(packageDir, "shortcuts.json"),
                        Serializer.ToJson(shortcuts.GetShortcuts().ToList(), Serializer.IndentedJson));
                }

                ZipFile.CreateFromDirectory(packageDir, zipPath);
                Log.Info($"Log package saved to '{zipPath}'.");
                return zipPath;
            }
            finally
            {
                try
                {
                    Directory.Delete(packageDir, true);
                }
                catch (IOException e)
                {
                    Log.Warn($"Could not remove temporary log folder '{packageDir}': {e.Message}");
                }
            }
        }

        private static void CopyLogs(string source, string destination)
        {
            if (File.Exists(source))
            {
                Directory.CreateDirectory(destination);
                CopyFile(source, Path.Combine(destination, Path.GetFileName(source)));
                return;
            }

            if (!Directory.Exists(source))
            {
                Log.Debug($"Log location '{source}' does not exist.");
                return;
            }

            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(destination, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                CopyFile(file, target);
            }
        }

        private static void CopyFile(string source, string target)
        {
            try
            {
                // Log files are still being written: share them while copying.
                using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var output = new FileStream(target, FileMode.Create, FileAccess.Write);
                input.CopyTo(output);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Could not add '{source}' to the log package: {e.Message}");
            }
        }

        private void WriteSystemInformation(string packageDir)
        {
            var os = _systemInformationProvider.OsInformation;
            var info = new
            {
                clientVersion = _systemInformationProvider.GetClientVersion(),
                os = os?.ToString(),
                platform = _systemInformationProvider.DeviceInfo?.Platform,
                machineName = _systemInformationProvider.DeviceInfo?.MachineName,
                locale = _systemInformationProvider.GetLocale(),
                isAdmin = _systemInformationProvider.IsAdmin(),
                isService = _settingsManager.IsService,
                profiles = _settingsManager.DefaultProfiles?.Select(TruncateProfileLink).ToList(),
                createdAt = DateTimeOffset.Now
            };
            File.WriteAllText(Path.Combine(packageDir, "system.json"), Serializer.ToJson(info, Serializer.IndentedJson));
        }

        /// <summary>
        /// A profile link fit for logs: without query or fragment (they may carry secrets) and shortened.
        /// </summary>
        public static string TruncateProfileLink(string profileLink)
        {
            if (string.IsNullOrEmpty(profileLink))
            {
                return profileLink;
            }

            var end = profileLink.IndexOfAny(['?', '#']);
            var link = end >= 0 ? profileLink[..end] : profileLink;
            return link.Length > MaxProfileLinkLength ? link[..MaxProfileLinkLength] + "..." : link;
        }
    }
}
