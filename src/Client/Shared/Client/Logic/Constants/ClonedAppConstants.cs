namespace Shared.Client.Logic.Constants
{
    /// <summary>
    /// Constants of the cloned (white-labelled) application, imported by the controller logic.
    /// </summary>
    public static class ClonedAppConstants
    {
    }
}
