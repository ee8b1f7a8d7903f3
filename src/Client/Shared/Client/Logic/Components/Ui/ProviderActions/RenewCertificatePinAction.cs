/*
 * Certificate PIN renewal action with a fixed id and a settable Pin. ToString shows only the name,
 * so the Pin stays out of the text.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewCertificatePinAction : RenewUserAction
    {
        private const string FixedId = "renew-certificate-pin";

        public RenewCertificatePinAction(string name)
            : base(FixedId, name)
        {
        }

        public override string Type => "renewCertificatePin";

        public string Pin { get; set; }

        public override string ToString()
        {
            return "Name: " + Name;
        }
    }
}
