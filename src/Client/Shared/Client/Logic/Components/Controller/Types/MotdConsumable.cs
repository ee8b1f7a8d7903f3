using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Message of the day received from a controller (collective).
    /// </summary>
    public class MotdConsumable : IConsumable
    {
        public MotdConsumable(string collective, string message)
        {
            Collective = collective;
            Message = message;
        }

        public static MotdConsumable GetFullScreen(string collective, string message)
        {
            return new MotdConsumable(collective, message) { ShowFullscreen = true };
        }

        public string Collective { get; }

        public string Message { get; }

        public bool ShowFullscreen { get; private set; }
    }
}
