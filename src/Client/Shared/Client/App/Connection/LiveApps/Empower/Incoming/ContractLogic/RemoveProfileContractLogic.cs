using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RemoveProfileContractLogic : EmpowerContractLogic<SetProfileContract>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RemoveProfileContractLogic(SetProfileContract contract)
            : base(contract)
        {
        }

        #endregion

        /// <inheritdoc />
        protected override async Task<EmpowerJsonRpcResult> ProcessAsync(SetProfileContract contract, ILoginAction? loginAction, StatusProvider? statusProvider, IActionCenterSession? actionCenter)
        {
            var profiles = statusProvider.SetupLogic.ListProfiles();
            var profile = profiles.FirstOrDefault(x => x.Id == contract.Profile);

            foreach (var currentProfile in profiles.Where(x => x.Equals(profile) || profile?.Grouping?.GroupId != null && profile.Grouping.GroupId.Equals(x.Grouping?.GroupId)))
            {
                statusProvider.ShouldAutoLogin = false;
                await statusProvider.SetupLogic.RemoveProfileAsync(currentProfile).ConfigureAwait(false);
            }

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
