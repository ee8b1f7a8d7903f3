using System.Runtime.InteropServices;

namespace Shared.Vpn
{
    /// <summary>
    /// Wrapper of the native sdp-proxy library (local HTTP/CONNECT proxy, PAC server and DNS rewriter
    /// that forwards traffic over shim tunnels).
    /// </summary>
    public static class SdpProxyWrapper
    {
        private const string DLLNAME = "sdpproxy";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void ProxyLogCallback(string message, int level);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void ProxyErrorCallback(string message, nint param);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void ProxyPacCallback(string pacurl);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VpnCtrlCallback(long id, nint buf, int len, nint param);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VpnCloseCallback(long id, nint param);

        [DllImport(DLLNAME)]
        public static extern nint sdp_proxy_new();

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_free(nint proxy);

        /// <summary>
        /// Runs the proxy loop; blocks until stopped. Non-zero means aborted.
        /// </summary>
        [DllImport(DLLNAME)]
        public static extern int sdp_proxy_run(nint proxy);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_stop(nint proxy);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_reset(nint proxy);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_set_listen_host(nint proxy, string host);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_set_pac_listen_host(nint proxy, string host);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_listen_port_range(nint proxy, ushort port, sbyte maxPorts);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_pac_listen_port_range(nint proxy, ushort port, sbyte maxPorts);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_logcallback(nint proxy, ProxyLogCallback callback, int level);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_errorcallback(nint proxy, ProxyErrorCallback callback, nint param);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_set_paccallback(nint proxy, ProxyPacCallback callback);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_set_current_pac_script(nint proxy, string script);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_update_current_pac_script(nint proxy, string script);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_set_default_proxy(nint proxy, string hostPort);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_add_noproxy_regexp(nint proxy, string regexp);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_add_dns_server(nint proxy, string server);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_add_dns_search_domain(nint proxy, string domain);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_setup_dns_rewriter(nint proxy, string dnsServers, string dnsPolicies);

        /// <summary>
        /// Registers a site reached over the shim tunnel; returns the proxy's id for the site.
        /// </summary>
        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, uint tunnel,
            VpnCtrlCallback ctrlCallback, nint ctrlParam, VpnCloseCallback closeCallback, nint closeParam);

        [DllImport(DLLNAME)]
        public static extern void sdp_proxy_del_gateway(nint proxy, long siteId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_add_route(nint proxy, string ip, string prefix, long siteId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_del_route(nint proxy, string ip, string prefix, long siteId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_add_excluded_route(nint proxy, string ip, string prefix, long siteId);

        [DllImport(DLLNAME, CharSet = CharSet.Ansi)]
        public static extern void sdp_proxy_del_excluded_route(nint proxy, string ip, string prefix, long siteId);
    }
}
