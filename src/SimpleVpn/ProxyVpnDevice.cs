/*
 * Runs a native proxy engine on a background thread and connects it to VPN sites described by a
 * JSON deployment. The constructor creates the native handle, sets listen hosts, port ranges and
 * callbacks, and seeds it from the OS proxy settings before starting the run loop. Deploy parses
 * the deployment and calls Redeploy, which builds a VpnProxySite per site and connects each on its
 * own thread through ReconnectSite and ConnectSite. Connected sites are registered as gateways
 * with their routes and kept in _vpnProxySites by name, after which Redeploy sets up DNS and PAC
 * handling. Native callbacks bring control packets, close events, log lines and PAC URL changes
 * back through GCHandles, while Logout and Restart tear sites down under the _redeploying flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Shared.Utility.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;
using System.Runtime.InteropServices;

namespace Shared.Proxy
{
    /// <summary>
    /// Holds one native proxy handle for its whole life; sites, statuses and deployment inputs are
    /// replaced on each deploy, while the handle and run thread stay the same.
    /// </summary>
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Raised with the whole Sites object plus the current IPv4 and IPv6 whenever a status is
        /// updated or all sites are marked down; it is invoked while the _sites lock is held, so
        /// handlers run inside that lock.
        /// </summary>
        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

        /// <summary>
        /// Raised by SendTo with the site name and the reply already parsed into a JsonNode.
        /// </summary>
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

        /// <summary>
        /// Raised by SendToServer with the contract's SiteId when the site reports it could not
        /// send.
        /// </summary>
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// The delegates live in static readonly fields so they stay reachable for as long as the
        /// type is loaded, while native code holds function pointers to them.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = new(VpnProxySiteHandlerControlPacket);
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = new(VpnProxySiteClose);

        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = new(ProxyLog);
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = new(ProxyError);

        /// <summary>
        /// Native handle from sdp_proxy_new; every wrapper call takes it, and the route helpers do
        /// nothing when it is zero.
        /// </summary>
        private readonly nint _proxyPtr;
        private readonly Thread _sdpProxyThread;
        /// <summary>
        /// Static, so it is shared with the static PAC callback; constructing a second instance
        /// replaces it and the captured OS config for all instances.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig;
        /// <summary>
        /// OS proxy settings captured at construction; Logout writes them back unless the
        /// deployment asks to keep its PAC URL.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig = null;
        private readonly Sites _sites = new();
        /// <summary>
        /// Keyed by site name and filled only after a site has connected and been added as a
        /// gateway; cleared on redeploy and logout, and accessed under a lock on itself.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();
        private VpnDeployment _vpnDeployment;
        /// <summary>
        /// The raw deployment JSON, certificate and CA of the last accepted Deploy; Deploy compares
        /// them to skip identical input, and ConnectSite reads _p12 and _ca on every attempt.
        /// </summary>
        private string _jsonDeployment;
        private string _p12;
        private string _ca;
        private string _ip4;
        private string _ip6;
        private readonly object _redeployLock = new();
        /// <summary>
        /// Guarded by _redeployLock; Restart refuses to start while it is set, and
        /// VpnProxySiteClose reads it through IsRedeploying so sites closed during a deploy are not
        /// reconnected.
        /// </summary>
        private bool _redeploying;
        /// <summary>
        /// PAC script of the OS settings at construction, handed to the native engine once.
        /// </summary>
        private readonly string _currentPacScript = string.Empty;
        /// <summary>
        /// Last PAC script from a deployment policy sent to the engine; kept so an unchanged script
        /// is not resent.
        /// </summary>
        private string _enforcePacScript = string.Empty;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = new(ProxyPacUpdated);
        /// <summary>
        /// Last PAC URL reported by the native engine, replayed at the end of Redeploy.
        /// </summary>
        private static string _currentPacUrl = string.Empty;
        /// <summary>
        /// True while Redeploy connects sites and configures DNS; during that time ProxyPacUpdated
        /// only records the URL and leaves the OS settings alone.
        /// </summary>
        private static bool _proxyPacUpdateDisabled = false;
        /// <summary>
        /// Set by SdpProxyLoop while the native run call is active; the finalizer only stops and
        /// frees the engine when it is true.
        /// </summary>
        private bool _proxyRunning = false;
        /// <summary>
        /// Cleared by Logout; it makes ReconnectSite return at once and ends the retry loop in
        /// ConnectSite.
        /// </summary>
        private bool _keepConnecting = true;
        /// <summary>
        /// Number of connection threads still running, changed only through Interlocked; Redeploy
        /// waits on it.
        /// </summary>
        private int _connectingSites;

        private const string _debugName = "VPN Proxy Device";
        private const string _dnsPolicyFallbackServer = "169.254.254.169";

        /// <summary>
        /// Proxy and PAC listeners both bind to listenHost; each gets a port range given by its
        /// start port and maxListenPorts, e.g. 3128 and 3198 with 10.
        /// </summary>
        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null,
            string listenHost = "localhost",
            ushort listenPort = 3128,
            ushort listenPacScriptPort = 3198,
            sbyte maxListenPorts = 10)
        {
            // Do not move. This seems to make sure proxyCtrl callbacks properly hit C#
            // Object Gets collected by garbage collector without
            GCHandle proxyObject = GCHandle.Alloc(this);


            // Every setup call below must run before the loop thread starts at the end of the
            // constructor.
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current log level is passed as an int; ProxyLog casts levels coming back into
            // LogLevel.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Debug.Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(proxyObject));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;


            // A null provider is replaced by NullProxyAutoConfig, so _proxyAutoConfig is never
            // null after this.
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

            // sdp_proxy_pac_* is the id from the previous run of SDP Apple Client, if the user quits and reopens the app, the PAC URL is restored from os proxy settings, so lets remove that.
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") && _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                _currentOsProxyConfig.AutoConfigUrl = string.Empty;
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }

            // The OS PAC script is read only after the cleanup above, so a leftover local PAC URL
            // does not feed the engine.
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" +
                                       _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" +
                                                            _currentOsProxyConfig.HttpProxy.Port);
            }

            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // The override list is split on ';'; e.g. "*.corp;<local>;10.*" gives three
                // entries, "<local>" is skipped and the other two are handed to the engine as
                // written.
                string[] exceptions = _currentOsProxyConfig.ProxyOverride.Split(';');
                foreach (string exception in exceptions)
                {
                    if (exception != "<local>")
                    {
                        Log.Info("Not using any proxy for hostnames or IPs matching: " + exception);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, exception);
                    }
                }
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // Background thread, so the blocking run loop does not keep the process alive.
            _sdpProxyThread = new(SdpProxyLoop)
            {
                IsBackground = true
            };
            _sdpProxyThread.Start();
        }

        /// <summary>
        /// Stops the engine first so the run call returns and Join can finish, and frees the handle
        /// only after the loop thread has exited, so the loop never uses a freed handle.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning && _proxyPtr != nint.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string Ip6
        {
            get => _ip6;
        }
        public string Ip4
        {
            get => _ip4;
        }

        /// <summary>
        /// Read without taking _redeployLock.
        /// </summary>
        public bool IsRedeploying => _redeploying;

        /// <summary>
        /// Does nothing; connections start from Deploy and Restart.
        /// </summary>
        public void Connect()
        {
        }
        
        /// <summary>
        /// Called by the engine for each control packet; param is the site GCHandle made in
        /// ConnectSite, and len bytes are copied from the native buffer into a managed array before
        /// the site handles them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param)
        {
            GCHandle proxySiteObject = GCHandle.FromIntPtr(param);
            VpnProxySite vpnProxySite = (VpnProxySite)proxySiteObject.Target;

            Log.Debug($"Vpn Control Packet Received on site: '{vpnProxySite.Name}' ControlPacketLen: {len}");

            byte[] managedArray = new byte[len];
            Marshal.Copy(buf, managedArray, 0, len);
            vpnProxySite.HandleControlPacket(managedArray, len, true);
        }

        /// <summary>
        /// param is the device GCHandle made in ConnectSite; a zero param is ignored. The site is
        /// looked up by gateway id, and only a still-registered site outside a redeploy is marked
        /// Down and reconnected, which runs ReconnectSite and its sleeps on the engine's callback
        /// thread.
        /// </summary>
        protected static void VpnProxySiteClose(long id, nint param)
        {
            if (param != nint.Zero)
            {
                GCHandle handle = GCHandle.FromIntPtr(param);
                ProxyVpnDevice proxyVpnDevice = (ProxyVpnDevice)handle.Target;
                VpnProxySite vpnProxySite = proxyVpnDevice.GetProxySiteByVpnId(id);

                if (!proxyVpnDevice.IsRedeploying && vpnProxySite != null)
                {
                    Log.Info("Vpn Site '" + vpnProxySite.Name + "' closed. Reconnecting.");
                    proxyVpnDevice.SetSiteStatus(vpnProxySite.Name, String.Empty, String.Empty, String.Empty, VpnSiteStatus.Down, VpnErrorCode.None);
                    proxyVpnDevice.ReconnectSite(vpnProxySite);
                }
            }
        }
        /// <summary>
        /// param is not used; every message is logged at error level.
        /// </summary>
        protected static void ProxyError(string message, nint param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        /// <summary>
        /// Maps the engine's int level onto the matching Log method; a null message is logged as
        /// empty, and an unknown level is logged as a warning with the message appended.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            LogLevel logLevel = (LogLevel)level;
            switch (logLevel)
            {
                case LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
                    break;
            }
        }

        /// <summary>
        /// Called by the engine and replayed from Redeploy. An empty URL is ignored; otherwise the
        /// URL is always stored, but the OS settings, holding only the PAC URL and its enabled
        /// flag, are written only when updates are not disabled.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    OsProxyConfig osProxyConfig = new()
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
            }
        }

        /// <summary>
        /// Linear scan under the registry lock; returns null when no registered site has that
        /// gateway id, e.g. after a logout cleared the registry.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id) {
            lock (_vpnProxySites) {
                foreach(KeyValuePair<string, VpnProxySite> p in _vpnProxySites) {
                    if (p.Value.ProxySiteId == id) { 
                        return p.Value; 
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Packets are not written through this device; the call only logs and reports success.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Ignored while no deployment is active. ConvertToSiteStatus may yield several entries;
        /// each overwrites the status with the same key, and listeners are told inside the same
        /// lock.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode = null)
        {
            if (_vpnDeployment == null)
            {
                return;
            }

            Log.Info($"Update Site Status '{site}' - Status: {status}");

            lock (_sites)
            {
                var siteStatus = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode, natMode);
                foreach (var (key, value) in siteStatus)
                    _sites.Statuses[key] = value;

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca );
                return;
            }

            // Returns early only for byte-identical inputs with a deployment already active.
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                // same exact input, ignore
                return;
            }

            var newDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
            // Compares parsed objects, so JSON that differs only in formatting but parses to an
            // equal deployment also returns here, before any stored input changes.
            if (newDeployment.Equals(_vpnDeployment))
                return;

            lock (_redeployLock)
            {
                // The flag covers the whole synchronous Redeploy so close callbacks fired while
                // sites are replaced do not reconnect them; the finally resets it even if Redeploy
                // throws.
                _redeploying = true;
            }
            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = newDeployment;
                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;        
                }
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
           
            // Only the logged copy is masked: "claimsToken":"abc" becomes "claimsToken":"*"; the
            // message actually sent is serialised again without masking.
            var strippedValuesMessage = System.Text.RegularExpressions.Regex.Replace(contract.ToJson(),
                "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");
            bool available;
            lock (_vpnDeployment.Sites) {
                // SiteId is used as the registry key, so it must be the name of a site that has
                // already connected; the dictionary indexer throws for any other value.
                VpnProxySite site = _vpnProxySites[contract.SiteId];
                Log.Debug("SendToServer / " + site.Name + " : " + strippedValuesMessage);
                available = site.SendTo(contract.Message.ToJson());
            }
            
            if (!available)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            // Parses the reply text into a JsonNode before raising the event, so listeners get
            // structured data.
            var reply = msg.ToObject<System.Text.Json.Nodes.JsonNode>();
            OnControlChannelMessageReceived?.Invoke(site, reply);
        }

        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            // Check and set happen under one lock, so a second Restart while one is running, or
            // during a Deploy, returns without doing anything.
            lock (_redeployLock)
            {
                if (_redeploying)
                    return;

                _redeploying = true;
            }
            
            Thread thread = new Thread(() =>
            {
                try
                {
                    // Logout(false) only logs; the sites stay known and Redeploy(false) keeps the
                    // existing status entries, clears the engine because sites are registered, and
                    // reconnects every site.
                    Logout(false);
                    Thread.Sleep(1000);
                    
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            
            thread.Start();
        }

        /// <summary>
        /// With undeploy false, or no deployment, only logs. Otherwise the stored inputs are
        /// cleared and _keepConnecting dropped first, so connection threads abort, close callbacks
        /// find no deployment, and ReconnectSite refuses to restart sites while they are torn down.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");
            if (undeploy && _vpnDeployment != null)
            {
                var deployment = _vpnDeployment;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                _keepConnecting = false;

                // Locks the same Sites list that SendToServer locks, so no control message is sent
                // through a site while sites are logged out.
                lock (deployment?.Sites)
                {
                    Log.Debug("Sites Logout");
                    foreach (var site in deployment?.Sites ?? new List<VpnSite>())
                    {
                        VpnProxySite proxySite;
                        lock (_vpnProxySites)
                        {
                            _vpnProxySites.TryGetValue(site.Name, out proxySite);
                        }
                        if (proxySite != null)
                        {
                            Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                            // The gateway is removed from the engine before the site logs out and
                            // closes its tunnel, with a 500 ms pause in between for each site.
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                            Thread.Sleep(500);

                            proxySite.Logout();
                            proxySite.CloseTunnel(true);
                        }
                    }
                }

                // Sites are marked down before the statuses are cleared, so listeners get one
                // final snapshot of every site as disconnected.
                MarkAllSitesDown();

                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites.Clear();
                    }
                }

                // A deployment that asks to keep its PAC URL leaves it set in the OS; otherwise
                // the settings captured at construction are restored.
                if (deployment.ProxyAutoConfigUrlPersist &&
                    !string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" +
                                           deployment.ProxyAutoConfigUrl + "'");
                    OsProxyConfig osProxyConfig = new()
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = deployment.ProxyAutoConfigUrl
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }

            Log.Info("Logout finished");
        }

        /// <summary>
        /// Resets each status entry in place instead of removing it, then raises a single event for
        /// all of them.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var site in _sites.Statuses)
                {
                    site.Value.Host = null;
                    site.Value.Ip = null;
                    site.Value.NatMode = null;
                    site.Value.Status = "disconnected";
                    site.Value.VpnErrorCode = VpnErrorCode.None;
                }
                
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);    
            }
        }

        
        /// <summary>
        /// newSites true rebuilds an empty status entry per deployed site; Restart passes false so
        /// the existing entries are kept.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();

                    foreach (var site in _vpnDeployment.Sites)
                        _sites.Statuses[site.Name] = new SiteStatus();
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
            
            string? ip4 = null;
            string? ip6 = null;
            _keepConnecting = true;

            // When sites are already registered, the engine is reset and the registry cleared so
            // old gateway ids do not linger.
            if (_vpnProxySites.Count > 0) {
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                lock (_vpnProxySites)
                {
                    _vpnProxySites.Clear();
                }
            }

            foreach (var site in _vpnDeployment.Sites)
            {
                if (ip4 == null)
                    ip4 = site.Ip4;

                if (ip6 == null)
                    ip6 = site.Ip6;

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

                // Each site connects on its own thread started by ReconnectSite, which pauses 50
                // ms after each start, so N sites add about N×50 ms here.
                VpnProxySite s = new VpnProxySite(site, this);
                ReconnectSite(s);

                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Don't mess with macos settings while pac updates are disabled to Proxy AutoConfig Url
            _proxyPacUpdateDisabled = true;

            // Wait until sites have been connected and SSL handshake and authentication have been done.
            // Otherwise pac file routes wont match becasue no sites are available
            bool emptySites = true;
            // Waits in 500 ms steps while no site is registered and some are still connecting; it
            // ends once one site registers or all attempts finish, e.g. after about 1.5 s when the
            // first site registers at 1.2 s.
            do
            {
                lock (_vpnProxySites)
                {
                    emptySites = _vpnProxySites.Count == 0 && _connectingSites > 0;
                }

                // Lets take it easy, as long as no site is connected and some are still connecting, we wait
                Thread.Sleep(500);
            } while (emptySites);

            // Logout on another thread may clear the deployment during the wait.
            if (_vpnDeployment == null)
            {
                Log.Info("Deployment had been aborted while connecting to sites");
                return;
            }

            // dnsServerSet records any "dns.server." entry, and dnsPolicyMatched any domain handed
            // to the engine as a search domain.
            bool dnsServerSet = false;
            bool dnsPolicyMatched = false;
            List<string> allDnsServers = new();
            List<string> allDnsPolicies = new();
            // Add DNS servers from deployment
            foreach (var dnsServer in _vpnDeployment.DnsServers ?? new List<string>())
            {
                // Only entries without ':' are used, and only when the device got an IPv4 address.
                if (dnsServer.IndexOf(':') == -1 && _ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                    allDnsServers.Add(dnsServer);
                    Log.Info("Default DNS Server: " + dnsServer);
                }
            }

            // Add DNS Search Domains from deployment
            foreach (var searchDomain in _vpnDeployment.SearchDomains ?? new List<string>())
            {
                String dnsSvr = string.Empty;
                string actualDomain = searchDomain;

                if (searchDomain.StartsWith("dns.server."))
                {
                    dnsServerSet = true;

                    int prefixLen = "dns.server.".Length;
                    if (searchDomain.IndexOf(':', prefixLen) == -1)
                    {
                        // IPv4
                        int c = 0;
                        int j = prefixLen;
                        while (c < 4 && (j = searchDomain.IndexOf('.', j + 1)) != -1)
                        {
                            c++;
                        }
                        actualDomain = searchDomain.Substring(j + 1);
                        dnsSvr = searchDomain.Substring(prefixLen, j - prefixLen);
                        allDnsPolicies.Add(searchDomain);
                    }
                    else
                    {
                        // IPv6
                        int dot = searchDomain.IndexOf('.', prefixLen);
                        // For IPv6 the first dot after the prefix ends the server:
                        // "dns.server.fd00::53.corp" gives "fd00::53" and "corp"; without a dot
                        // the entry is skipped, though dnsServerSet stays true.
                        if (dot != -1)
                        {
                            actualDomain = searchDomain.Substring(dot + 1);
                            dnsSvr = searchDomain.Substring(prefixLen, dot - prefixLen);
                            allDnsPolicies.Add(searchDomain);
                        }
                        else
                        {
                            // Invalid?
                            actualDomain = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + searchDomain);
                        }
                    }
                }

                if (actualDomain != string.Empty)
                {
                    // "default" with a server adds that server as a general DNS server; "nxdomain"
                    // with a server adds nothing, although its full entry stays in the policy
                    // list; anything else, including plain domains without the prefix, becomes a
                    // search domain.
                    if (actualDomain == "default" && dnsSvr != string.Empty)
                    {
                        // Special case, default watchall domain.
                        // It will be the fallback nameserver
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + dnsSvr);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsSvr);
                        allDnsServers.Add(dnsSvr);
                    }
                    else if (actualDomain == "nxdomain" && dnsSvr != string.Empty)
                    {
                        Log.Info("Skipping special DNS domain .nxdomain");
                        // Special case. Do not add any domain for this wildcard.
                    }
                    else
                    {
                        dnsPolicyMatched = true;
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, actualDomain);
                        if (dnsSvr != string.Empty)
                        {
                            Log.Info("DNS Server " + dnsSvr + " will be used for Domain: " + actualDomain);
                        }
                        else
                        {
                            Log.Info("DNS Domain " + actualDomain + " added");
                        }
                    }
                }
            }

            // The fallback constant is used only when no general DNS server was collected, at
            // least one search domain was added, and the device has IPv4.
            if (allDnsServers.Count == 0 && dnsPolicyMatched && _ip4 != null)
            {
                Log.Info("No default DNS Server configured. Using fallback DNS Server: " + _dnsPolicyFallbackServer);
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                allDnsServers.Add(_dnsPolicyFallbackServer);
            }

            // Both lists are comma-joined; the policy list keeps whole original entries, e.g.
            // "dns.server.10.0.0.53.corp.example", not the split parts.
            string dnsServers = string.Join(",", allDnsServers);
            string dnsPolicies = string.Join(",", allDnsPolicies);

            if (dnsServerSet)
            {
                // Configure DNS Server for specified domains
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServers, dnsPolicies);
            }

            // Re-enables OS updates and replays the last URL the engine reported while they were
            // blocked; an empty stored URL makes this a no-op.
            _proxyPacUpdateDisabled = false;
            ProxyPacUpdated(_currentPacUrl);

            // Deal with PAC URL
            if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                OsProxyConfig osProxyConfig = new()
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                };
                string pacUrlScript = osProxyConfig.GetProxyAutoConfigScript();
                
                Log.Debug("Pac File Content " + pacUrlScript);

                // The script is sent only when it differs from the last one sent; clearing it when
                // the policy has no URL makes a later policy with the same script be sent again.
                if (_enforcePacScript != pacUrlScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacUrlScript);
                    _enforcePacScript = pacUrlScript;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;
            }
        }

        /// <summary>
        /// Returns at once after Logout. A site with a gateway id has that gateway removed and its
        /// tunnel closed first, and its id reset to -1, so GetProxySiteByVpnId no longer finds it
        /// under the old id.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting) return;

            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                
                site.ProxySiteId = -1;
                site.CloseTunnel(true);

                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            // Counted before the thread starts so Redeploy's wait loop sees it at once; the count
            // drops after ConnectSite returns, whether it connected or gave up.
            Interlocked.Increment(ref _connectingSites);
            Thread thread = new(() =>
            {
                ConnectSite(site);
                Interlocked.Decrement(ref _connectingSites);
            })
            {
                IsBackground = true
            };
            thread.Start();
            Thread.Sleep(50);
        }

        private void ConnectSite(VpnProxySite site)
        {
            // Takes a snapshot of the deployment; a Logout before this point ends the attempt at
            // once.
            var deployment = _vpnDeployment;
            if (deployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }
            
            while (_keepConnecting)
            {
                
                // Reads _p12 and _ca on each attempt, so a Logout that clears them is seen by the
                // next retry.
                VpnErrorCode rc = site.Connect(_p12, _ca);
                if (rc == VpnErrorCode.None)
                {
                    // Register the new peer 
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // Two handles per successful connect: the site becomes the control callback's
                    // param and the device the close callback's param, which the static callbacks
                    // turn back into objects.
                    GCHandle proxySiteObject = GCHandle.Alloc(site);
                    GCHandle proxyDeviceObject = GCHandle.Alloc(this);
                    
                    // The returned id is stored as ProxySiteId and keys route changes and
                    // GetProxySiteByVpnId lookups.
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr,
                        site.Name ?? "",
                        site.Ip4 ?? "",
                        site.Ip6 ?? "",
                        site.Tunnel,
                        vpnCtrlCallback,
                        GCHandle.ToIntPtr(proxySiteObject),
                        vpnCloseCallback,
                        GCHandle.ToIntPtr(proxyDeviceObject));
                    
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    lock (_vpnProxySites)
                    {
                        // Registering here, before routes are added, is what ends Redeploy's wait
                        // loop.
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (var route in site.Routes)
                    {
                        var parts = route.Split('/');
                        if (parts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                            parts[0].IndexOf(':') != -1 && site.Ip6 != null)
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    // Same family filter as above; these are registered as exclusions for the
                    // site's gateway.
                    foreach (var route in site.ExcludedRoutes)
                    {
                        var parts = route.Split('/');
                        if (parts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                            parts[0].IndexOf(':') != -1 && site.Ip6 != null)
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }

                    // Dynamic lists go through the same filter and helpers as the static ones.
                    foreach (var route in site.DynamicRoutes)
                    {
                        var parts = route.Split('/');
                        if (parts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                            parts[0].IndexOf(':') != -1 && site.Ip6 != null)
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }

                    foreach (var route in site.DynamicExcludedRoutes)
                    {
                        var parts = route.Split('/');
                        if (parts[0].IndexOf(':') == -1 && site.Ip4 != null ||
                            parts[0].IndexOf(':') != -1 && site.Ip6 != null)
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic excluded route: " + route);
                        }
                    }
                    return;
                }
                
                // Certificate and name errors end the attempt for good; any other code retries
                // every 2 s until it connects or _keepConnecting is cleared.
                switch (rc)
                {
                    case VpnErrorCode.BadClientCertificate:
                    case VpnErrorCode.BadServerCertificate:
                    case VpnErrorCode.BadCACertificate:
                    case VpnErrorCode.ServerNameError:
                    case VpnErrorCode.CrlMissing:
                    case VpnErrorCode.CrlCertRevoked:
                        // certificate errors won't go away by retrying, so we dont retry connection.
                        Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                        return;
                    default:
                        // other errors may be temporary, so we retry connection.
                        Thread.Sleep(2000);
                        break;
                }
            }
        }
        /// <summary>
        /// The route must contain '/', since parts[1] is read unconditionally; address and prefix
        /// go to the engine as separate strings.
        /// </summary>
        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != nint.Zero)
            {
                var parts = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Same split as AddSiteRoute, registering an exclusion instead of a route.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != nint.Zero)
            {
                var parts = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Same split as AddSiteRoute, removing the route for that gateway id.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != nint.Zero)
            {
                var parts = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Same split as AddSiteRoute, removing the exclusion for that gateway id.
        /// </summary>
        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != nint.Zero)
            {
                var parts = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, parts[0], parts[1], siteId);
            }
        }

        /// <summary>
        /// Blocks in sdp_proxy_run until the engine stops. A non-zero result throws on this thread,
        /// and an unhandled exception on any thread ends a .NET process by default.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero)
            {
                int rc = SdpProxyWrapper.sdp_proxy_run(_proxyPtr);
                if (rc != 0)
                {
                    throw new ApplicationException($"SdpProxy Aborted!");
                }
            }
            _proxyRunning = false;
        }
    }
}
