using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginCertificateContractLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public LoginCertificateContractLogic(LoginCertificateContract contract)
            : base(contract)
        {
        }

        #endregion

        /// <inheritdoc />
        protected override Task SetLoginActionDataAsync(CertificateLoginAction action, LoginCertificateContract contract)
        {
            action.SetCertificateThumbprint(contract.Thumbprint);
            return Task.CompletedTask;
        }
    }
}
