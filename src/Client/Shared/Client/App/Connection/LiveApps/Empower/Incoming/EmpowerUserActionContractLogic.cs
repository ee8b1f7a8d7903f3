/*
 * Handles payloads that answer a pending user action. The contract's id is looked up through the
 * status provider, and the action found must match the handler's action type. The subclass then
 * copies the contract data onto the action, its error message is cleared, and the action is
 * submitted. EmpowerDefaultUserActionContractLogic holds the shared id lookup and a variant that
 * copies no data.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming {
	/// <summary>
	/// Contract logic for the <see cref="UserActionContract"/>
	/// validates it against the <typeparamref name="TActionType"/>
	/// and sets the user action's appropriate values if everything checks out.
	/// </summary>
	public abstract class EmpowerUserActionContractLogic<TContract, TActionType> : EmpowerContractLogic<TContract>
		where TContract : UserActionContract
		where TActionType : IUserAction {

		protected EmpowerUserActionContractLogic(TContract contract) : base(contract) {
		}

		protected abstract void SetActionData(TContract contract, TActionType action);

		/// <summary>
		/// Returns false with -2001 from the lookup when the id is unknown. It returns false with
		/// the general error -1 when the action has another type. On success, the out result keeps
		/// the success value set by the lookup.
		/// </summary>
		private static Boolean ValidateUserAction(String id, StatusProvider statusProvider, out TActionType? validatedAction, out EmpowerJsonRpcResult jsonRpcResult) {
			validatedAction = default;
			if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(id, statusProvider, out var action, out jsonRpcResult)) {
				return false;
			}
			if (action is not TActionType typedAction) {
				jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralError;
				return false;
			}
			validatedAction = typedAction;
			return true;
		}

		protected override async Task<EmpowerJsonRpcResult> ProcessAsync(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
			if (!ValidateUserAction(contract.Id, statusProvider, out var validatedAction, out var jsonRpcResult)) {
				return jsonRpcResult;
			}
			// Data is applied before RemoveErrorMessage and SubmitAsync so that the submission
			// uses the caller's values. The null-forgiving operator relies on the true return
			// checked above.
			SetActionData(contract, validatedAction!);
			validatedAction!.RemoveErrorMessage();
			await validatedAction.SubmitAsync().ConfigureAwait(false);
			// On this path jsonRpcResult is always GeneralSuccess, as set by
			// ValidateUserActionBase.
			return jsonRpcResult;
		}
	}

	/// <summary>
	/// Its constructor is protected, so only derived types create instances. The static
	/// ValidateUserActionBase can be called without one.
	/// </summary>
	public class EmpowerDefaultUserActionContractLogic : EmpowerUserActionContractLogic<RespondGenericContract, IUserAction> {

		protected EmpowerDefaultUserActionContractLogic(RespondGenericContract contract) : base(contract) {
		}

		protected override void SetActionData(RespondGenericContract contract, IUserAction action) { }

		public static Boolean ValidateUserActionBase(String id, StatusProvider statusProvider, out IUserAction? validatedAction, out EmpowerJsonRpcResult jsonRpcResult) {
			jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralSuccess;
			validatedAction = null;
			var action = statusProvider.GetUserActionFromId(id);
			if (action == null) {
				jsonRpcResult = EmpowerJsonRpcReturnCodes.UaRequestNotFoundError;
				return false;
			}
			validatedAction = action;
			return true;
		}
	}
}
