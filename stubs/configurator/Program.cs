// STAND-IN for an outside program: the configurator of the headless service.
// Written only from the client core's code in src/ (ServiceApp, ServiceListener, JsonRpcFactory,
// ConfiguratorJsonRpcService); it is not the real configurator.
//
// Wire, as read from the client: the service's local socket carries JSON-RPC 2.0 (StreamJsonRpc,
// NewLineDelimitedMessageHandler + SystemTextJsonFormatter), one JSON message per line ("\n").
// Methods (JsonRpcMethod names): send-config (one object), get-config, remove-config, request-reload,
// get-status (none, or one object), logout.
//
// Usage: configurator --socket PATH [--timeout SECONDS] METHOD [JSON-PARAMS]
//   JSON-PARAMS (object or array) is sent as "params" exactly as given; without it "params" is left out.
// Prints the response line as received. Exit: 0 result, 1 JSON-RPC error, 2 usage, 3 connect failed,
// 4 no response (timeout or connection closed).

using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ConfiguratorStub;

internal static class Program
{
    private static int Usage(string why)
    {
        Console.Error.WriteLine($"configurator: {why}");
        Console.Error.WriteLine("usage: configurator --socket PATH [--timeout SECONDS] METHOD [JSON-PARAMS]");
        return 2;
    }

    public static async Task<int> Main(string[] args)
    {
        string? socketPath = null, method = null, parameters = null;
        double timeout = 60;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--socket" when i + 1 < args.Length: socketPath = args[++i]; break;
                case "--timeout" when i + 1 < args.Length:
                    if (!double.TryParse(args[++i], System.Globalization.CultureInfo.InvariantCulture, out timeout)) return Usage("bad --timeout");
                    break;
                default:
                    if (args[i].StartsWith("--")) return Usage($"unknown or incomplete option {args[i]}");
                    if (method == null) method = args[i];
                    else if (parameters == null) parameters = args[i];
                    else return Usage("too many arguments");
                    break;
            }
        }
        if (socketPath == null) return Usage("--socket is required");
        if (method == null) return Usage("METHOD is required");
        if (parameters != null)
        {
            try
            {
                using var doc = JsonDocument.Parse(parameters);
                if (doc.RootElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
                    return Usage("JSON-PARAMS must be an object or an array");
                parameters = doc.RootElement.GetRawText().ReplaceLineEndings(" "); // must stay on one line
            }
            catch (JsonException e)
            {
                return Usage($"JSON-PARAMS is not JSON: {e.Message}");
            }
        }

        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath));
        }
        catch (SocketException e)
        {
            Console.Error.WriteLine($"configurator: cannot connect to {socketPath}: {e.SocketErrorCode}");
            return 3;
        }

        await using var stream = new NetworkStream(socket, ownsSocket: false);
        const int id = 1;
        var request = $"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"method\":{JsonSerializer.Serialize(method)}" +
                      (parameters == null ? "" : $",\"params\":{parameters}") + "}\n";
        await stream.WriteAsync(Encoding.UTF8.GetBytes(request));
        await stream.FlushAsync();

        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
        try
        {
            while (true)
            {
                var line = await reader.ReadLineAsync(cts.Token);
                if (line == null)
                {
                    Console.Error.WriteLine("configurator: connection closed without a response");
                    return 4;
                }
                if (line.Trim().Length == 0) continue;
                JsonElement msg;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    msg = doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    Console.Error.WriteLine($"configurator: ignoring non-JSON line: {line}");
                    continue;
                }
                var isOurs = msg.ValueKind == JsonValueKind.Object
                             && msg.TryGetProperty("id", out var rid) && rid.ValueKind == JsonValueKind.Number
                             && rid.TryGetInt32(out var n) && n == id
                             && !msg.TryGetProperty("method", out _);
                if (!isOurs)
                {
                    Console.Error.WriteLine($"configurator: ignoring other message: {line}");
                    continue;
                }
                Console.Out.WriteLine(line);
                return msg.TryGetProperty("error", out _) ? 1 : 0;
            }
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine($"configurator: no response within {timeout} s");
            return 4;
        }
        catch (IOException e)
        {
            Console.Error.WriteLine($"configurator: connection failed: {e.Message}");
            return 4;
        }
    }
}
