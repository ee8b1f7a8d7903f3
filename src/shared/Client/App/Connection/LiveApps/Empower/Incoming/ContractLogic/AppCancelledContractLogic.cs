/*
 * Passes the cancelled app's id to the action center, waits for the call, and returns the shared
 * success result. A failure inside the action center propagates and becomes the -2 internal error
 * in EmpowerIncomingContractLogic.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
	public class AppCancelledContractLogic : EmpowerContractLogic<AppCancelledContract> {

		public AppCancelledContractLogic(AppCancelledContract contract) : base(contract) { }

		protected override async Task<EmpowerJsonRpcResult> ProcessAsync(AppCancelledContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
			await actionCenter.AppCancelledAsync(contract.Id).ConfigureAwait(false);
			return EmpowerJsonRpcReturnCodes.GeneralSuccess;
		}
	}
}
