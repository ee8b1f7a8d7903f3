/*
 * A user action carrying a message of the day and its collective; every instance uses the same
 * fixed id.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class MessageOfTheDayAction : UserAction
    {
        private const string FixedId = "message-of-the-day";

        public readonly string Collective;

        public MessageOfTheDayAction(string collective, string message) : base(FixedId, message) => Collective = collective;

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public override string Type => "messageOfTheDay";
    }
}
