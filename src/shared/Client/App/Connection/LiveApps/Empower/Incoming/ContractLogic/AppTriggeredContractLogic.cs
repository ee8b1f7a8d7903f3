/*
 * Tells the action center synchronously that the app with the contract id was triggered, then
 * returns success.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
	public class AppTriggeredContractLogic : EmpowerContractLogic<AppTriggeredContract> {

		public AppTriggeredContractLogic(AppTriggeredContract contract) : base(contract) { }

		protected override Task<EmpowerJsonRpcResult> ProcessAsync(AppTriggeredContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
			actionCenter.AppTriggered(contract.Id);
			// Nothing is awaited, so the success result is returned as an already completed task.
			return Task.FromResult<EmpowerJsonRpcResult>(EmpowerJsonRpcReturnCodes.GeneralSuccess);
		}
	}
}
