using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginSamlContractLogic : EmpowerLoginActionContractLogic<LoginSamlContract, ExternalLoginAction>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public LoginSamlContractLogic(LoginSamlContract contract)
            : base(contract)
        {
        }

        #endregion

        /// <inheritdoc />
        protected override Task SetLoginActionDataAsync(ExternalLoginAction action, LoginSamlContract contract)
        {
            action.SwitchUser = contract.SwitchUser;
            action.LiveAppInstance = contract.LiveAppInstance;
            return Task.CompletedTask;
        }
    }
}
