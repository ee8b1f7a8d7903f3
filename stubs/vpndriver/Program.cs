// STAND-IN for the VPN driver process and the gateways behind it, written only from the client core's code in src/
// (VpnDriverCommunication, VpnDriverRpcService, VpnRpc, VpnDriver, VpnDriverControlChannel, ControlChannelClient,
// ControlChannelClientRpcService, TokenParser); it is not the real driver and opens no tunnel.
//
// Usage: vpndriver --controller-key PEM [--port PORT] [--commands FILE]
//   Listens on 127.0.0.1:PORT (default 29100): one JSON-RPC 2.0 message per line ('\n'), the client's
//   TcpTextCommunicationFactory ("--vpn-driver localhost:29100"). Several client connections may be open at once.
//   --controller-key: the controller stand-in's token-signing public key (<state>/token-signing-public.pem, ES256);
//   it is read again at each check, so the controller may start later.
//   Prints "vpndriver: listening on 127.0.0.1:PORT" when ready, then one line per event.
//
// Commands, one a line, read from stdin and (with --commands) from lines appended to FILE after the start (the file is
// polled every 200 ms; lines already in it at the start are skipped). Stdin at EOF is fine (e.g. < /dev/null); when
// started with '&' from an interactive shell, give it '< /dev/null' or a pipe so that it does not stop on the terminal.
// Each command prints one "vpndriver: ..." line saying on how many connections it was sent.
//   push <site> <json>   sends <json> (a JSON-RPC request or notification; "jsonrpc":"2.0" is added if missing) to the
//                        client as from that site's gateway, in a "send-to" notification, on every connection where
//                        that site is deployed and up. The client's answer to a request is printed.
//                        Requests the client's ControlChannelClientRpcService takes (params one object):
//                          {"id":1,"method":"reason","params":{"message":"Why?","actionIdentifier":"a1","claimSuffix":"reason1","displayName":"Intranet"}}
//                          {"id":2,"method":"password-authentication","params":{"message":"..","actionIdentifier":"a2","claimSuffix":"pw1","providerId":"<provider id>","displayName":".."}}
//                          {"id":5,"method":"otp-authentication","params":{"message":"..","actionIdentifier":"m1","claimSuffix":"mfa1","providerId":"<provider id>"}}
//                            (an MFA remedy: its kind - code, push or FIDO2 - is the user's second factor at the controller)
//                          {"id":3,"method":"display-message","params":{"message":"Hello","actionIdentifier":"a3"}}
//                          {"id":4,"method":"send-logs","params":{"id":"<upload id>","hostname":"gateway-1"}}
//                          {"method":"app-update","params":{"apps":{"<entitlement>":{"displayName":"..","status":"Available|Remedy|Blocked",
//                            "appData":{"name":"Wiki","url":"https://..","description":"..","groupName":"..","colorCode":".."},
//                            "remedies":[{"type":"Reason|PasswordAuthentication|DisplayMessage|OtpAuthentication","active":true,
//                            "actionIdentifier":"r1","message":"..","claimSuffix":"..","providerId":".."}]}}}}
//   pause | resume       sends the driver notification "pause" / "resume" to every connection.
//   send <json>          sends <json> as is, as a driver -> client line, to every connection (e.g. "error",
//                        "network-idle-status", "send-to-error", "status", "hello", "log").
//   revoke <token-id>    the gateways then answer login / update-tokens carrying that claims or entitlement token
//                        (jti) with ClaimsTokenRevoked (8) / EntitlementTokenRevoked (7).

using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace VpnDriverStub;

public static class Program
{
    private static readonly List<ClientConnection> Connections = new();
    private static readonly object PrintLock = new();

    public static void Print(string line)
    {
        lock (PrintLock)
        {
            Console.Out.WriteLine("vpndriver: " + line);
            Console.Out.Flush();
        }
    }

    private static int Usage(string why)
    {
        Console.Error.WriteLine($"vpndriver: {why}");
        Console.Error.WriteLine("usage: vpndriver --controller-key PEM [--port PORT] [--commands FILE]");
        return 2;
    }

    public static async Task<int> Main(string[] args)
    {
        var port = 29100;
        string? keyPath = null, commandsPath = null;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out port) && port is > 0 and < 65536:
                    i++;
                    break;
                case "--controller-key" when i + 1 < args.Length:
                    keyPath = args[++i];
                    break;
                case "--commands" when i + 1 < args.Length:
                    commandsPath = args[++i];
                    break;
                default:
                    return Usage($"bad argument '{args[i]}'");
            }
        }
        if (keyPath == null)
        {
            return Usage("--controller-key is required");
        }

        var tokens = new TokenChecker(Path.GetFullPath(keyPath));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Print($"listening on 127.0.0.1:{port}");

        _ = Task.Run(() => ReadCommands(Console.In));
        if (commandsPath != null)
        {
            _ = Task.Run(() => FollowCommandFile(commandsPath));
        }

        while (true)
        {
            var socket = await listener.AcceptTcpClientAsync();
            var connection = new ClientConnection(socket, tokens);
            lock (Connections)
            {
                Connections.Add(connection);
            }
            _ = Task.Run(async () =>
            {
                await connection.RunAsync();
                lock (Connections)
                {
                    Connections.Remove(connection);
                }
            });
        }
    }

    private static async Task ReadCommands(TextReader reader)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            Execute(line);
        }
    }

    /// <summary>Executes the complete lines appended to <paramref name="path"/> (polled; restarts if it is truncated).</summary>
    private static async Task FollowCommandFile(string path)
    {
        long position = File.Exists(path) ? new FileInfo(path).Length : 0;
        var pending = "";
        while (true)
        {
            await Task.Delay(200);
            if (!File.Exists(path))
            {
                position = 0;
                continue;
            }
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length < position)
            {
                position = 0;
                pending = "";
            }
            if (stream.Length == position)
            {
                continue;
            }
            stream.Seek(position, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            pending += await reader.ReadToEndAsync();
            position = stream.Length;
            int newline;
            while ((newline = pending.IndexOf('\n')) >= 0)
            {
                Execute(pending[..newline]);
                pending = pending[(newline + 1)..];
            }
        }
    }

    private static void Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#'))
        {
            return;
        }
        var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
        var rest = parts.Length > 1 ? parts[1] : "";
        ClientConnection[] connections;
        lock (Connections)
        {
            connections = Connections.ToArray();
        }
        try
        {
            switch (parts[0])
            {
                case "push":
                {
                    var siteAndMessage = rest.Split(' ', 2, StringSplitOptions.TrimEntries);
                    if (siteAndMessage.Length != 2 || JsonNode.Parse(siteAndMessage[1]) is not JsonObject message)
                    {
                        Print("command error: usage: push <site> <json-rpc message>");
                        return;
                    }
                    message["jsonrpc"] ??= "2.0";
                    var sent = connections.Count(c => c.PushFromGateway(siteAndMessage[0], message));
                    Print($"push to site '{siteAndMessage[0]}': sent on {sent} connection(s)");
                    break;
                }
                case "pause":
                case "resume":
                    foreach (var connection in connections)
                    {
                        connection.Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = parts[0] });
                    }
                    Print($"{parts[0]}: sent on {connections.Length} connection(s)");
                    break;
                case "send":
                {
                    if (JsonNode.Parse(rest) is not JsonObject message)
                    {
                        Print("command error: usage: send <json-rpc message>");
                        return;
                    }
                    foreach (var connection in connections)
                    {
                        connection.Send(message);
                    }
                    Print($"send: sent on {connections.Length} connection(s)");
                    break;
                }
                case "revoke" when rest.Length > 0:
                    TokenChecker.Revoke(rest);
                    Print($"revoked token '{rest}'");
                    break;
                default:
                    Print($"command error: unknown command '{line}'");
                    break;
            }
        }
        catch (System.Text.Json.JsonException e)
        {
            Print($"command error: bad JSON: {e.Message}");
        }
    }
}
