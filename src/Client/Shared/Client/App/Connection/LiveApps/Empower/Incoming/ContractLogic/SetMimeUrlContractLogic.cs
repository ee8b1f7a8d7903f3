/*
 * Creates a new profile from a URL contract and returns that profile in outgoing contract form.
 * Known errors become JSON-RPC errors carrying the exception message.
 */
using System;
using System.Threading.Tasks;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetMimeUrlContractLogic : EmpowerContractLogic<UrlContract> {
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract) { }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(UrlContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
        try {
            // The auto-login flag is set before the profile is created, so it stays changed even
            // when creation fails.
            statusProvider.ShouldAutoLogin = contract.AutoLogin;
            var profile = await statusProvider.SetupLogic.CreateNewProfileAsync(contract.Url).ConfigureAwait(false);
            // On success the result carries the created profile converted into its outgoing
            // contract, not a plain true.
            return EmpowerJsonRpcResult.CreateResult(profile.CreateOutgoingContract());
        } catch (ErrorMessageException e) {
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
        } catch (InvalidOperationException e) {
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
        }
    }
}
