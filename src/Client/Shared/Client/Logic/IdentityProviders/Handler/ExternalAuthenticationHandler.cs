using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Client.Types;
using Shared.Communication.Rest.Server.Factory;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Bridges external (browser) authentication to the UI and back: links are handed to the UI through the
    /// <see cref="StatusProvider"/> (notification "samlLink"); the IdP posts the SAML response to the local listener
    /// http://127.0.0.1:<see cref="Port"/>/saml, which passes it on to the waiting handler. The OIDC IdP sends the
    /// browser back to the same listener, GET <see cref="OidcRedirectUri"/>?code=..&amp;state=..
    /// </summary>
    public class ExternalAuthenticationHandler : IDisposable
    {
        public const int SamlPort = 29001;

        private readonly object _lock = new();
        private HttpServer _samlServer;
        private SamlService _samlService;
        private OidcService _oidcService;
        private Func<SamlTokenContract, Task> _samlTokenReceivedAsync;
        private Func<NameValueCollection, Task> _oidcResponseReceivedAsync;

        public StatusProvider StatusProvider { get; set; }

        /// <summary>The loopback port of the local listener (the program's --saml-port).</summary>
        public int Port { get; set; } = SamlPort;

        public string OidcRedirectUri => $"http://127.0.0.1:{Port}/oidc";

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
                StartListening();
            }
        }

        /// <summary>
        /// Makes <paramref name="onOidcResponseReceivedAsync"/> the receiver of the next OIDC redirect (one waiting handler at a time).
        /// </summary>
        public void WaitForOidcResponse(Func<NameValueCollection, Task> onOidcResponseReceivedAsync)
        {
            lock (_lock)
            {
                _oidcResponseReceivedAsync = onOidcResponseReceivedAsync;
                StartListening();
            }
        }

        public void StopWaitingForOidcResponse(Func<NameValueCollection, Task> onOidcResponseReceivedAsync)
        {
            lock (_lock)
            {
                if (_oidcResponseReceivedAsync == onOidcResponseReceivedAsync)
                {
                    _oidcResponseReceivedAsync = null;
                }
            }
        }

        private void StartListening()
        {
            if (_samlServer != null)
            {
                return;
            }

            var autoSaml = StatusProvider?.AppSettings.AutoSaml ?? false;
            _samlService = new SamlService(autoSaml);
            _samlService.OnSamlTokenReceivedAsync += HandleSamlTokenReceivedAsync;
            _oidcService = new OidcService(autoSaml);
            _oidcService.OnOidcResponseReceivedAsync += HandleOidcResponseReceivedAsync;
            _samlServer = RestServerFactory.CreateWwwFormRestServer(Port, new ListenerService(_samlService, _oidcService));
            Log.Info($"Listening for SAML and OIDC responses on port {Port}.");
        }

        private Task HandleOidcResponseReceivedAsync(NameValueCollection parameters)
        {
            Func<NameValueCollection, Task> receiver;
            lock (_lock)
            {
                receiver = _oidcResponseReceivedAsync;
            }

            if (receiver == null)
            {
                Log.Warn("Received an OIDC response while no login is waiting for one.");
                return Task.CompletedTask;
            }

            return receiver(parameters);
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
                    _oidcService.OnOidcResponseReceivedAsync -= HandleOidcResponseReceivedAsync;
                }

                _samlServer?.Dispose();
                _samlServer = null;
                _samlService = null;
                _samlTokenReceivedAsync = null;
                _oidcService = null;
                _oidcResponseReceivedAsync = null;
            }
        }

        /// <summary>The one listener's routes: /saml to the SAML service, /oidc to the OIDC service.</summary>
        private sealed class ListenerService(params IRestServerService[] services) : IRestServerService
        {
            public bool PathIsAllowed(HttpUri path) => services.Any(service => service.PathIsAllowed(path));

            public Task<object> Execute(string methodName, HttpRequest request) =>
                services.First(service => service.PathIsAllowed(request.Path)).Execute(methodName, request);
        }
    }
}
