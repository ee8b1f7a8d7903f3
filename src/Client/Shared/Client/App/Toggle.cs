namespace Shared.Client.App
{
    public enum Toggle
    {
        Show,
        Enabled,
        Disabled
    }
}
