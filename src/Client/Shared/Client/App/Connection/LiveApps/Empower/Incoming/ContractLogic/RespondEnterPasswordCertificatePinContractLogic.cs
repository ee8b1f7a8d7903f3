using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondEnterPasswordCertificatePinContractLogic : EmpowerUserActionContractLogic<RespondCertificatePinContract, EnterPasswordCertificatePinAction>
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract)
            : base(contract)
        {
        }
        #endregion

        /// <inheritdoc />
        protected override void SetActionData(RespondCertificatePinContract contract, EnterPasswordCertificatePinAction action)
        {
            action.Pin = contract.Pin;
        }
    }
}
