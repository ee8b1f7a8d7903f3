using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondRenewExternalContractLogic : EmpowerDefaultUserActionContractLogic
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondRenewExternalContractLogic(RespondGenericContract contract)
            : base(contract)
        {
        }
        #endregion
    }
}
