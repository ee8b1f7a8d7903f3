using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondMotdContractLogic : EmpowerContractLogic<MessageOfTheDayContract>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondMotdContractLogic(MessageOfTheDayContract contract)
            : base(contract)
        {
        }
        #endregion

        /// <inheritdoc />
        protected override async Task<EmpowerJsonRpcResult> ProcessAsync(MessageOfTheDayContract contract, ILoginAction? loginAction, StatusProvider? statusProvider, IActionCenterSession? actionCenter)
        {
            await actionCenter.ConfirmMessageOfTheDayAsync(contract.Id, contract.HideMessage).ConfigureAwait(false);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
