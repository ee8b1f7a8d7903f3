namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public class WebShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;

        public bool HandleUrl(string url)
        {
            if (!url.StartsWith("https://") && !url.StartsWith("mailto:"))
            {
                return false;
            }

            // Returns true even when there are no subscribers.
            WeblinkActivated?.Invoke(url);
            return true;
        }
    }
}
