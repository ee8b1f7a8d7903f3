/*
 * Entry point for incoming requests. It wraps a status provider and forwards logout, shutdown,
 * suspend, resume and portal-introduction calls to it. ContractResponseAsync runs a handler with
 * the current login action and turns any exception into the internal error. It then unwraps the
 * result: success yields the payload object, and an error result is thrown as its
 * RemoteInvocationException.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming {
	public class EmpowerIncomingContractLogic : IDisposable {
		private StatusProvider _statusProvider;

		/// <summary>
		/// Evaluated again on every access, so each request sees the first login action among the
		/// consumer actions pending at that moment.
		/// </summary>
		private ILoginAction LoginAction => _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();

		private AppSettings AppSettings => _statusProvider.AppSettings;

		public EmpowerIncomingContractLogic(StatusProvider statusProvider) => _statusProvider = statusProvider;

		public void Dispose() {
		}

		public void Logout() => _statusProvider.Logout(true);

		public void Shutdown() => _statusProvider.Shutdown();

		public async Task SuspendAsync() => await _statusProvider.SuspendAsync();

		public void Resume() => _statusProvider.Resume();

		public void PortalIntroductionShown() => _statusProvider.PortalIntroductionShown();

		public async Task<Object> ContractResponseAsync<TContract>(EmpowerContractLogic<TContract> contractLogic) {
			var result = await this.RunContractResponseAsync(contractLogic).ConfigureAwait(false);
			return result.GetResultObject();
		}

		private async Task<EmpowerJsonRpcResult> RunContractResponseAsync<TContract>(EmpowerContractLogic<TContract> contractLogic) {
			try {
				return await contractLogic.ProcessAsync(LoginAction, _statusProvider).ConfigureAwait(false);
			} catch (Exception e) {
				// Every exception is logged and replaced by the -2 internal error, so the
				// handler's own message never reaches the caller.
				Log.Error($"Error while handling empower requests. $'{e}'");
				return EmpowerJsonRpcReturnCodes.InternalError;
			}
		}
	}
}
