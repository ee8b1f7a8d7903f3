using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginMfaCodeContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public LoginMfaCodeContractLogic(LoginMfaCodeContract contract)
            : base(contract)
        {
        }

        #endregion

        /// <inheritdoc />
        protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginMfaCodeContract contract, ILoginAction? loginAction, StatusProvider? statusProvider, IActionCenterSession? actionCenter)
        {
            if (loginAction is not OnBoardingOtpAction mfaCodeAction)
            {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }

            mfaCodeAction.Otp = contract.Pin;
            mfaCodeAction.RemoveErrorMessage();
            await mfaCodeAction.SubmitAsync().ConfigureAwait(false);

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
