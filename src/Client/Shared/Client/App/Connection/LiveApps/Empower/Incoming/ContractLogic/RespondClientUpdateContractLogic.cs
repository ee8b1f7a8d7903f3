using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondClientUpdateContractLogic : EmpowerContractLogic<EmptyContract>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondClientUpdateContractLogic(EmptyContract contract)
            : base(contract)
        {
        }
        #endregion

        /// <inheritdoc />
        protected override async Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract, ILoginAction? loginAction, StatusProvider? statusProvider, IActionCenterSession? actionCenter)
        {
            if (!statusProvider.HasPendingVersionUpdate)
            {
                throw new Exception("No pending version update available.");
            }

            var (success, errorMessage) = await statusProvider.StartUpdatingAsync().ConfigureAwait(false);

            if (!success)
            {
                throw new Exception(errorMessage.Message);
            }

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
