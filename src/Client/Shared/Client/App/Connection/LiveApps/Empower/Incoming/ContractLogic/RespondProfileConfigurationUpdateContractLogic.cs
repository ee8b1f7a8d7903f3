using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondProfileConfigurationUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract)
            : base(contract)
        {
        }
        #endregion

        /// <inheritdoc />
        protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider? statusProvider, IActionCenterSession? actionCenter)
        {
            var action = actionCenter.GetUserActionFromId(contract.Id);

            if (action is not ProfileConfigurationUpdateAction updateAction)
            {
                throw new Exception($"Could not find Profile Configuration Update with id '{contract.Id}'");
            }

            updateAction.Processing = true;
            await updateAction.SubmitAsync().ConfigureAwait(false);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
