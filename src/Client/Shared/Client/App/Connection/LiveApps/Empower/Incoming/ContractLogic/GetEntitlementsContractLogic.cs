/*
 * Answers a request for entitlements by returning the session details handler's entitlement
 * contracts as the result object. Two expected exception types become error results that carry the
 * exception's message.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Threading.Tasks;
using Shared.Extensions;
using Shared.Client.Logic.Exceptions;
using System;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
	public class GetEntitlementsContractLogic : EmpowerContractLogic<EmptyContract> {

		public GetEntitlementsContractLogic(EmptyContract contract) : base(contract) { }

		protected override Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
			// Any other exception escapes this method. EmpowerIncomingContractLogic logs it and
			// returns the internal error -2.
			try {
				return Task.FromResult(EmpowerJsonRpcResult.CreateResult(statusProvider.SessionDetailsHandler.GetEntitlementsContracts()));
			} catch (ErrorMessageException e) {
				// Uses FunctionErrorReturnCode (-10), so the caller gets the exception's own text
				// instead of a fixed message.
				return Task.FromResult(EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message));
			} catch (InvalidOperationException e) {
				return Task.FromResult(EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message));
			}
		}
	}
}
