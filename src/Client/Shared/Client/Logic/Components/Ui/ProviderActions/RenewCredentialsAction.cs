/*
 * Credential renewal action with a fixed id and a settable Password that the user fills in.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewCredentialsAction : RenewUserAction
    {
        private const string FixedId = "renew-credentials";

        public RenewCredentialsAction(string name)
            : base(FixedId, name)
        {
        }

        public override string Type => "renewCredentials";

        public string Password { get; set; }
    }
}
