// STAND-IN for the VPN driver process and the gateways behind it, written only from the client core's code in src/.
// One client connection: the driver side of the JSON-RPC 2.0 protocol of VpnDriverCommunication / VpnDriverRpcService.
//
// Client -> driver (what VpnDriverCommunication sends; StreamJsonRpc with its System.Text.Json formatter, so the
// deploy / disconnect payloads have the C# property names, PascalCase):
//   hello (notification)             nothing is answered (the client answers a driver "hello" with "hello")
//   setloglevel ["Debug"]            result 0 (anything else makes the client throw)
//   deploy {SiteConfig}              result null, then "status": every site Connected, then Up, on its first gateway
//                                    by weight (SiteLogic opens the control channel when a site is Up)
//   undeploy (notification)          the sites and their gateway sessions are dropped, "status" with no site
//   disconnect {SiteName, GatewayName}  that gateway session is dropped, the site is reported Disconnected, and one
//                                    second later Connected and Up again on the next gateway of the site
//   log-extra-info                   result null and a "log" notification
//   send-to {id, site-id, message}   message goes to the site's gateway (Gateway.cs); its answer comes back as
//                                    "send-to" {id, site-id, message}; for a site that is not Up: "send-to-error"
// Driver -> client notifications use positional params (bound by position in VpnDriverRpcService):
//   status ["staticid", {site: SiteStatus}, ip4, ip6]; send-to-error ["staticid", site]; log [text];
//   send-to uses a single object {"id","site-id","message"} (VpnSendToContract).
// SiteStatus: {GatewayName, NatMode, SiteState (number: 0 Disconnected, 1 Connected, 2 Up, 3 Down), VpnErrorCode
// (number, 0 None), Status, Host, Ip}; no enum converter is known on the client side, so the enums are numbers.

using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VpnDriverStub;

public sealed class ClientConnection
{
    private enum SiteState
    {
        Disconnected = 0,
        Connected = 1,
        Up = 2,
        Down = 3
    }

    private sealed record GatewayEntry(string Name, string Host, int Weight);

    private sealed class DeployedSite(string name, List<GatewayEntry> gateways)
    {
        public string Name { get; } = name;
        public List<GatewayEntry> Gateways { get; set; } = gateways;
        public int Current { get; set; }
        public SiteState State { get; set; } = gateways.Count > 0 ? SiteState.Connected : SiteState.Down;
        public Gateway? Gateway { get; set; }
        public GatewayEntry? CurrentGateway => Gateways.Count > 0 ? Gateways[Current % Gateways.Count] : null;
    }

    private static int _count;
    private readonly TcpClient _socket;
    private readonly TokenChecker _tokens;
    private readonly string _name;
    private readonly object _writeLock = new();
    private readonly object _stateLock = new();
    private readonly List<DeployedSite> _sites = new();
    private string? _ip4;
    private string? _ip6;

    public ClientConnection(TcpClient socket, TokenChecker tokens)
    {
        _socket = socket;
        _tokens = tokens;
        _name = $"client#{Interlocked.Increment(ref _count)}";
    }

    public async Task RunAsync()
    {
        Program.Print($"{_name} connected from {_socket.Client.RemoteEndPoint}");
        try
        {
            using var reader = new StreamReader(_socket.GetStream(), new UTF8Encoding(false));
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                JsonObject? message;
                try
                {
                    message = JsonNode.Parse(line) as JsonObject;
                }
                catch (JsonException e)
                {
                    Program.Print($"{_name} sent a line that is not JSON ({e.Message}): {line}");
                    continue;
                }
                if (message != null)
                {
                    Handle(message);
                }
            }
        }
        catch (IOException)
        {
        }
        int dropped;
        lock (_stateLock)
        {
            dropped = _sites.Count;
            _sites.Clear();
        }
        _socket.Dispose();
        Program.Print($"{_name} disconnected, {dropped} site(s) dropped");
    }

    public void Send(JsonNode message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        lock (_writeLock)
        {
            try
            {
                _socket.GetStream().Write(bytes);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                Program.Print($"{_name} write failed: {e.Message}");
            }
        }
    }

    /// <summary>Sends <paramref name="message"/> to the client as from the gateway of <paramref name="site"/>; false if that site is not Up here.</summary>
    public bool PushFromGateway(string site, JsonObject message)
    {
        lock (_stateLock)
        {
            if (Find(site) is not { State: SiteState.Up })
            {
                return false;
            }
            SendTo(site, message.DeepClone());
            return true;
        }
    }

    private void Handle(JsonObject message)
    {
        var method = message["method"]?.GetValue<string>();
        var id = message["id"];
        var parameters = message["params"];
        switch (method)
        {
            case null:
                Program.Print($"{_name} sent a message that is no request: {message.ToJsonString()}");
                break;
            case "hello":
                Program.Print($"{_name} -> hello");
                break;
            case "setloglevel":
                Program.Print($"{_name} -> setloglevel {parameters?.ToJsonString()}");
                Reply(id, 0);
                break;
            case "deploy":
                Deploy(id, parameters is JsonArray array ? array.FirstOrDefault() : parameters);
                break;
            case "undeploy":
                Program.Print($"{_name} -> undeploy");
                lock (_stateLock)
                {
                    _sites.Clear();
                    _ip4 = _ip6 = null;
                    SendStatus();
                }
                Reply(id, null);
                break;
            case "disconnect":
                Disconnect(parameters is JsonArray list ? list.FirstOrDefault() : parameters);
                Reply(id, null);
                break;
            case "log-extra-info":
                Program.Print($"{_name} -> log-extra-info");
                Reply(id, null);
                lock (_stateLock)
                {
                    var text = $"vpndriver stand-in: sites [{string.Join(", ", _sites.Select(s => $"{s.Name}: {s.State} on '{s.CurrentGateway?.Name}'"))}]";
                    Send(Notification("log", new JsonArray(text)));
                }
                break;
            case "send-to":
                SendToGateway(parameters as JsonObject);
                break;
            default:
                Program.Print($"{_name} -> unknown method '{method}': {message.ToJsonString()}");
                if (id != null)
                {
                    Send(new JsonObject
                    {
                        ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(),
                        ["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"Method not found: {method}" }
                    });
                }
                break;
        }
    }

    private void Deploy(JsonNode? id, JsonNode? config)
    {
        var sites = new List<(string Name, string? Ip4, string? Ip6, List<GatewayEntry> Gateways)>();
        foreach (var site in Get(config, "Sites") as JsonArray ?? new JsonArray())
        {
            var name = Text(Get(site, "Name"));
            if (name == null)
            {
                continue;
            }
            var gateways = (Get(site, "Gateways") as JsonArray ?? new JsonArray())
                .Select(g => new GatewayEntry(Text(Get(g, "Name")) ?? "", Text(Get(g, "Host")) ?? "", Get(g, "Weight") is JsonValue w && w.TryGetValue<int>(out var weight) ? weight : 0))
                .OrderByDescending(g => g.Weight)
                .ToList();
            sites.Add((name, Text(Get(site, "AllocatedIpv4")), Text(Get(site, "AllocatedIpv6")), gateways));
        }
        Program.Print($"{_name} -> deploy sites [{string.Join(", ", sites.Select(s => $"{s.Name} ({string.Join(", ", s.Gateways.Select(g => $"{g.Name} {g.Host}"))})"))}]");
        Reply(id, null);

        lock (_stateLock)
        {
            var deployed = new List<DeployedSite>();
            var reaching = new List<DeployedSite>();
            foreach (var (name, _, _, gateways) in sites)
            {
                var old = Find(name);
                var index = old?.CurrentGateway == null ? -1 : gateways.FindIndex(g => g.Name == old.CurrentGateway.Name);
                if (old != null && index >= 0 && old.State is SiteState.Up or SiteState.Connected)
                {
                    // Still on a gateway of the site: the tunnel and the gateway session stay.
                    old.Gateways = gateways;
                    old.Current = index;
                    deployed.Add(old);
                    continue;
                }
                var site = new DeployedSite(name, gateways);
                deployed.Add(site);
                if (site.State == SiteState.Connected)
                {
                    reaching.Add(site);
                }
            }
            _sites.Clear();
            _sites.AddRange(deployed);
            _ip4 = sites.Select(s => s.Ip4).FirstOrDefault(ip => !string.IsNullOrEmpty(ip));
            _ip6 = sites.Select(s => s.Ip6).FirstOrDefault(ip => !string.IsNullOrEmpty(ip));
            if (reaching.Count > 0)
            {
                SendStatus();
            }
            foreach (var site in reaching)
            {
                BringUp(site);
            }
            SendStatus();
        }
    }

    private void Disconnect(JsonNode? gateway)
    {
        var siteName = Text(Get(gateway, "SiteName"));
        var gatewayName = Text(Get(gateway, "GatewayName"));
        Program.Print($"{_name} -> disconnect site '{siteName}' gateway '{gatewayName}'");
        DeployedSite? site;
        lock (_stateLock)
        {
            site = siteName == null ? null : Find(siteName);
            if (site == null || site.CurrentGateway?.Name != gatewayName || site.State == SiteState.Down)
            {
                Program.Print($"{_name} site '{siteName}' is not on gateway '{gatewayName}': nothing to do");
                return;
            }
            site.Gateway = null;
            site.State = SiteState.Disconnected;
            SendStatus();
        }
        _ = Task.Delay(1000).ContinueWith(_ =>
        {
            lock (_stateLock)
            {
                if (!_sites.Contains(site) || site.State != SiteState.Disconnected)
                {
                    return;
                }
                site.Current = (site.Current + 1) % site.Gateways.Count;
                site.State = SiteState.Connected;
                SendStatus();
                BringUp(site);
                SendStatus();
            }
        });
    }

    private void BringUp(DeployedSite site)
    {
        site.State = SiteState.Up;
        var gateway = new Gateway(site.Name, _tokens, $"{_name} site '{site.Name}' gateway '{site.CurrentGateway!.Name}'");
        gateway.Push = message =>
        {
            lock (_stateLock)
            {
                if (site.Gateway == gateway && site.State == SiteState.Up)
                {
                    SendTo(site.Name, message);
                }
            }
        };
        site.Gateway = gateway;
    }

    private void SendToGateway(JsonObject? parameters)
    {
        var siteId = Text(parameters?["site-id"]);
        var id = Text(parameters?["id"]) ?? "staticid";
        if (parameters?["message"] is not JsonObject message || siteId == null)
        {
            Program.Print($"{_name} -> send-to without site-id or message: {parameters?.ToJsonString()}");
            return;
        }
        lock (_stateLock)
        {
            var site = Find(siteId);
            if (site is not { State: SiteState.Up } || site.Gateway == null)
            {
                Program.Print($"{_name} -> send-to site '{siteId}', which is not up: send-to-error");
                Send(Notification("send-to-error", new JsonArray(id, siteId)));
                return;
            }
            var answer = site.Gateway.Handle(message);
            if (answer != null)
            {
                SendTo(siteId, answer, id);
            }
        }
    }

    private void SendTo(string siteId, JsonNode message, string id = "staticid")
    {
        Send(Notification("send-to", new JsonObject { ["id"] = id, ["site-id"] = siteId, ["message"] = message }));
    }

    private void SendStatus()
    {
        var statuses = new JsonObject();
        foreach (var site in _sites)
        {
            var gateway = site.CurrentGateway;
            var reached = site.State is SiteState.Connected or SiteState.Up;
            statuses[site.Name] = new JsonObject
            {
                ["GatewayName"] = gateway?.Name,
                ["NatMode"] = reached ? "direct" : null,
                ["SiteState"] = (int)site.State,
                ["VpnErrorCode"] = 0,
                ["Status"] = site.State.ToString().ToLowerInvariant(),
                ["Host"] = reached ? gateway?.Host : null,
                ["Ip"] = reached ? HostPart(gateway?.Host) : null
            };
        }
        Program.Print($"{_name} <- status {{{string.Join(", ", _sites.Select(s => $"{s.Name}: {s.State} '{s.CurrentGateway?.Name}'"))}}} ip4 {_ip4}");
        Send(Notification("status", new JsonArray("staticid", statuses, _ip4, _ip6)));
    }

    private DeployedSite? Find(string name) => _sites.FirstOrDefault(s => s.Name == name);

    private void Reply(JsonNode? id, JsonNode? result)
    {
        if (id != null)
        {
            Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = result });
        }
    }

    private static JsonObject Notification(string method, JsonNode parameters) =>
        new() { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters };

    /// <summary>A property by name, PascalCase as the client writes it, or any other case.</summary>
    private static JsonNode? Get(JsonNode? node, string name) =>
        node is JsonObject obj
            ? obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value
            : null;

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>The host of "host", "host:port" or "[v6]:port".</summary>
    private static string? HostPart(string? host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return null;
        }
        if (host.StartsWith('['))
        {
            var end = host.IndexOf(']');
            return end > 0 ? host[1..end] : host;
        }
        return host.Count(c => c == ':') == 1 ? host[..host.IndexOf(':')] : host;
    }
}
