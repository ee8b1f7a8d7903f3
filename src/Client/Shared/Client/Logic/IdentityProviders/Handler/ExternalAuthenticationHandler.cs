using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Client.Types;
using Shared.Communication.Rest.Server.Factory;
using Shared.Debug;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Bridges external (browser) authentication to the UI and back: links are handed to the UI through the
    /// <see cref="StatusProvider"/> (notification "samlLink"); the IdP posts the SAML response to the local listener
    /// http://127.0.0.1:<see cref="SamlPort"/>/saml, which passes it on to the waiting handler.
    /// </summary>
    public class ExternalAuthenticationHandler : IDisposable
    {
        public const int SamlPort = 29001;

        private readonly object _lock = new();
        private HttpServer _samlServer;
        private SamlService _samlService;
        private Func<SamlTokenContract, Task> _samlTokenReceivedAsync;

        public StatusProvider StatusProvider { get; set; }

        /// <summary>
        /// Asks the UI to open <paramref name="url"/> in the browser.
        /// </summary>
        public void OpenLink(string url, Guid? liveAppInstance)
        {
            var actionCenter = StatusProvider?.ActionCenter;
            if (actionCenter == null)
            {
                Log.Warn("No UI session to open the external authentication link.");
                return;
            }

            actionCenter.SendSamlLink(url, liveAppInstance);
        }

        /// <summary>
        /// Makes <paramref name="onSamlTokenReceivedAsync"/> the receiver of the next SAML responses (one waiting handler at a time).
        /// </summary>
        public void WaitForSamlToken(Func<SamlTokenContract, Task> onSamlTokenReceivedAsync)
        {
            lock (_lock)
            {
                _samlTokenReceivedAsync = onSamlTokenReceivedAsync;
                if (_samlServer != null)
                {
                    return;
                }

                _samlService = new SamlService(StatusProvider?.AppSettings.AutoSaml ?? false);
                _samlService.OnSamlTokenReceivedAsync += HandleSamlTokenReceivedAsync;
                _samlServer = RestServerFactory.CreateWwwFormRestServer(SamlPort, _samlService);
                Log.Info($"Listening for SAML responses on port {SamlPort}.");
            }
        }

        public void StopWaitingForSamlToken(Func<SamlTokenContract, Task> onSamlTokenReceivedAsync)
        {
            lock (_lock)
            {
                if (_samlTokenReceivedAsync == onSamlTokenReceivedAsync)
                {
                    _samlTokenReceivedAsync = null;
                }
            }
        }

        private Task HandleSamlTokenReceivedAsync(SamlTokenContract contract)
        {
            Func<SamlTokenContract, Task> receiver;
            lock (_lock)
            {
                receiver = _samlTokenReceivedAsync;
                _samlTokenReceivedAsync = null;
            }

            if (receiver == null)
            {
                Log.Warn("Received a SAML response while no login is waiting for one.");
                return Task.CompletedTask;
            }

            return receiver(contract);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_samlService != null)
                {
                    _samlService.OnSamlTokenReceivedAsync -= HandleSamlTokenReceivedAsync;
                }

                _samlServer?.Dispose();
                _samlServer = null;
                _samlService = null;
                _samlTokenReceivedAsync = null;
            }
        }
    }
}
