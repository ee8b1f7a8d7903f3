/*
 * Manages one VPN site's tunnel. It picks a gateway by weight and app health, resolves the
 * gateway's address and connects through SslWrapper, then reports status to the ProxyVpnDevice
 * passed to the constructor. Inbound control packets have a type byte, a subtype byte, a
 * big-endian 16-bit payload length and then the payload. HandleControlPacket handles them: it
 * answers pings, turns route lists into route additions and removals, forwards JSON-RPC text and
 * tracks gateway health. Fragments are reassembled into one buffer that is fed back into the same
 * method. Outbound JSON-RPC text goes through SendTo, which compresses large payloads and splits
 * any over 65535 bytes into fragments in the format the receiver reassembles. Connect must run
 * before packets are handled or sent, because both use the gateway and tunnel handle it sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;
using Shared.Ssl;
using Shared.Utility.Http;
using Shared.Utility.Url;
using Shared.Utility.Version;

namespace Shared.Proxy;

/// <summary>
/// The JSON attributes set the names the public properties serialize under. Ip4, Ip6 and
/// ConnectionBrokers are left out of the output while they are null.
/// </summary>
public class VpnProxySite
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ProxyVpnDevice _vpnDevice;
    private const string _debugName = "VPN Proxy Site";
    /// <summary>
    /// Every control message starts with this header: type byte, subtype byte, then the payload
    /// length as a big-endian 16-bit value.
    /// </summary>
    private const int CTRL_MSG_HDR_SIZE = 4;
    private const int CTRL_COMPRESSION_HDR_SIZE = 1;
    /// <summary>
    /// Fragment header after the control header: inner subtype, compression byte, then a big-endian
    /// uint32 counting the bytes still to follow after this fragment.
    /// </summary>
    private const int CTRL_FRAGMENT_HDR_SIZE = 6;
    /// <summary>
    /// SendTo refuses DTLS messages whose whole packet exceeds this size.
    /// </summary>
    private const int TLS_RECORD_SIZE = 16384;
    /// <summary>
    /// 65529 plus the 6-byte fragment header gives 65535, the largest value the 16-bit length field
    /// holds.
    /// </summary>
    private const int MAX_FRAGMENT_DATA_LEN = 65529;
    /* byte+byte+len_hi+len_lo+compression+flags+uint32 + MAX_FRAGMENT_DATA_LEN */
    private const int MAX_PACKET_SIZE = 65539;
    private const byte VpnTypeCtrl = 0xFA;
    private const byte VpnSubTypeReady = 0x00;
    private const byte VpnSubTypeStatistics = 0x01;
    private const byte VpnSubTypePing = 0x02;
    private const byte VpnSubTypePong = 0x03;
    private const byte VpnSubTypeRulesInPlace = 0x04;
    private const byte VpnSubTypeRoutes = 0x05;
    private const byte VpnSubTypeIpStates = 0x06;
    private const byte VpnSubTypeJsonRpc = 0x07;
    private const byte VpnSubTypeFragment = 0x08;
    private const byte VpnSubTypeAppHealth = 0x09;
    private const byte VpnSubTypeExcludedRoutes = 0x0a;
    private const byte Uncompressed = 0x00;
    private const byte ZlibCompression = 0x02;
    private const byte IpRouteInet4 = 4;
    private const byte IpRouteInet6 = 6;
    /// <summary>
    /// Native tunnel handle from shim_connect. A value of 0 means no tunnel is open, and Logout and
    /// CloseTunnel test for that.
    /// </summary>
    private uint _tunnel = 0;
    /// <summary>
    /// Set by Connect. HandleControlPacket, CheckAppHealth and SendTo dereference it, so Connect
    /// must have run first.
    /// </summary>
    private VpnGateway _currentVpnGateway;
    private string _currentHost;
    private string _currentIP;
    private string _natMode;
    private bool _tunnelRulesReady = false;
    /// <summary>
    /// Reassembly state for FRAGMENT messages, kept across HandleControlPacket calls. A
    /// fragmentPacketPos of 0 means no message is being collected.
    /// </summary>
    byte[] fragmentPacket = null;
    uint fragmentPacketPos = 0u;
    uint fragmentTotalLength = 0u;
    byte fragmentSubtype = 0;
    byte fragmentCompression = 0;

    /// <summary>
    /// Routes learned from ROUTES and EXCLUDED ROUTES messages. UpdateDynamicRoutes swaps in each
    /// new list object, so a caller holding a list from the getter keeps the older one.
    /// </summary>
    private List<string> _dynamicRoutes;
    private List<string> _dynamicExcludedRoutes;
    public List<string> DynamicRoutes { get { return _dynamicRoutes; } }
    public List<string> DynamicExcludedRoutes { get { return _dynamicExcludedRoutes; } }

    [JsonPropertyName("Name")]
    public string Name { get; set; }

    [JsonPropertyName("Ip4")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip4 { get; set; }

    [JsonPropertyName("Ip6")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip6 { get; set; }

    [JsonPropertyName("Routes")]
    public List<string> Routes { get; set; }

    [JsonPropertyName("Gateways")]
    public List<VpnGateway> Gateways { get; set; }

    [JsonPropertyName("ExcludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }

    [JsonPropertyName("SpaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    [JsonPropertyName("EntitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    [JsonPropertyName("ConnectionBrokers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string ConnectionBrokers { get; set; }

    [JsonPropertyName("ProxySiteId")]
    public long ProxySiteId { get; set; }

    public uint Tunnel { get => _tunnel; }

    /// <summary>
    /// Copies the site's configuration. The list properties receive the same list objects as site,
    /// not copies. ProxySiteId starts at -1 and is the id UpdateDynamicRoutes passes to the device.
    /// </summary>
    public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
    {
        _vpnDevice = vpn;
        _tunnel = 0u;
        _tunnelRulesReady = false;
        fragmentPacketPos = 0u;
        fragmentTotalLength = 0u;
        fragmentSubtype = 0;
        fragmentCompression = 0;
        _dynamicRoutes = new List<string>();
        _dynamicExcludedRoutes = new List<string>();
        Name = site.Name;
        Ip4 = site.Ip4;
        Ip6 = site.Ip6;
        Routes = site.Routes;
        Gateways = site.Gateways;
        ExcludedRoutes = site.ExcludedRoutes;
        SpaConfigWithMode = site.SpaConfigWithMode;
        EntitlementBasedRouting = site.EntitlementBasedRouting;
        ConnectionBrokers = site.ConnectionBrokers;
        ProxySiteId = -1;
    }

    /// <summary>
    /// Returns host unchanged when it already parses as an IP address; otherwise it resolves the
    /// name and picks one of the returned addresses at random. On socket or IO failure the result
    /// is an empty string.
    /// </summary>
    private string Lookup(string host)
    {
        IPAddress hostAddr;
        string ipAdrString;

        if (IPAddress.TryParse(host, out hostAddr))
        {
            ipAdrString = host;
        }
        else
        {
            try
            {
                IPHostEntry hostEntry;
                DNSLookup.Resolve(host, 10, out hostEntry);
                Random rnd = new Random();
                ipAdrString = hostEntry.AddressList[rnd.Next(0, hostEntry.AddressList.Length)].ToString();

            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                ipAdrString = "";
            }
            catch (AggregateException e)
            {
                // Handle swallows the exception when every inner exception is a SocketException.
                // Any other inner exception is rethrown in a new AggregateException.
                e.Handle(e =>
                {
                    if (e is SocketException)
                    {
                        SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }
                    return false;
                });
                ipAdrString = "";
            }
            catch (IOException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                ipAdrString = "";
            }
        }
        return ipAdrString;
    }

    /// <summary>
    /// Chooses a gateway in up to three stages: first a weighted random pick among eligible
    /// gateways, then the first gateway never marked dead, then the least bad one.
    /// </summary>
    private VpnGateway PickGateway()
    {
        // min is the fewest unhealthy apps reported by any gateway. An empty Gateways list makes
        // Min throw InvalidOperationException.
        uint min = Gateways.Min(gw => gw.AppsUnhealthy);
        int sumWeight = 0;

        foreach (var gw in Gateways)
        {
            // A gateway is eligible when it was not marked dead in the last 30 seconds and has no
            // more unhealthy apps than min. The second loop applies the same test, so the pick
            // always lands on an eligible gateway.
            if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30 ||
                gw.AppsUnhealthy > min) { continue; }
            sumWeight += gw.Weight;
        }
        if (sumWeight > 0)
        {
            Random rnd = new Random();
            // Example: eligible weights 1 and 3 give sumWeight 4. Because the running sum must
            // exceed pick, pick 0 selects the first gateway and picks 1 to 3 select the second.
            int pick = rnd.Next(0, sumWeight);
            sumWeight = 0;
            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30 ||
                    gw.AppsUnhealthy > min) { continue; }
                sumWeight += gw.Weight;
                if (sumWeight > pick) { return gw; }
            }
        }
        // Reached when no gateway is eligible or every eligible weight is zero. A DeadAt equal to
        // MinValue means the gateway has not failed since Connect last reset it.
        foreach (var gw in Gateways)
        {
            if (gw.DeadAt == DateTime.MinValue) { return gw; }
        }

        // With min 0 the gateway with the earliest DeadAt wins; otherwise the one with the fewest
        // unhealthy apps wins. Ties keep the earlier gateway in the list, because best is kept on
        // <=.
        if (min == 0u)
        {
            return Gateways.Aggregate((VpnGateway)null, (best, next) => best != null && best.DeadAt <= next.DeadAt ? best : next, (best) => best);
        }
        return Gateways.Aggregate((VpnGateway)null, (best, next) => best != null && best.AppsUnhealthy <= next.AppsUnhealthy ? best : next, (best) => best);
    }

    /// <summary>
    /// Opens the tunnel to a freshly picked gateway and reports Connected or Down to the device.
    /// Returns the error code from shim_connect, which is None on success.
    /// </summary>
    public VpnErrorCode Connect(string p12, string ca)
    {
        _currentVpnGateway = PickGateway();
        // The chosen gateway's health counters and DeadAt are cleared before connecting. A failure
        // below sets DeadAt again, so PickGateway skips this gateway for 30 seconds.
        _currentVpnGateway.AppsTotal = 0u;
        _currentVpnGateway.AppsUnhealthy = 0u;
        _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
        _currentVpnGateway.DeadAt = DateTime.MinValue;
        _currentIP = Lookup(_currentVpnGateway.Hostname);
        // For an IP literal, Lookup returns the same string and the host passed on is empty.
        // Otherwise the name is passed along with the resolved IP, which is empty if resolution
        // failed.
        _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";
        Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));
        _natMode = null;
        // The dtls and quic flags come from exact, case-sensitive matches on Protocol; any other
        // value sets neither. The three SPA arguments are null when SpaConfigWithMode is null.
        _tunnel = SslWrapper.shim_connect(Name, _currentHost, _currentIP, _currentVpnGateway.Port, 30, true, _currentVpnGateway.Protocol.Equals("dtls"), _currentVpnGateway.Protocol.Equals("quic"), p12, ca, SpaConfigWithMode?.Mode.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, null, ApplicationVersion.Current().Version, ConnectionBrokers, out var error);
        // A zero handle and a non-None error both count as failure. A handle returned together
        // with an error is therefore disconnected and cleared.
        if (_tunnel == 0U || error.VpnErrorCode != VpnErrorCode.None)
        {
            _currentVpnGateway.DeadAt = DateTime.Now;
            _natMode = null;
            _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, error.VpnErrorCode, null);
            Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {error.ToLogString()}"));
            if (_tunnel != 0)
            {
                SslWrapper.shim_disconnect(_tunnel);
                _tunnel = 0u;
            }
        }
        else
        {
            _natMode = SslWrapper.shim_get_nat_mode(_tunnel);
            _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode);
            Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
        }
        return error.VpnErrorCode;
    }

    /// <summary>
    /// Only logs, and only while a tunnel is open. It neither closes the tunnel nor changes the
    /// site status.
    /// </summary>
    public void Logout()
    {
        if (this._tunnel != 0)
        {
            Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
        }
    }

    /// <summary>
    /// Passing sendStatus false closes the tunnel without reporting Down to the device. The
    /// rules-ready flag is cleared even when no tunnel is open.
    /// </summary>
    public void CloseTunnel(bool sendStatus = true)
    {
        if (sendStatus)
        {
            _natMode = null;
            _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None, null);
        }
        _tunnelRulesReady = false;
        if (this._tunnel == 0)
        {
            return;
        }
        Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));
        // _tunnel is zeroed before shim_disconnect, so a repeated call returns at the check above
        // instead of disconnecting the same handle twice.
        uint tunnel = _tunnel;
        _tunnel = 0u;
        SslWrapper.shim_disconnect(tunnel);
        _natMode = null;
    }

    private static bool IsIP4Routeable(byte[] addr)
    {
        return addr[0] != 0 && addr[0] != 127 && (addr[0] != 255 || addr[1] != 255 || addr[2] != 255 || addr[3] != 255) && (addr[0] & 0xf0) != 0xe0 && (addr[0] != 169 || addr[1] != 254);
    }

    private static bool IsIP6Routeable(byte[] addr)
    {
        // Rejects first byte ff; first byte fe with the top two bits of the second byte equal to
        // 10, which covers fe80 to febf; and addresses starting 20 01 or 20 02.
        if (addr[0] == 0xff || (addr[0] == 0xfe && (addr[1] & 0xc0) == 0x80) || (addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02)))
        {
            return false;
        }
        int i;
        // After the loop, i is the index of the first non-zero byte, or 16 if there is none. That
        // rejects the all-zero address and the address that is all zero except a final 1.
        for (i = 0; i < 16; i++)
        {
            if (addr[i] != 0)
            {
                break;
            }
        }
        if (i == 16 || (i == 15 && addr[15] == 1))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Dispatches on the subtype in byte 1; byte 0 is not checked. With checkHeader false the
    /// payload length comes from len, which is how reassembled packets with zero length bytes are
    /// handled. PING modifies packet in place.
    /// </summary>
    public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
    {
        if (len < CTRL_MSG_HDR_SIZE)
        {
            return;
        }
        int messageLen;
        if (checkHeader)
        {
            // The big-endian length must match exactly. For example, bytes 00 06 with len 10 pass,
            // and any mismatch drops the packet.
            messageLen = packet[2] * 256 + packet[3];
            if (CTRL_MSG_HDR_SIZE + messageLen != len)
            {
                Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                return;
            }
        }
        else
        {
            messageLen = len - CTRL_MSG_HDR_SIZE;
        }
        switch (packet[1])
        {
            case VpnSubTypeReady:
                Log.Debug(_debugName.CreateCallerLog("READY"));
                // READY moves the site from Connected to Up with the same gateway details and NAT
                // mode.
                _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
                break;
            case VpnSubTypeStatistics:
                break;
            case VpnSubTypePing:
                Log.Debug(_debugName.CreateCallerLog("PING"));
                // The PONG is the same buffer with only the subtype byte rewritten, echoed back
                // with its original length and payload.
                packet[1] = VpnSubTypePong;
                SslWrapper.shim_write(_tunnel, packet, len);
                Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                break;
            case VpnSubTypePong:
                Log.Debug(_debugName.CreateCallerLog("PONG"));
                break;
            case VpnSubTypeRulesInPlace:
                Log.Debug(_debugName.CreateCallerLog("RULES"));
                if (!_tunnelRulesReady)
                {
                    _tunnelRulesReady = true;
                }
                break;
            case VpnSubTypeRoutes:
            case VpnSubTypeExcludedRoutes:
                Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                // Route messages are ignored unless the site uses entitlement-based routing.
                if (!EntitlementBasedRouting) break;
                // Byte 4 is the compression byte and entries start at byte 5. An empty payload
                // counts as uncompressed with no entries, which clears every dynamic route of that
                // kind.
                byte compression = messageLen > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;
                Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                byte[] unpackedData = packet;
                int unpackedPos = 5;
                int unpackedLen = messageLen > 0 ? messageLen - 1 : 0;
                switch (compression)
                {
                    case Uncompressed:
                        break;
                    case ZlibCompression:
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                            const int OUTPUT_BUFFER_MULTIPLIER = 64;
                            // The output buffer is 64 times the compressed length. shim_unpack
                            // returns the unpacked length, or a negative value on failure; on
                            // failure the message is dropped and the existing routes stay as they
                            // were.
                            byte[] buffer = new byte[unpackedLen * OUTPUT_BUFFER_MULTIPLIER];
                            unpackedLen = SslWrapper.shim_unpack(compression, unpackedData, unpackedPos, unpackedLen, buffer, buffer.Length);
                            if (unpackedLen < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                return;
                            }
                            unpackedData = buffer;
                            unpackedPos = 0;
                        }
                        break;
                    default:
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                        }
                }
                List<string> newRoutes = new List<string>();
                int unpackedEnd = unpackedLen + unpackedPos;
                while (unpackedPos < unpackedEnd)
                {
                    if (unpackedPos + 2 > unpackedEnd)
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {unpackedPos}/{unpackedEnd}"));
                        break;
                    }
                    byte addrFam = unpackedData[unpackedPos];
                    var prefix = unpackedData[unpackedPos + 1];
                    unpackedPos += 2;
                    string newroute = null;
                    if (addrFam == IpRouteInet4 && prefix < 33)
                    {
                        if (unpackedPos + 4 > unpackedEnd)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {unpackedPos}/{unpackedEnd}"));
                            break;
                        }
                        byte[] ipAddr = new byte[4];
                        Array.Copy(unpackedData, unpackedPos, ipAddr, 0, 4);
                        // An entry is consumed without producing a route when the site has no IPv4
                        // address, the prefix is 0 or the address fails IsIP4Routeable.
                        if (Ip4 != null && prefix > 0)
                        {
                            if (IsIP4Routeable(ipAddr))
                            {
                                newroute = new IPAddress(ipAddr)?.ToString() + "/" + prefix.ToString();
                            }
                        }
                        unpackedPos += 4;
                    }
                    else if (addrFam == IpRouteInet6 && prefix < 129)
                    {
                        if (unpackedPos + 16 > unpackedEnd)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {unpackedPos}/{unpackedEnd}"));
                            break;
                        }
                        byte[] ipAddr = new byte[16];
                        Array.Copy(unpackedData, unpackedPos, ipAddr, 0, 16);
                        // The same rule applies to IPv6: the entry needs an Ip6 address, a
                        // non-zero prefix and an address that passes IsIP6Routeable.
                        if (Ip6 != null && prefix > 0)
                        {
                            if (IsIP6Routeable(ipAddr))
                            {
                                newroute = new IPAddress(ipAddr)?.ToString() + "/" + prefix.ToString();
                            }
                        }
                        unpackedPos += 16;
                    }
                    else
                    {
                        Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                        break;
                    }
                    // Duplicate entries in one message are kept once.
                    if (newroute != null && !newRoutes.Exists(x => x.Equals(newroute)))
                    {
                        newRoutes.Add(newroute);
                        Log.Debug("Got dynamic route: " + newroute);
                    }
                }
                // The subtype decides whether the new list replaces the included or the excluded
                // dynamic routes.
                UpdateDynamicRoutes(newRoutes, packet[1] == VpnSubTypeExcludedRoutes);
                break;
            case VpnSubTypeFragment:
                // A fragment needs its 6-byte header plus at least one data byte. A shorter one
                // also aborts any reassembly in progress.
                if (messageLen <= CTRL_FRAGMENT_HDR_SIZE)
                {
                    Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                    fragmentPacketPos = 0u;
                    fragmentPacket = null;
                    break;
                }

                // Bytes 6 to 9 hold how many bytes still follow after this fragment, as SendTo
                // writes them. The fragment's data starts at byte 10.
                uint fragmentOffset = this.GetUInt32(packet, 6);
                uint dataLen = (uint)messageLen - CTRL_FRAGMENT_HDR_SIZE;
                // The first fragment fixes the subtype, the compression and the total, where total
                // is remaining plus this fragment's data. Example: a first fragment of 65529 bytes
                // with remaining 34471 gives a total of 100000.
                if (this.fragmentPacketPos == 0u)
                {
                    this.fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                    this.fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                    this.fragmentTotalLength = fragmentOffset + dataLen;
                    this.fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + this.fragmentTotalLength];
                }
                else
                {
                    // A later fragment must repeat the subtype and compression, and its data plus
                    // remaining must equal what is still missing. In the example, the second
                    // fragment has 34471 bytes and remaining 0, matching 100000 - 65529. On any
                    // mismatch the whole reassembly is dropped.
                    if (packet[CTRL_MSG_HDR_SIZE] != this.fragmentSubtype || packet[CTRL_MSG_HDR_SIZE + 1] != this.fragmentCompression
                        || this.fragmentTotalLength - this.fragmentPacketPos != fragmentOffset + dataLen)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                        this.fragmentPacketPos = 0u;
                        this.fragmentPacket = null;
                        break;
                    }
                }

                // Data is placed after 5 bytes, leaving room for the rebuilt control header and
                // the compression byte.
                int targetOffset = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)this.fragmentPacketPos;
                Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, this.fragmentPacket, targetOffset, dataLen);
                this.fragmentPacketPos += dataLen;
                // Once complete, a control header is written with zero length bytes and the
                // message is handled recursively with checkHeader false. The payload length then
                // comes from len, which is 1 + total. The state is cleared afterwards.
                if (this.fragmentPacketPos == this.fragmentTotalLength)
                {
                    this.fragmentPacket[0] = VpnTypeCtrl;
                    this.fragmentPacket[1] = this.fragmentSubtype;
                    this.fragmentPacket[2] = this.fragmentPacket[3] = 0;
                    this.fragmentPacket[CTRL_MSG_HDR_SIZE] = this.fragmentCompression;
                    HandleControlPacket(this.fragmentPacket, CTRL_MSG_HDR_SIZE + (int)this.fragmentTotalLength + CTRL_COMPRESSION_HDR_SIZE);
                    this.fragmentPacketPos = 0u;
                    fragmentPacket = null;
                }
                break;
            case VpnSubTypeIpStates:
                break;
            case VpnSubTypeJsonRpc:
                Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                // A JSONRPC message needs the compression byte plus at least one data byte.
                if (messageLen < (CTRL_COMPRESSION_HDR_SIZE + 1))
                {
                    Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                    break;
                }
                byte u8Compression = packet[CTRL_MSG_HDR_SIZE];
                Log.Debug(_debugName.CreateCallerLog($"Compression '{u8Compression}'"));
                byte[] data = packet;
                int offset = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                // From here on, messageLen counts only the bytes after the compression byte.
                messageLen -= CTRL_COMPRESSION_HDR_SIZE;
                switch (u8Compression)
                {
                    case Uncompressed:
                        break;
                    case ZlibCompression:
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                            // The output buffer is 64 times the input. A negative result from
                            // shim_unpack drops the message.
                            byte[] output = new byte[messageLen * 64];
                            messageLen = SslWrapper.shim_unpack(u8Compression, data, offset, messageLen, output, output.Length);
                            if (messageLen < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                return;
                            }
                            data = output;
                            offset = 0;
                        }
                        break;
                    default:
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                        }
                }
                // The decoded UTF-8 text is passed to the device together with this site's name.
                _vpnDevice.SendTo(Name, Encoding.UTF8.GetString(data, offset, messageLen));
                break;
            case VpnSubTypeAppHealth:
                // App health is only tracked when the site has more than one gateway.
                if (Gateways.Count > 1)
                {
                    // The 9-byte payload leaves byte 4 unread. Total apps sit in bytes 5 to 8 and
                    // unhealthy apps in bytes 9 to 12, both big-endian.
                    if (messageLen == 9)
                    {
                        _currentVpnGateway.AppsTotal = this.GetUInt32(packet, 5);
                        _currentVpnGateway.AppsUnhealthy = this.GetUInt32(packet, 9);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;
                        Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                        if (!CheckAppHealth())
                        {
                            _vpnDevice.ReconnectSite(this);
                        }
                    }
                    else
                    {
                        Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Returns false when some other gateway reports fewer unhealthy apps than the current one.
    /// Reports older than 600 seconds are cleared first, so a stale count is treated as zero
    /// unhealthy apps.
    /// </summary>
    public bool CheckAppHealth()
    {
        var now = DateTime.Now;
        foreach (VpnGateway gw in this.Gateways)
        {
            if (gw.AppsHealthTime > DateTime.MinValue && now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
            {
                Log.Info(_debugName.CreateCallerLog("Reset AppHealth for gateway with id '" + gw.Id + "'"));
                gw.AppsTotal = 0u;
                gw.AppsUnhealthy = 0u;
                gw.AppsHealthTime = DateTime.MinValue;
            }
        }
        foreach (VpnGateway gw in this.Gateways)
        {
            // A gateway is compared only if it was not marked dead in the last 120 seconds;
            // gateways never marked dead have DeadAt MinValue and always pass. The current gateway
            // cannot have fewer unhealthy apps than itself, so it never triggers a false result.
            if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
            {
                Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Reads four bytes big-endian; for example, 00 00 01 02 gives 258.
    /// </summary>
    private uint GetUInt32(byte[] x, int pos)
    {
        return ((uint)x[pos] << 24) | ((uint)x[pos + 1] << 16) | ((uint)x[pos + 2] << 8) | (uint)x[pos + 3];
    }

    /// <summary>
    /// Compares the previous dynamic list with the new one and tells the device only about
    /// differences. Routes also in the static Routes or ExcludedRoutes list are never added or
    /// removed here. Example: old {A, B} and new {B, C} remove A and add C. The new list object
    /// then replaces the old one.
    /// </summary>
    private void UpdateDynamicRoutes(List<string> routes, bool excluded)
    {
        List<string> oldRoutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;
        List<string> staticRoutes = excluded ? ExcludedRoutes : Routes;

        // Remove:
        foreach (var route in oldRoutes)
        {
            if (!routes.Exists(x => x.Equals(route)) && !staticRoutes.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                if (excluded)
                {
                    _vpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                }
                else
                {
                    _vpnDevice.RemoveSiteRoute(ProxySiteId, route);
                }
            }
        }
        // Add:
        foreach (var route in routes)
        {
            if (!oldRoutes.Exists(x => x.Equals(route)) && !staticRoutes.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                if (excluded)
                {
                    _vpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                }
                else
                {
                    _vpnDevice.AddSiteRoute(ProxySiteId, route);
                }
            }
        }
        if (excluded)
        {
            _dynamicExcludedRoutes = routes;
        }
        else
        {
            _dynamicRoutes = routes;
        }
    }

    /// <summary>
    /// Sends msg as a JSONRPC control message. Returns true only if every write reports the full
    /// byte count. Before fragmentation the layout is a 4-byte header, a compression byte, then the
    /// payload.
    /// </summary>
    public bool SendTo(string msg)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(msg);
        int length = bytes.Length;

        byte[] packet = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + length];
        packet[0] = VpnTypeCtrl;
        packet[1] = VpnSubTypeJsonRpc;
        packet[CTRL_MSG_HDR_SIZE] = Uncompressed;
        Buffer.BlockCopy(bytes, 0, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, length);
        // Payloads over 100 bytes are packed into the same buffer at offset 5, with room for only
        // the original length. Compression is used only when shim_pack returns a positive size;
        // otherwise the uncompressed copy stays in place.
        if (length > 100)
        {
            var compressLength = SslWrapper.shim_pack(ZlibCompression, bytes, length, packet, 5, length);
            if (compressLength > 0)
            {
                length = compressLength;
                packet[CTRL_MSG_HDR_SIZE] = ZlibCompression;
            }
        }
        // length now covers the compression byte plus the payload, which is what the length field
        // carries.
        length += CTRL_COMPRESSION_HDR_SIZE;
        // This check comes before fragmentation, so a DTLS packet over 16384 bytes is refused
        // rather than split.
        if (length + CTRL_MSG_HDR_SIZE > (TLS_RECORD_SIZE) && _currentVpnGateway.Protocol.Equals("dtls"))
        {
            Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {length + CTRL_MSG_HDR_SIZE}"));
            return false;
        }
        bool res;
        // Above 65535 the 16-bit length field cannot hold the size, so the payload is split. The
        // compression byte is subtracted because each fragment repeats it in its own header.
        if (length > ushort.MaxValue)
        {
            res = true;
            int sentBytes = 0;


            length -= CTRL_COMPRESSION_HDR_SIZE;
            byte[] fragmentData = new byte[MAX_PACKET_SIZE];
            while (sentBytes < length)
            {
                fragmentData[0] = VpnTypeCtrl;
                fragmentData[1] = VpnSubTypeFragment;
                // Example: 70000 payload bytes give a first fragment of 65529 with length field
                // 65535 (ff ff) and remaining 4471. A second fragment of 4471 follows with
                // remaining 0.
                var dataLen = length - sentBytes;
                if (dataLen > MAX_FRAGMENT_DATA_LEN)
                {
                    dataLen = MAX_FRAGMENT_DATA_LEN;
                }
                fragmentData[2] = (byte)((dataLen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                fragmentData[3] = (byte)((dataLen + CTRL_FRAGMENT_HDR_SIZE) % 256);
                fragmentData[CTRL_MSG_HDR_SIZE] = VpnSubTypeJsonRpc;
                fragmentData[CTRL_MSG_HDR_SIZE + 1] = packet[CTRL_MSG_HDR_SIZE];
                int u32Remaining = length - sentBytes - dataLen;
                fragmentData[6] = (byte)((u32Remaining >> 24) & 0xff);
                fragmentData[7] = (byte)((u32Remaining >> 16) & 0xff);
                fragmentData[8] = (byte)((u32Remaining >> 8) & 0xff);
                fragmentData[9] = (byte)(u32Remaining & 0xff);
                Array.Copy(packet, 5 + sentBytes, fragmentData, 10, dataLen);
                var sent = SslWrapper.shim_write(_tunnel, fragmentData, 10 + dataLen);
                // A short write stops sending and returns false. Fragments already sent stay sent.
                if (sent != (dataLen + 10))
                {
                    res = false;
                    break;
                }
                sentBytes += dataLen;
            }
        }
        else
        {
            // The length field is the compression byte plus the payload, written big-endian.
            packet[2] = (byte)(length / 256);
            packet[3] = (byte)(length % 256);
            res = SslWrapper.shim_write(_tunnel, packet, CTRL_MSG_HDR_SIZE + length) == CTRL_MSG_HDR_SIZE + length;
        }
        return res;
    }
}
