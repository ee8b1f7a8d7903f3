using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondMessageContractLogic : EmpowerDefaultUserActionContractLogic
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondMessageContractLogic(RespondGenericContract contract)
            : base(contract)
        {
        }
        #endregion
    }
}
