using System;
using System.Text;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginCredentialsContractLogic : EmpowerLoginActionContractLogic<LoginCredentialsContract, CredentialsLoginAction>
    {
        private readonly string _cryptoKey;

        //------------------------------------------------------------
        #region ***** Constructors *****
        //--------------------------------------------------------

        public LoginCredentialsContractLogic(LoginCredentialsContract contract, string? cryptoKey = null)
            : base(contract)
        {
            _cryptoKey = cryptoKey;
        }

        #endregion

        /// <inheritdoc />
        protected override Task SetLoginActionDataAsync(CredentialsLoginAction action, LoginCredentialsContract contract)
        {
            action.Username = contract.Username;
            var decryptedPassword = GetPassword(contract.Password);
            action.Password = decryptedPassword == null ? null : new SecureBytes(Encoding.UTF8.GetBytes(decryptedPassword));
            action.RememberMe = contract.RememberMe;
            action.UseStoredCredentials = contract.UseStoredCredentials;
            return Task.CompletedTask;
        }

        private string? GetPassword(string password)
        {
            if (_cryptoKey == null)
            {
                return password;
            }

            try
            {
                return Crypto.DecryptUsingKey(password, _cryptoKey);
            }
            catch (Exception)
            {
                return password;
            }
        }
    }
}
