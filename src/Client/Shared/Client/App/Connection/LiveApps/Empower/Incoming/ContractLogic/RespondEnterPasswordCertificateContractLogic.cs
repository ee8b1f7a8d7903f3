using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondEnterPasswordCertificateContractLogic : EmpowerDefaultUserActionContractLogic
    {
        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract)
            : base(contract)
        {
        }
        #endregion
    }
}
