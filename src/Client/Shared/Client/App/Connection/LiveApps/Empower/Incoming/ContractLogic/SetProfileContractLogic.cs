/*
 * Switches to the profile named in the contract after turning auto-login off. An
 * InvalidOperationException is turned into an error reply.
 */
using System;
using System.Threading.Tasks;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract> {
    public SetProfileContractLogic(SetProfileContract contract) : base(contract) { }

    protected override Task<EmpowerJsonRpcResult> ProcessAsync(SetProfileContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
        try {
            // Cleared before the switch, so auto-login stays off even if SwitchProfile throws.
            statusProvider.ShouldAutoLogin = false;
            statusProvider.SwitchProfile(contract.Profile);
            return Task.FromResult(EmpowerJsonRpcReturnCodes.GeneralSuccess);
        } catch (InvalidOperationException e) {
            return Task.FromResult(EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message));
        }
    }
}
