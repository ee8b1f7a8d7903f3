/*
 * Two IShortcutHandler implementations that open a URL through the OS shell, with the user profile
 * folder as the working directory. The basic handler waits briefly and treats a quick non-zero
 * exit as failure. The always-accept handler reports success whenever the shell start does not
 * throw, and logs failures. Neither raises WeblinkActivated.
 */
using System;
using System.Diagnostics;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public class BasicShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;

        public bool HandleUrl(string url)
        {
            try
            {
                // The using declaration disposes the process handle when the method returns.
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                });
                // Process.Start returns null when no new process is started, which is reported as
                // failure.
                if (process == null)
                {
                    return false;
                }
                // Waits up to 300 ms. A process still running then counts as success; one that
                // exits with code 1 within 300 ms gives false.
                process.WaitForExit(300);
                if (process.HasExited && process.ExitCode != 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception from the start gives false without logging.
                return false;
            }
        }
    }

    /// <summary>
    /// It always assumes the shortcut succeeded, and so it always returns true unless shell execute fails.
    /// </summary>
    public class AlwaysAcceptShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;

        public bool HandleUrl(string url)
        {
            try
            {
                // The handle is disposed at once, so the exit code is never looked at.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                })?.Dispose();
                return true;
            }
            catch (Exception e)
            {
                Log.Warn($"Shortcut '{url}' failed with error: {e.Message}");
                return false;
            }
        }
    }
}
