using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// A shortcut (link) that this client cannot open.
    /// </summary>
    public class UnsupportedShortcutConsumable : IConsumable
    {
        public UnsupportedShortcutConsumable(string source)
        {
            Source = source;
        }

        public string Source { get; }
    }
}
