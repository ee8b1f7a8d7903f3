using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondCancelReconnectFallbackProfile : EmpowerContractLogic<RespondGenericContract>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondCancelReconnectFallbackProfile(RespondGenericContract contract)
            : base(contract)
        {
        }

        #endregion

        /// <inheritdoc />
        protected override Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider? statusProvider, IActionCenterSession? actionCenter)
        {
            statusProvider.AbortProfileSelection();

            return Task.FromResult(EmpowerJsonRpcResult.CreateResult(new RespondGenericContract()));
        }
    }
}
