/*
 * The states of a client update: error, downloading, or complete.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public enum UpdateClientState
    {
        Error,
        Downloading,
        Complete
    }
}
