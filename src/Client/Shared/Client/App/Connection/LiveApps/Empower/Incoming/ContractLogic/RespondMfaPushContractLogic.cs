using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondMfaPushContractLogic : EmpowerUserActionContractLogic<UserActionContract, OtpAction>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondMfaPushContractLogic(UserActionContract contract)
            : base(contract)
        {
        }
        #endregion

        /// <inheritdoc />
        protected override async Task<EmpowerJsonRpcResult> ProcessAsync(UserActionContract contract, ILoginAction? loginAction, StatusProvider? statusProvider, IActionCenterSession? actionCenter)
        {
            await actionCenter.DeactivateActionAsync(contract.Id).ConfigureAwait(false);
            await actionCenter.ActivateActionAsync(contract.Id).ConfigureAwait(false);
            return await base.ProcessAsync(contract, loginAction, statusProvider, actionCenter).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected override void SetActionData(UserActionContract contract, OtpAction action)
        {
        }
    }
}
