/*
 * Runs a headless client on behalf of the configurator: it reloads configuration, turns
 * StatusProvider state into status text and an error, and answers login and renewal actions
 * without a user. _lastError and _newConfigReceived are shared by the event handlers and the
 * status methods. A failed login waits on _timeout before resubmitting, and a reload or a network
 * address change cancels that wait early. Dispose unsubscribes every event handler.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Service
{
    public class ServiceUiHandler : ServiceConfigHandler, IDisposable
    {
        private readonly StatusProvider _statusProvider;
        private readonly IConfiguratorManager _configurationManager;
        private readonly IPlatformTools _platformTools;

        private string? _lastError;
        /// <summary>
        /// True from a reload until a setup result, a failed login or a suspend or resume while not
        /// idle; while it is true, GetError hides _lastError.
        /// </summary>
        private bool _newConfigReceived;

        private bool _stopRunning;
        /// <summary>
        /// Shared wait used between failed login attempts; Cancel ends a wait early and Reset
        /// readies it for the next one.
        /// </summary>
        private readonly BlockingTimeout _timeout = new(60000);

        public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configurationManager,
            IPlatformTools platformTools) : base(statusProvider)
        {
            _statusProvider = statusProvider;
            _configurationManager = configurationManager;
            _platformTools = platformTools;
            NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
            _statusProvider.OnPendingConsumerActionsUpdatedAsync += ConsumerActionsUpdatedAsync;
            _statusProvider.OnSuspendOrResume += HandleSuspendOrResume;
            _statusProvider.SetupLogic.OnInitializeSetupResult += HandleInitializeSetupResult;
        }

        public override bool Suspended => !_platformTools.ShouldIBeRunning;

        public void Dispose()
        {
            _stopRunning = true;
            NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
            _statusProvider.OnPendingConsumerActionsUpdatedAsync -= ConsumerActionsUpdatedAsync;
            _statusProvider.OnSuspendOrResume -= HandleSuspendOrResume;
            _statusProvider.SetupLogic.OnInitializeSetupResult -= HandleInitializeSetupResult;
            _timeout.Dispose();
        }

        public override Task ReloadAsync()
        {
            Log.Info("Reloading configuration.");
            // Clearing the error and setting the flag as part of the reload means status reads at
            // once as applying new config, with no old error.
            _configurationManager.ReloadConfiguration();
            _lastError = null;
            _newConfigReceived = true;
            _statusProvider.ProfilesControlledByAdminCollectives = [];
            _statusProvider.ClearProfiles();
            _statusProvider.SetupLogic.RetrieveSetupAsync();
            // Cancelling frees a login handler blocked in Timeout so it resubmits now, and Reset
            // lets the next wait block again.
            _timeout.Cancel();
            _timeout.Reset();
            return Task.CompletedTask;
        }

        protected override string GetConnectionStatus()
        {
            if (Suspended)
            {
                return "Suspended. Full Client is currently connected.";
            }
            var status = _statusProvider.ConnectionStatus;
            // Idle is split by _newConfigReceived. Connected states other than none or partial
            // show the provider's suspension text if it is suspended, and otherwise the enum name.
            return status switch
            {
                ConnectionStatus.Idle => _newConfigReceived ? "Applying new config" : "Waiting for configuration",
                ConnectionStatus.NoneConnected => "Connected to 0 gateways.",
                ConnectionStatus.PartiallyConnected => "Connected to some gateways but not all.",
                _ => _statusProvider.Suspended ? "Suspended on this network due to administrative policies" : status.ToString()
            };
        }

        public void RequestLogout()
        {
            // Logout is skipped while idle or already disconnecting, so a reload on an unconnected
            // client does nothing here.
            switch (_statusProvider.ConnectionStatus)
            {
                case ConnectionStatus.Idle:
                case ConnectionStatus.Disconnecting:
                    return;
            }
            _statusProvider.Logout(false);
        }

        protected override string? GetError()
        {
            return _newConfigReceived ? null : _lastError;
        }

        private void HandleInitializeSetupResult(string errorMessage)
        {
            _lastError = errorMessage;
            _newConfigReceived = false;
        }

        private async Task ConsumerActionsUpdatedAsync()
        {
            var actions = _statusProvider.GetPendingConsumerActions();
            if (actions == null || actions.Count == 0)
            {
                return;
            }

            // Only the first pending action is checked for login; renewal actions are then handled
            // wherever they sit in the list.
            if (actions.First() is ILoginAction loginAction)
            {
                await HandleLoginActionAsync(loginAction).ConfigureAwait(false);
            }

            foreach (var action in actions.Where(action => action is RenewCertificateAction or RenewCredentialsAction))
            {
                // A renewal action with an error is submitted again; one without an error logs the
                // session out.
                if (action.ErrorMessage.HasError())
                {
                    await action.SubmitAsync().ConfigureAwait(false);
                }
                else
                {
                    _statusProvider.Logout(false);
                }
            }
        }

        private void HandleSuspendOrResume()
        {
            // The error and the flag are reset only when the status is not Idle; the wait is
            // re-armed in every case.
            if (_statusProvider.ConnectionStatus != ConnectionStatus.Idle)
            {
                _lastError = null;
                _newConfigReceived = false;
            }
            _timeout.Reset();
        }

        private async Task HandleLoginActionAsync(ILoginAction loginAction)
        {
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Debug("Nothing to do");
                return;
            }
            _lastError = loginAction.ErrorMessage?.Message;
            try
            {
                // With no error, the action is answered from the configurator settings and nothing
                // more happens. An unsupported provider instead becomes the error and falls
                // through to the wait.
                if (_lastError is null)
                {
                    await loginAction.ServiceResponseAsync(_configurationManager).ConfigureAwait(false);
                    return;
                }
            }
            catch (ProviderNotSupportedException e)
            {
                Log.Warn(e.Message);
                _lastError = e.Message;
            }

            try
            {
                _newConfigReceived = false;
                // Blocks until the timeout elapses or a reload or network change cancels it.
                // Either way the action is then resubmitted with links, unless _stopRunning is set
                // when the wait is cancelled.
                _timeout.Timeout();
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Timeout was cancelled");
                if (_stopRunning)
                {
                    return;
                }
            }
            await loginAction.SubmitWithLinksAsync(true).ConfigureAwait(false);
        }

        private void HandleNetworkAddressChanged(object? sender, EventArgs eventArgs)
        {
            _timeout.Cancel();
            _timeout.Reset();
        }
    }
}
