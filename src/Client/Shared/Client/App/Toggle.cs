/*
 * A setting state with an explicit Unset value alongside Show, Enabled and Disabled.
 */
namespace Shared.Client.App
{
    public enum Toggle
    {
        Unset,
        Show,
        Enabled,
        Disabled
    }
}
