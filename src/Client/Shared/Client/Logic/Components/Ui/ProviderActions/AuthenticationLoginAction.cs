/*
 * Defines the action objects the UI works with during login and password prompts.
 * CertificateLoginAction, CredentialsLoginAction and ExternalLoginAction share the remember-me and
 * auto-login flags of AuthenticationLoginAction and reach submission through LoginAction. The
 * certificate and credentials variants override ServiceResponseAsync so that a service-driven
 * response submits directly. The message and password-entry prompts derive from UserAction and
 * pass their id, message and group id to the base. Each prompt reports a fixed Type string that
 * identifies its kind.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Cryptography;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Adds remember-me, stored-credential and auto-login flags to LoginAction for actions that
    /// also implement IAuthenticationsAction.
    /// </summary>
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
    {
        public bool RememberMe { get; set; }
        public bool UseStoredCredentials { get; set; }

        public bool AutoLoginOngoing { get; set; }
    }

    public class CertificateLoginAction : AuthenticationLoginAction
    {
        public List<SecureCertificate> Certificates { get; set; }

        public SecureCertificate SelectedCertificate { get; set; }

        public bool UsePinCaching { get; set; }

        public SecureString Pin { get; set; }

        public bool ShowPinUi { get; set; }
        public bool CancelPinUi { get; set; }
        public bool CleanPin { get; set; }
        public bool Refresh { get; set; }

        /// <summary>
        /// Selects the certificate whose Id equals the given thumbprint. A null Certificates list
        /// or no match leaves SelectedCertificate null. CleanPin is raised whenever the selected Id
        /// changes, including to or from null, and is never cleared here. With A selected, choosing
        /// B sets it, while choosing A again leaves it as it was.
        /// </summary>
        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            var previousCertificateId = SelectedCertificate?.Id;
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
            if (previousCertificateId != SelectedCertificate?.Id)
            {
                CleanPin = true;
            }
        }

        /// <summary>
        /// Drops any held pin before flagging the PIN prompt as cancelled.
        /// </summary>
        public void SetCancelPin()
        {
            Pin = null;
            CancelPinUi = true;
        }

        /// <summary>
        /// A service response submits the action as it stands, with whatever certificate and pin
        /// were already set.
        /// </summary>
        public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            return SubmitAsync();
        }
    }

    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        public string Username { get; set; }
        public SecureBytes Password { get; set; }

        /// <summary>
        /// Fills the action from the configurator's stored credentials and submits. With no
        /// credentials, Username and Password become null and the submit still happens. RememberMe
        /// is forced on and UseStoredCredentials off, whatever they were before.
        /// </summary>
        public override async Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            var credentials = configurationManager.GetCredentials();
            Username = credentials?.Username;
            // Holds the result of Clone, not the SecurePassword object itself.
            Password = credentials?.SecurePassword?.Clone();
            RememberMe = true;
            UseStoredCredentials = false;
            await SubmitAsync();
        }
    }

    public class DisplayMessageAction : UserAction
    {

        public DisplayMessageAction(string id, string message, string groupId) : base(id, message, null, groupId) { }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public override string Type => "displayMessage";
    }

    public class EnterPasswordCertificateAction : UserAction
    {
        /// <summary>
        /// Prompt for a certificate password. CreateSignedDataFunction is kept as an unevaluated
        /// delegate, so the SignedData is only produced when it is invoked.
        /// </summary>
        public EnterPasswordCertificateAction(string id, string message, Shared.Client.Logic.Components.UserAction.Types.RemedyProperties remedyProperties,
            System.Func<SignedData> createSignedDataFunction, string groupId) : base(id, message, null, groupId)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public Shared.Client.Logic.Components.UserAction.Types.RemedyProperties RemedyProperties { get; }
        public System.Func<SignedData> CreateSignedDataFunction { get; }
        public override string Type => "enterPasswordCertificate";
    }

    public class EnterPasswordCertificatePinAction : UserAction
    {
        /// <summary>
        /// Like EnterPasswordCertificateAction, but the stored factory takes a string argument and
        /// Pin is a settable plain string.
        /// </summary>
        public EnterPasswordCertificatePinAction(string id, string message, Shared.Client.Logic.Components.UserAction.Types.RemedyProperties remedyProperties,
            System.Func<string, SignedData> createSignedDataFunction, string groupId) : base(id, message, null, groupId)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public Shared.Client.Logic.Components.UserAction.Types.RemedyProperties RemedyProperties { get; }
        public System.Func<string, SignedData> CreateSignedDataFunction { get; }
        public string Pin { get; set; }
        public override string Type => "enterPasswordCertificatePin";
    }

    public class EnterPasswordCredentialsAction : UserAction
    {
        public EnterPasswordCredentialsAction(string id, string message, Shared.Client.Logic.Components.UserAction.Types.RemedyProperties remedyProperties, string groupId)
            : base(id, message, null, groupId)
        {
            RemedyProperties = remedyProperties;
        }

        public Shared.Client.Logic.Components.UserAction.Types.RemedyProperties RemedyProperties { get; }
        public string Password { get; set; }

        /// <summary>
        /// Reports RemedyProperties and Message only; Password is not part of the text.
        /// </summary>
        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}";
        }

        public override string Type => "enterPasswordCredentials";

    }

    public class EnterPasswordExternalAction : UserAction
    {
        public EnterPasswordExternalAction(string id, string message, Shared.Client.Logic.Components.UserAction.Types.RemedyProperties remedyProperties, string name, string groupId)
            : base(id, message, null, groupId)
        {
            RemedyProperties = remedyProperties;
            Name = name;
        }

        public Shared.Client.Logic.Components.UserAction.Types.RemedyProperties RemedyProperties { get; }
        public string Name { get; }

        public override string Type => "enterPasswordExternal";

    }

    public class ExternalLoginAction : AuthenticationLoginAction
    {
        /// <summary>
        /// Whether the client has auto-initiated login
        /// </summary>
        public bool LoginInProgress { get; set; }

        /// <summary>
        /// Non-empty if auto-login is provided, always empty otherwise
        /// The username for auto-login
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Non-empty if auto-login is provided, always empty otherwise
        /// The identity provider to perform auto-login against
        /// </summary>
        public string Provider { get; set; }
        /// <summary>
        /// Whether this is a switch user action or not
        /// </summary>
        public bool SwitchUser { get; set; }

        public Guid? LiveAppInstance { get; set; }
    }
}
