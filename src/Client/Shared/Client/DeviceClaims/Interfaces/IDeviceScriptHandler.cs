using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Keeps the controller's device scripts on disk and runs them.
    /// </summary>
    public interface IDeviceScriptHandler
    {
        /// <returns>name → local path of the scripts that must be downloaded; <paramref name="scriptsAlreadyExist"/> gets the valid local ones</returns>
        Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums,
            out Dictionary<string, string> scriptsAlreadyExist);

        Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask);

        /// <returns>the standard output of the script</returns>
        Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout, CancellationToken token);

        void CleanUp()
        {
        }
    }
}
