/*
 * Launches something asynchronously from a URI, tagged with a source string.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    public interface IAppLauncher
    {
        Task LaunchAsync(string uri, string source);
    }
}
