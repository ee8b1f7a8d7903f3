using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondEnterPasswordExternalContractLogic : EmpowerDefaultUserActionContractLogic
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondEnterPasswordExternalContractLogic(RespondGenericContract contract)
            : base(contract)
        {
        }
        #endregion
    }
}
