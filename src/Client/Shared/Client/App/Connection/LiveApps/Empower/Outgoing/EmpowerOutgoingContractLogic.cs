using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing
{
    /// <summary>
    /// Pushes the state exposed by <see cref="StatusProvider"/> to one connected UI: "setModel" on every
    /// signalled change, plus stored settings, web links and SAML links meant for this UI.
    /// </summary>
    public class EmpowerOutgoingContractLogic : IDisposable
    {
        private readonly StatusProvider _statusProvider;
        private readonly EmpowerContractSender _sender;
        private readonly Guid _connectionId;

        public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender empowerContractSender,
            Guid connectionId)
        {
            _statusProvider = statusProvider;
            _sender = empowerContractSender;
            _connectionId = connectionId;

            _statusProvider.OnSendCurrentState += SendSetModel;
            _statusProvider.OnSendStoredSettings += SendStoredSettings;
            _statusProvider.OnSendWeblink += SendWeblink;
            _statusProvider.OnSendSamlLink += SendSamlLink;
        }

        public void Dispose()
        {
            _statusProvider.OnSendCurrentState -= SendSetModel;
            _statusProvider.OnSendStoredSettings -= SendStoredSettings;
            _statusProvider.OnSendWeblink -= SendWeblink;
            _statusProvider.OnSendSamlLink -= SendSamlLink;
        }

        private void SendSetModel()
        {
            SetModelContract contract;
            try
            {
                contract = CreateSetModel();
            }
            catch (Exception e)
            {
                Log.Error($"Failed to create the UI model: {e.Message}");
                return;
            }

            _sender.SendSetModel(contract);
        }

        private void SendStoredSettings(string blob)
        {
            _sender.SendStoredSettings(new StoredSettingsContract { StoredSettingsBlob = blob });
        }

        private void SendWeblink(string url)
        {
            _sender.SendWeblink(new WeblinkContract { Url = url });
        }

        private void SendSamlLink(string url, Guid? instance)
        {
            // A link started by another UI is not for this one.
            if (instance != null && instance != _connectionId)
            {
                return;
            }

            _sender.SendSamlLink(new WeblinkContract { Url = url });
        }

        private SetModelContract CreateSetModel()
        {
            var appSettings = _statusProvider.AppSettings;
            var setup = appSettings.Setup;
            var actions = _statusProvider.GetPendingConsumerActions();
            var connectionStatus = _statusProvider.ConnectionStatus;

            return new SetModelContract
            {
                View = GetView(connectionStatus, setup),
                Suspended = _statusProvider.Suspended,
                LoginAction = CreateLoginAction(actions.FindFirstLoginAction()),
                UserActions = actions.GetUserActions().Select(CreateUserAction).ToList(),
                AppShortcuts = _statusProvider.AppShortcutStore.GetShortcuts().ToList(),
                SessionDetails = _statusProvider.SessionDetailsHandler?.SessionDetails,
                Sites = _statusProvider.SessionDetailsHandler?.Sites ?? new List<Site>(),
                ClientSettings = UiControllerSettingsContract.FromControllerSettings(_statusProvider.ClientSettings),
                HelpUrl = _statusProvider.HelpUrl,
                ClientType = appSettings.ClientType,
                IsMultiUser = appSettings.IsMultiUser,
                AutoStart = appSettings.AutoStart,
                AutoSaml = appSettings.AutoSaml,
                PinCaching = appSettings.PinCaching,
                NoIntroMessage = appSettings.NoIntroMessage,
                HasPendingVersionUpdate = _statusProvider.HasPendingVersionUpdate,
                IsClientUpdating = appSettings.UpdateClientData.IsClientUpdating,
                IsDownloadingUpdate = appSettings.UpdateClientData.IsDownloading,
                UpdateErrorMessage = appSettings.UpdateClientData.HasError ? appSettings.UpdateClientData.ErrorMessage : null,
                UpdateLink = appSettings.UpdateClientData.UpdateLink,
                ProfileSwitching = appSettings.LastProfileSwitch?.SwitchingStatus == ProfileSwitching.Switching,
                ProfileSelectionOngoing = _statusProvider.ProfileSelectionOngoing,
                IsSessionFallback = _statusProvider.IsSessionFallback(),
                UserApproval = setup.UserApproval,
                SetupCreated = setup.Created,
                SetupIsLoading = setup.SetupIsLoading,
                SetupErrorMessage = setup.ErrorMessage,
                Profiles = setup.ProfileContracts?.ToList() ?? new List<ProfileMetaDataContract>(),
                SelectedProfile = setup.SelectedProfile?.Id
            };
        }

        private static ModelViewType GetView(ConnectionStatus connectionStatus, Logic.Components.Setup.Setup setup)
        {
            if (!setup.Created || setup.SetupIsLoading)
            {
                return ModelViewType.Setup;
            }

            return connectionStatus switch
            {
                ConnectionStatus.Connecting => ModelViewType.Connecting,
                ConnectionStatus.Connected => ModelViewType.Connected,
                ConnectionStatus.PartiallyConnected => ModelViewType.PartiallyConnected,
                ConnectionStatus.NoneConnected => ModelViewType.NoneConnected,
                ConnectionStatus.Disconnecting => ModelViewType.Disconnecting,
                _ => connectionStatus.IsConnected() ? ModelViewType.Connected : ModelViewType.Login
            };
        }

        private static LoginActionContract CreateLoginAction(ILoginAction loginAction)
        {
            if (loginAction == null)
            {
                return null;
            }

            var contract = new LoginActionContract
            {
                Authenticating = loginAction.Authenticating,
                ErrorMessage = loginAction.ErrorMessage?.Message
            };

            if (loginAction is AuthenticationLoginAction authenticationLoginAction)
            {
                contract.AutoLoginOngoing = authenticationLoginAction.AutoLoginOngoing;
                contract.RememberMe = authenticationLoginAction.RememberMe;
            }

            switch (loginAction)
            {
                case CredentialsLoginAction credentials:
                    contract.Type = "credentials";
                    contract.Username = credentials.Username;
                    break;
                case CertificateLoginAction certificate:
                    contract.Type = "certificate";
                    contract.Certificates = certificate.Certificates?
                        .Select(cert => new CertificateContract { Id = cert.Id, Name = cert.Name }).ToList();
                    contract.SelectedCertificate = certificate.SelectedCertificate?.Id;
                    contract.ShowPinUi = certificate.ShowPinUi;
                    break;
                case ExternalLoginAction external:
                    contract.Type = "external";
                    contract.Username = external.Username;
                    contract.Provider = external.Provider;
                    contract.LoginInProgress = external.LoginInProgress;
                    break;
                case OnBoardingOtpAction onBoardingOtp:
                    contract.Type = "onBoardingOtp";
                    contract.Otp = new OtpContract
                    {
                        InputType = onBoardingOtp.InputType,
                        Secret = onBoardingOtp.Secret,
                        Barcode = onBoardingOtp.Barcode,
                        OtpUrl = onBoardingOtp.OtpAuthUrl,
                        Push = onBoardingOtp.Push,
                        Fido2 = onBoardingOtp.FIDO2,
                        Fido2PinRequired = onBoardingOtp.FIDO2PinRequired,
                        ExtraErrorMessage = onBoardingOtp.ExtraErrorMessage?.Message
                    };
                    break;
                default:
                    contract.Type = loginAction.GetType().Name;
                    break;
            }

            return contract;
        }

        private static UserActionContract CreateUserAction(IUserAction userAction)
        {
            var contract = new UserActionContract
            {
                Id = userAction.Id,
                Type = userAction.Type,
                Message = userAction.Message,
                Source = userAction.Source,
                GroupIds = userAction.GroupIds?.ToList() ?? new List<string>(),
                Processing = userAction.Processing,
                Initializing = userAction.Initializing,
                ShowSuccessfulCheck = userAction.ShowSuccessfulCheck,
                ShowFullscreen = userAction.ShowFullscreen,
                NotSupported = userAction.NotSupported,
                Dismissable = userAction.Dismissable,
                Prioritized = userAction.Prioritized,
                ErrorMessage = userAction.ErrorMessage?.Message
            };

            if (userAction is OtpAction otp)
            {
                contract.Otp = new OtpContract
                {
                    InputType = otp.InputType,
                    Secret = otp.Secret,
                    Barcode = otp.Barcode,
                    OtpUrl = otp.OtpUrl,
                    Push = otp.IsPush,
                    Fido2 = otp.IsFido2,
                    Fido2PinRequired = otp.Fido2PinRequired,
                    Timeout = otp.Timeout,
                    ExtraErrorMessage = otp.ExtraErrorMessage?.Message
                };
            }

            return contract;
        }
    }
}
