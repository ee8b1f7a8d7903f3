using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondRenewCertificateContractLogic : EmpowerDefaultUserActionContractLogic
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondRenewCertificateContractLogic(RespondGenericContract contract)
            : base(contract)
        {
        }
        #endregion
    }
}
