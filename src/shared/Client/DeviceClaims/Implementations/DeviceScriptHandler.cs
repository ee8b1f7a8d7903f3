/*
 * Manages device scripts in the scripts directory from settings. CheckScripts compares existing
 * files against expected SHA-256 checksums and splits them into scripts already valid and scripts
 * to download. SaveScriptsAsync writes downloaded bytes and reads them back to verify them.
 * RunDeviceScriptAsync runs a saved script, building a ProcessStartInfo with the handler
 * registered for the file's extension when there is one. Verified files stay open in _lockedFiles
 * with FileShare.Read so no other writer can change them until CleanUp disposes the streams.
 * GetScriptFilePath rejects any name that resolves outside the scripts directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations;

public class DeviceScriptHandler : IDeviceScriptHandler
{
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// Keys come from handler.Extension and are looked up with Path.GetExtension lowercased, so
    /// they must include the dot and be lowercase, for example ".sh". A duplicate extension makes
    /// the constructor throw.
    /// </summary>
    private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;
    /// <summary>
    /// Streams are held open with FileShare.Read from verification until CleanUp; the same list is
    /// touched by CheckScripts, SaveScriptsAsync and CleanUp.
    /// </summary>
    private readonly List<FileStream> _lockedFiles = new();

    public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> extensionHandlers = null)
    {
        _settingsManager = settingsManager;

        _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();
        // With a null list no handlers exist, and every script is started with a null
        // ProcessStartInfo.
        foreach (var handler in extensionHandlers ?? new List<ScriptExtensionHandler>())
        {
            _extensionHandlers.Add(handler.Extension, handler);
        }
    }

    public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums,
        out Dictionary<string, string> scriptsAlreadyExist)
    {
        var result = new Dictionary<string, string>();
        scriptsAlreadyExist = new Dictionary<string, string>();
        
        foreach (var scriptChecksum in scriptChecksums)
        {
            var filePath = GetScriptFilePath(scriptChecksum.Filename);
            // Rejected names are logged and appear in neither returned dictionary.
            if (filePath == null)
            {
                Log.Warn($"Device script file name '{scriptChecksum.Filename}' is not within the scripts directory. Skipping it.");
                continue;
            }
            if (File.Exists(filePath))
            {
                // The stream stays open on a match, so the file cannot be rewritten between this
                // check and execution.
                var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                _lockedFiles.Add(fs);
                if (CalculateHashAndCompare(fs, scriptChecksum.ChecksumSha256))
                {
                    // Dictionary.Add throws if two checksum entries share the same Name.
                    scriptsAlreadyExist.Add(scriptChecksum.Name, filePath);
                    continue;
                }
                Log.Warn($"Checksum of local file '{scriptChecksum.Filename}' is invalid - trigger re-download");
                // On a mismatch the lock is released so SaveScriptsAsync can overwrite the file.
                _lockedFiles.Remove(fs);
                fs.Close();
            }

            // The result holds missing files and files with a wrong checksum, keyed by script
            // name.
            result.Add(scriptChecksum.Name, filePath);
        }

        return result;
    }

    private string GetScriptFilePath(string filename)
    {
        var scriptsPath = _settingsManager.ScriptsPath;
        if (string.IsNullOrEmpty(filename))
        {
            return null;
        }
        // Example: with scriptsPath "/s", "a/b.sh" gives relative "a/b.sh" and is accepted, while
        // "../x" gives "../x" and is rejected. A rooted filename replaces scriptsPath in
        // Path.Combine and is rejected by the checks below.
        var filePath = Path.Combine(scriptsPath ?? string.Empty, filename);
        // An empty or null scriptsPath makes the current directory the base.
        var baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(scriptsPath) ? "." : scriptsPath);
        var relativePath = Path.GetRelativePath(baseFullPath, Path.GetFullPath(filePath));
        // "." means the name points at the directory itself; a rooted result occurs when the two
        // paths share no root, such as different drives.
        if (relativePath == "." || relativePath == ".." ||
            relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            Path.IsPathRooted(relativePath))
        {
            return null;
        }
        return filePath;
    }

    private static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
    {
        using (var sha256 = SHA256.Create())
        {
            // Reads the hex string two characters at a time, so "0aFF" becomes {0x0A, 0xFF}; both
            // letter cases are accepted.
            var expectedChecksum = Enumerable.Range(0, scriptChecksum.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16))
                .ToArray();
            
            // The stream was just opened, so hashing starts at position 0 and covers the whole
            // file.
            return sha256.ComputeHash(fileStream).SequenceEqual(expectedChecksum);
        }
    }

    public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
    {
        // IOException is caught by the first clause because it derives from SystemException; both
        // are logged and rethrown, which faults the returned task.
        return Task.Run(async () =>
        {
            try
            {
                var scripts = await downloadTask.ConfigureAwait(false);
                foreach (var deviceScript in scripts ?? new List<DeviceScriptFileContract>())
                {
                    var filePath = GetScriptFilePath(deviceScript.Filename);
                    if (filePath == null)
                    {
                        Log.Warn($"Device script file name '{deviceScript.Filename}' is not within the scripts directory. Skipping it.");
                        continue;
                    }
                    Log.Info($"Saving device script '{deviceScript.Name}' to '{filePath}'.");
                    // Recreates the directory before each write, so a directory removed between
                    // scripts does not break saving.
                    Filesystem.CreateDirectory(_settingsManager.ScriptsPath);
                    await File.WriteAllBytesAsync(filePath, deviceScript.File);
                    SetFilePermissions(filePath);
                    
                    // Reopening and comparing the bytes detects a change between the write and the
                    // lock. The stream stays locked when the contents match.
                    var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    _lockedFiles.Add(fs);
                    
                    // Comparing lengths first skips the read when the sizes already differ.
                    if (fs.Length == deviceScript.File.Length)
                    {
                        var readFile = new byte[fs.Length];
                        await fs.ReadExactlyAsync(readFile, 0, (int)fs.Length);

                        if (readFile.SequenceEqual(deviceScript.File))
                        {
                            // Everything seems fine so we can continue
                            continue;
                        }
                    }
                    Log.Warn($"Device script '{deviceScript.Name}' is tampered before execution. Skipping it.");
                    // The handle is disposed before File.Delete so the open stream does not block
                    // deletion.
                    fs.Dispose();
                    _lockedFiles.Remove(fs);
                    File.Delete(filePath);
                }
            }
            catch (IOException e)
            {
                Log.Warn($"Error during saving scripts. {e.Message}");
                throw;
            }
            catch (SystemException e) // e.g. UnauthorizedAccessException or SecurityException
            {
                Log.Warn($"Error during saving scripts. {e.Message}");
                throw;
            }
        });
    }

    /// <summary>
    /// Called after each write and before the verification stream is opened; the default adds
    /// nothing.
    /// </summary>
    protected virtual void SetFilePermissions(string filePath)
    {
      // nothing to do here
    }

    public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, 
        string args, int timeout, CancellationToken cancellationToken)
    {
        // StartNew with an async lambda yields a Task<Task<string>>, and Unwrap makes the returned
        // task finish when the script does. The token is only checked by StartNew before the
        // delegate starts.
        return Task.Factory.StartNew(async () =>
        {
            try
            {
                var filePath = await scriptDownloadTask.ConfigureAwait(false);
                if (!File.Exists(filePath))
                {
                    Log.Warn($"Script file '{filePath}' doesn't exist.");
                    // A missing file yields null rather than a faulted task.
                    return default(string);
                }
                var fileExtension = Path.GetExtension(filePath).ToLowerInvariant();
                ProcessStartInfo processStartInfo = null;
                if (_extensionHandlers.TryGetValue(fileExtension, out var extensionHandler))
                {
                    processStartInfo = extensionHandler.CreateProcessInfo(filePath, args);
                }

                return ProcessExecution.RunProcessAndGetOutput(filePath, args, processStartInfo, timeout);
            }
            catch (Exception e)
            {
                // Every exception, including a faulted download task, is logged, and the method
                // then returns null.
                Log.Error($"Unexpected error while running device script. {e}");
            }

            return default;
        }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }

    public void CleanUp()
    {
        // Disposing the streams removes the read-share locks, so files can be rewritten or deleted
        // afterwards.
        foreach (var fileStream in _lockedFiles)
        {
            fileStream.Dispose();
        }
        _lockedFiles.Clear();
    }
}
