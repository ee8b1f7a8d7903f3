/*
 * Runs a login request against the pending login action, which must have the handler's login
 * action type. The subclass then copies the contract data onto the action, its error message is
 * cleared, and the action is submitted. The result is success unless the type check fails.
 */
using Shared.Debug;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming {
	/// <summary>
	/// Contract logic for the <see cref="LoginContract"/>
	/// validates it against the <typeparamref name="TLoginActionType"/>
	/// and starts login if everything checks out.
	/// </summary>
	public abstract class EmpowerLoginActionContractLogic<TContract, TLoginActionType> : EmpowerContractLogic<TContract>
		where TContract : LoginContract
		where TLoginActionType : ILoginAction {

		protected EmpowerLoginActionContractLogic(TContract contract) : base(contract) {
		}

		protected abstract Task SetLoginActionDataAsync(TLoginActionType action, TContract contract);

		protected override async Task<EmpowerJsonRpcResult> ProcessAsync(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
			// A login action of another type, or a null one, is logged as a warning and answered
			// with LoginStateInvalid (-101). No action is touched in that case.
			if (loginAction is not TLoginActionType typedLoginAction) {
				Log.Warn($"Invalid state - unable to login with on view '{loginAction}'");
				return EmpowerJsonRpcReturnCodes.LoginStateInvalid;
			}
			// The data is awaited into the action before submission so that the submit uses the
			// new values.
			await SetLoginActionDataAsync(typedLoginAction, contract).ConfigureAwait(false);
			typedLoginAction.RemoveErrorMessage();
			await typedLoginAction.SubmitAsync().ConfigureAwait(false);
			return EmpowerJsonRpcReturnCodes.GeneralSuccess;
		}
	}
}
