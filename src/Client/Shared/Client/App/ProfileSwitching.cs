/*
 * The two states of a profile switch: still switching, or done.
 */
namespace Shared.Client.App
{
    public enum ProfileSwitching
    {
        Switching,
        Done
    }
}
