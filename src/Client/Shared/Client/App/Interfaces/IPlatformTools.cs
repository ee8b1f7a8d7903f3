/*
 * Platform hooks for clearing cookies, a should-run flag and a write-only pause switch.
 */
namespace Shared.Client.App.Interfaces
{
    public interface IPlatformTools
    {
        void ClearCookies();
        bool ShouldIBeRunning { get; }
        bool Pause { set; }
    }
}
