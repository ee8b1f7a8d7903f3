/*
 * Wraps a VpnDriverCommunication channel to the VPN driver and exposes its traffic as events plus
 * a small set of commands. The constructor subscribes to the communication events and mostly
 * forwards each one to a matching public event. Status and pause messages instead update the
 * Connected flag, the platform pause state and the cached site config. The cached config,
 * _synchronizedSiteConfig, lets SynchronizeSiteConfig skip sending a config it already sent.
 * Disconnects, resumes, failures and UnDeploy clear that cache, so the next synchronize sends the
 * config again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Vpn;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriver : IVpnDriver, IDisposable, IVpnDriverControlChannelCommunication
    {
        private readonly string _debugName;
        private readonly VpnDriverCommunication _communication;
        private readonly IPlatformTools _platformTools;
        /// <summary>
        /// Last config handed to Deploy or UnDeploy by SynchronizeSiteConfig; null forces the next
        /// call with a non-null config to send it.
        /// </summary>
        private SiteConfig _synchronizedSiteConfig;
        private bool _connected;

        /// <summary>
        /// Set true at the start of a SynchronizeSiteConfig and back to false only when its Deploy
        /// or UnDeploy returns normally, so it stays true after a failed attempt.
        /// </summary>
        public bool OutOfSync { get; private set; }

        /// <summary>
        /// If we're connected to the driver or not. Which is not the same as VPN connection status.
        /// The VPN can be disconnected, but this will still indicate that the connection to the Driver is active
        /// </summary>
        public bool Connected
        {
            get => _connected;
            // The setter raises OnConnectionChanged on every assignment, even when the value is
            // unchanged, so Close, UnDeploy and status messages each notify listeners.
            private set
            {
                _connected = value;
                OnConnectionChanged?.Invoke(_connected);
            }
        }

        public event ErrorDelegate OnError;

        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        public event ConnectionChangedDelegate OnConnectionChanged;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

        public string DriverName => "VPN Driver";

        public VpnDriver(ITextCommunicationFactory communicationFactory, IPlatformTools platformTools)
        {
            var communication = new VpnDriverCommunication(communicationFactory);

            _debugName = DriverName;
            _communication = communication;
            _platformTools = platformTools;

            _communication.OnError += NotifyOnCommunicationError();
            _communication.OnStatusChanged += OnCommunicationStatusChanged;
            _communication.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
            _communication.OnSendToMessageReceived += NotifyOnControlChannelMessageReceived;
            _communication.OnSendToErrorReceived += NotifyOnControlChannelErrorReceived;
            _communication.OnPauseOrResumeReceived += OnPauseOrResumeReceived;
            _communication.OnNetworkIdleStatusReceived += NotifyOnNetworkIdleStatusReceived;
        }

        public void Dispose()
        {
            Close();

            _communication.OnError -= NotifyOnCommunicationError();
            _communication.OnStatusChanged -= OnCommunicationStatusChanged;
            _communication.OnSiteStatusChanged -= NotifyOnSiteStatusChanged;
            _communication.OnSendToMessageReceived -= NotifyOnControlChannelMessageReceived;
            _communication.OnSendToErrorReceived -= NotifyOnControlChannelErrorReceived;
            _communication.OnPauseOrResumeReceived -= OnPauseOrResumeReceived;
            _communication.OnNetworkIdleStatusReceived -= NotifyOnNetworkIdleStatusReceived;
        }

        public void Close()
        {
            // Only an active channel is closed, so calling Close twice, or before Connect, does
            // nothing.
            if (Connected)
            {
                _communication.Close();
                Connected = false;
            }
        }

        public void UnDeploy()
        {
            // The driver is told to undeploy only if a config was synchronized; the cache and
            // Connected are cleared, and listeners notified, either way.
            if (_synchronizedSiteConfig != null)
            {
                _communication.UnDeploy();
            }

            _synchronizedSiteConfig = null;
            Connected = false;
        }

        public void Connect()
        {
            _communication.Connect();
            // Set only after Connect returns, so an exception from Connect leaves Connected
            // unchanged.
            Connected = true;
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            _communication.SetLogLevel(logLevel);
        }

        public void LogExtraInfo()
        {
            _communication.LogExtraInfo();
        }

        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            // Compared with ==, so passing the same config again sends nothing; once the cache has
            // been cleared, the same config is sent again.
            if (_synchronizedSiteConfig == siteConfig)
            {
                return;
            }

            // Stored before sending; the catch blocks reset it to null so a failed attempt is
            // repeated on the next call.
            _synchronizedSiteConfig = siteConfig;
            Log.Trace(LogExtensions.CreateCallerLog(_debugName, $"SiteConfig '{siteConfig}'."));
            OutOfSync = true;

            try
            {
                // A config with no sites undeploys instead of deploying an empty set: Sites.Count
                // 0 calls UnDeploy, while 3 calls Deploy.
                if (siteConfig.Sites.Count > 0)
                {
                    _communication.Deploy(siteConfig);
                }
                else
                {
                    _communication.UnDeploy();
                }
            }
            catch (RpcException)
            {
                // RPC failures clear the cache and propagate to the caller with OutOfSync still
                // true.
                _synchronizedSiteConfig = null;

                throw;
            }
            catch (OperationCanceledException e)
            {
                // A cancellation is logged, not thrown; OutOfSync stays true and the config is
                // sent again on the next call.
                _synchronizedSiteConfig = null;
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Synchronizing VPN failed. Reason '{e.Message}'."));
                return;
            }

            OutOfSync = false;
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            // Each gateway is disconnected separately; a cancellation for one is logged and the
            // loop moves on, while any other exception stops the remaining ones.
            foreach (var disconnectedSite in disconnectedSites)
            {
                try
                {
                    _communication.Disconnect(disconnectedSite);
                }
                catch (OperationCanceledException e)
                {
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Disconnecting VPN failed. Reason '{e.Message}'."));
                }
            }
        }

        /// <summary>
        /// Returns a new lambda that forwards communication errors to OnError.
        /// </summary>
        private ErrorDelegate NotifyOnCommunicationError()
        {
            return (code, message) =>
            {
                OnError?.Invoke(code, message);
            };
        }

        private void OnCommunicationStatusChanged(VpnDriverCommunicationStatus status)
        {
            // Any status change clears the platform pause, including statuses the switch does not
            // handle.
            _platformTools.Pause = false;

            switch (status)
            {
                case VpnDriverCommunicationStatus.Disconnected:
                    // Clearing the cache makes the next SynchronizeSiteConfig send its config even
                    // if it is the same one.
                    _synchronizedSiteConfig = null;
                    Connected = false;
                    break;
                case VpnDriverCommunicationStatus.Connected:
                    Connected = true;
                    break;
            }
        }

        private void OnPauseOrResumeReceived(bool pause)
        {
            _platformTools.Pause = pause;
            // On resume the cache is cleared, so the next SynchronizeSiteConfig sends its config
            // again.
            if (!pause)
            {
                _synchronizedSiteConfig = null;
            }
        }

        private void NotifyOnNetworkIdleStatusReceived(uint secondsIdle)
        {
            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void NotifyOnSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            // Statuses may be null; the log call and the forward both run before the null check.
            Log.Debug(sites.Statuses?.ToArrayString());
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
            if (sites.Statuses == null) return;
            // Every site reported as Disconnected is also raised through
            // OnControlChannelErrorReceived with its site id.
            foreach (var sitesStatus in sites.Statuses.Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
            {
                OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
            }
        }

        private void NotifyOnControlChannelMessageReceived(string siteId, object message)
        {
            OnControlChannelMessageReceived?.Invoke(siteId, message);
        }

        private void NotifyOnControlChannelErrorReceived(string siteId)
        {
            OnControlChannelErrorReceived?.Invoke(siteId);
        }

        public void SendControlChannelMessage(Contracts.VpnDriverControlChannelMessageContract contract)
        {
            // Messages arriving on this channel surface through OnControlChannelMessageReceived.
            _communication.SendToMessage(contract);
        }
    }
}
