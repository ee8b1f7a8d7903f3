/*
 * Accepts the pending user approval through the setup logic and then replies with GeneralSuccess.
 */
using System.Threading.Tasks;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract> {
    public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract) { }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(VerifyUserApprovalContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
        // Completes before the reply is built, so success is reported only after acceptance
        // finishes; an exception propagates instead of becoming an error result.
        await statusProvider.SetupLogic.AcceptUserApprovalAsync().ConfigureAwait(false);

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
