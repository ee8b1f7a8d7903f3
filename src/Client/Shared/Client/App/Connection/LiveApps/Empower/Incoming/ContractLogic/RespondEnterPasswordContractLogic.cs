using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondEnterPasswordContractLogic : EmpowerUserActionContractLogic<RespondCredentialsContract, EnterPasswordCredentialsAction>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondEnterPasswordContractLogic(RespondCredentialsContract contract)
            : base(contract)
        {
        }
        #endregion

        /// <inheritdoc />
        protected override void SetActionData(RespondCredentialsContract contract, EnterPasswordCredentialsAction action)
        {
            action.Password = contract.Password;
        }
    }
}
