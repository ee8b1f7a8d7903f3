using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginCertificateRefreshLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public LoginCertificateRefreshLogic(LoginCertificateContract contract)
            : base(contract)
        {
        }

        #endregion

        /// <inheritdoc />
        protected override async Task SetLoginActionDataAsync(CertificateLoginAction action, LoginCertificateContract contract)
        {
            action.Refresh = true;
            await action.SubmitAsync().ConfigureAwait(false);
        }
    }
}
