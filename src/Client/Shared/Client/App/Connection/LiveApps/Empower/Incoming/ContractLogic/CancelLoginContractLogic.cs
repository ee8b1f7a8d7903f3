/*
 * Cancels the login flow only when the pending login action is an on-boarding OTP action, and
 * waits for that cancellation before returning success. Any other case gets the general error
 * result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
	public class CancelLoginContractLogic : EmpowerContractLogic<EmptyContract> {

		public CancelLoginContractLogic(EmptyContract contract) : base(contract) { }

		protected override async Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {

			// Any other login action type fails this pattern test, and so does a null login
			// action. Nothing is cancelled and the caller gets the general error with code -1.
			if (loginAction is not OnBoardingOtpAction onBoardingAction) {
				return EmpowerJsonRpcReturnCodes.GeneralError;
			}

			await onBoardingAction.CancelAsync().ConfigureAwait(false);

			return EmpowerJsonRpcReturnCodes.GeneralSuccess;
		}
	}
}
