/*
 * Base for the request handlers. The deserialized contract is stored at construction. The public
 * ProcessAsync passes it, together with the provider's action center, to the subclass's protected
 * overload.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming {
	public abstract class EmpowerContractLogic<TContract> {
		private readonly TContract _contract;

		protected EmpowerContractLogic(TContract contract) {
			_contract = contract;
		}

		protected abstract Task<EmpowerJsonRpcResult> ProcessAsync(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter);

		/// <summary>
		/// The action center is read from the status provider on each call rather than kept in a
		/// field.
		/// </summary>
		public Task<EmpowerJsonRpcResult> ProcessAsync(ILoginAction loginAction, StatusProvider statusProvider)
			=> ProcessAsync(_contract, loginAction, statusProvider, statusProvider.ActionCenter);
	}
}
