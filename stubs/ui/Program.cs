// STAND-IN for an outside program: the product's UI ("Empower" live app) and, optionally, the browser it opens.
// Written only from the client core's code in src/ (TcpServiceListener, WebsocketServerConnection.IsAuthorized,
// EmpowerLiveApp, EmpowerRpcService, EmpowerContractSender, SamlService); it is not the real UI.
//
// Wire, as read from the client:
//  - TCP 127.0.0.1:<port>, HTTP/1.1 websocket upgrade; with a token the client requires the subprotocol
//    `evsatix-ui.<token>` in Sec-WebSocket-Protocol, echoes it in the 101, and otherwise answers 403.
//  - JSON-RPC 2.0 (StreamJsonRpc, NewLineDelimitedMessageHandler + SystemTextJsonFormatter) over websocket text messages.
//    The client appends "\n" to every text message it reads, so we send exactly one JSON message per text message.
//    What the client writes is a newline-delimited byte stream cut into text messages by its writes, so we
//    reassemble and split it into complete JSON values here instead of trusting message boundaries.
//  - The client pushes notifications: setModel, storedSettings, webLink, samlLink, ping.
//
// Usage: ui --port P [--token T] [--wait SECONDS] [--timeout SECONDS]
//           [--browser-user USER --browser-password PW [--browser-ca CA.pem]] call1 call2 ...
//   call = method | method:<json params, array or object>     e.g. ready:[true,null] setLocale:["de"]
//   until:["text"] is no call: it waits until a printed line contains the text (e.g. "view":"Login")
//   sleep:[seconds] is no call either: it waits that long (e.g. while a stand-in is stopped or started)
//   next:["text"] is like until, but only for lines printed since the last call was sent
//   file:["path"] is no call either: it waits until the file exists (a signal from a test driving the stand-ins)
//   --timeout bounds each reply and until (120 s) and the websocket handshake (at most 10 s)
// Output (one line each): `http <status>`, `reply <method> <result>`, `error <method> <error>`,
//   `notify <method> <params>`, `request <method> <params>` (client→UI request, answered with -32601),
//   `closed ...`, `browser ...`.
// Exit: 0 all calls answered with results, 1 some call answered with an error, 2 usage,
//       3 connection/handshake refused or invalid, 4 timeout or connection lost while waiting for a reply.

using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UiStub;

internal static class Program
{
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly object OutLock = new();
    private static readonly ConcurrentDictionary<long, (string Method, TaskCompletionSource<JsonElement> Tcs)> Pending = new();
    private static readonly List<Task> BrowserTasks = new();
    private static readonly SemaphoreSlim SendLock = new(1, 1);

    private static WebSocket? _ws;
    private static string? _browserUser, _browserPassword, _browserCa;
    private static volatile bool _closed, _closing;

    private static readonly List<string> Printed = new();

    internal static void Out(string line)
    {
        lock (OutLock)
        {
            Printed.Add(line);
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }

    private static int Usage(string why)
    {
        Console.Error.WriteLine($"ui: {why}");
        Console.Error.WriteLine("usage: ui --port P [--token T] [--wait S] [--timeout S] [--browser-user U --browser-password PW [--browser-ca CA.pem]] method[:json-params] ...");
        return 2;
    }

    public static async Task<int> Main(string[] args)
    {
        int port = 0;
        string? token = null;
        double wait = 3, timeout = 120;
        var calls = new List<(string Method, string? Params)>();
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            try
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(Next()); break;
                    case "--token": token = Next(); break;
                    case "--wait": wait = double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--timeout": timeout = double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--browser-user": _browserUser = Next(); break;
                    case "--browser-password": _browserPassword = Next(); break;
                    case "--browser-ca": _browserCa = Next(); break;
                    default:
                        if (args[i].StartsWith("--")) return Usage($"unknown option {args[i]}");
                        var colon = args[i].IndexOf(':');
                        var method = colon < 0 ? args[i] : args[i][..colon];
                        var p = colon < 0 ? null : args[i][(colon + 1)..];
                        if (p != null)
                        {
                            using var doc = JsonDocument.Parse(p);
                            if (doc.RootElement.ValueKind is not (JsonValueKind.Array or JsonValueKind.Object))
                                return Usage($"params of {method} must be a JSON array or object");
                        }
                        calls.Add((method, p));
                        break;
                }
            }
            catch (Exception e) when (e is ArgumentException or FormatException or JsonException)
            {
                return Usage(e.Message);
            }
        }
        if (port <= 0) return Usage("--port is required");

        var ws = await ConnectAsync(port, token, Math.Min(10, timeout));
        if (ws == null) return 3;
        _ws = ws;

        var receiver = Task.Run(ReceiveLoopAsync);
        var exit = 0;
        long id = 0;
        var mark = 0;
        foreach (var (method, p) in calls)
        {
            if (method is "until" or "next")
            {
                // pseudo call until:["text"]: waits until a printed line (e.g. a setModel) contains the text
                var text = JsonDocument.Parse(p ?? "[\"\"]").RootElement[0].GetString()!;
                var end = DateTime.UtcNow.AddSeconds(timeout);
                var from = method == "next" ? mark : 0;
                bool Seen() { lock (OutLock) return Printed.Skip(from).Any(l => l.Contains(text)); }
                while (!Seen() && DateTime.UtcNow < end && !_closed) await Task.Delay(50);
                if (!Seen())
                {
                    Out($"timeout {method} {text}");
                    exit = 4;
                    break;
                }
                continue;
            }
            if (method == "file")
            {
                var path = JsonDocument.Parse(p!).RootElement[0].GetString()!;
                var end = DateTime.UtcNow.AddSeconds(timeout);
                while (!File.Exists(path) && DateTime.UtcNow < end && !_closed) await Task.Delay(50);
                continue;
            }
            if (method == "sleep")
            {
                await Task.Delay(TimeSpan.FromSeconds(JsonDocument.Parse(p ?? "[1]").RootElement[0].GetDouble()));
                continue;
            }
            lock (OutLock) mark = Printed.Count;
            var myId = ++id;
            var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            Pending[myId] = (method, tcs);
            var msg = $"{{\"jsonrpc\":\"2.0\",\"id\":{myId},\"method\":{JsonSerializer.Serialize(method)}" +
                      (p == null ? "" : $",\"params\":{p}") + "}";
            if (!await SendAsync(msg))
            {
                Out($"closed before {method} could be sent");
                return 4;
            }
            var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(timeout)));
            if (done != tcs.Task)
            {
                Out($"timeout {method}");
                exit = 4;
                break;
            }
            if (tcs.Task.IsFaulted)
            {
                Out($"lost {method}");
                exit = 4;
                break;
            }
            var reply = tcs.Task.Result;
            if (reply.TryGetProperty("error", out var err))
            {
                Out($"error {method} {Json(err)}");
                exit = Math.Max(exit, 1);
            }
            else
            {
                Out($"reply {method} {(reply.TryGetProperty("result", out var res) ? Json(res) : "null")}");
            }
        }

        if (exit != 4 && !_closed)
            await Task.WhenAny(receiver, Task.Delay(TimeSpan.FromSeconds(wait)));

        Task[] browsers;
        lock (BrowserTasks) browsers = BrowserTasks.ToArray();
        if (browsers.Length > 0)
            await Task.WhenAny(Task.WhenAll(browsers), Task.Delay(TimeSpan.FromSeconds(90)));

        _closing = true;
        try
        {
            if (ws.State == WebSocketState.Open)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token);
            }
        }
        catch (Exception) { /* the client may already be gone */ }
        ws.Dispose();
        return exit;
    }

    internal static string Json(JsonElement e) => JsonSerializer.Serialize(e, Compact);

    // --- websocket handshake (hand-written so the exact status and headers of the client's reply are visible) ---
    private static async Task<WebSocket?> ConnectAsync(int port, string? token, double handshakeSeconds)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(IPAddress.Loopback, port);
        }
        catch (SocketException e)
        {
            Out($"connect failed {e.SocketErrorCode}");
            return null;
        }
        var stream = tcp.GetStream();
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var protocol = token == null ? null : "evsatix-ui." + token;
        var req = new StringBuilder()
            .Append("GET / HTTP/1.1\r\n")
            .Append($"Host: 127.0.0.1:{port}\r\n")
            .Append("Upgrade: websocket\r\n")
            .Append("Connection: Upgrade\r\n")
            .Append($"Sec-WebSocket-Key: {key}\r\n")
            .Append("Sec-WebSocket-Version: 13\r\n")
            .Append(protocol == null ? "" : $"Sec-WebSocket-Protocol: {protocol}\r\n")
            .Append("\r\n").ToString();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(req));

        // Read byte by byte up to the blank line so no websocket frame is swallowed. Lenient about line ends
        // (the client's status text carries a stray "\r").
        var head = new List<byte>();
        var one = new byte[1];
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(handshakeSeconds)))
        {
            try
            {
                while (true)
                {
                    var n = await stream.ReadAsync(one, cts.Token);
                    if (n == 0) break;
                    head.Add(one[0]);
                    var c = head.Count;
                    if (c >= 2 && head[c - 1] == '\n' && (head[c - 2] == '\n' || (c >= 3 && head[c - 2] == '\r' && head[c - 3] == '\n')))
                        break;
                    if (c > 65536) break;
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException)
            {
                // fall through with what we have
            }
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var statusParts = lines.Count > 0 ? lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries) : [];
        if (statusParts.Length < 2 || !int.TryParse(statusParts[1], out var status))
        {
            Out(head.Count == 0 ? "http none" : $"http bad-status-line {JsonSerializer.Serialize(lines[0])}");
            tcp.Dispose();
            return null;
        }
        Out($"http {status}");
        if (status != 101)
        {
            tcp.Dispose();
            return null;
        }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in lines.Skip(1))
        {
            var i = l.IndexOf(':');
            if (i > 0) headers[l[..i].Trim()] = l[(i + 1)..].Trim();
        }
        var expectedAccept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        if (!headers.TryGetValue("Sec-WebSocket-Accept", out var accept) || accept != expectedAccept)
        {
            Out($"handshake bad-accept {JsonSerializer.Serialize(accept)}");
            tcp.Dispose();
            return null;
        }
        headers.TryGetValue("Sec-WebSocket-Protocol", out var gotProtocol);
        if (gotProtocol != protocol)
        {
            // A browser fails the connection if the server picks no subprotocol, or one that was not offered.
            Out($"handshake bad-protocol {JsonSerializer.Serialize(gotProtocol)}");
            tcp.Dispose();
            return null;
        }
        return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions
        {
            IsServer = false,
            SubProtocol = protocol,
            KeepAliveInterval = TimeSpan.FromSeconds(5), // the client drops a peer it has not heard from for 15 s
        });
    }

    private static async Task<bool> SendAsync(string json)
    {
        await SendLock.WaitAsync();
        try
        {
            await _ws!.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            SendLock.Release();
        }
    }

    private static async Task ReceiveLoopAsync()
    {
        var ws = _ws!;
        var buffer = new byte[64 * 1024];
        var bytes = new List<byte>();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    Out($"closed {(int?)r.CloseStatus} {JsonSerializer.Serialize(r.CloseStatusDescription)}");
                    break;
                }
                bytes.AddRange(buffer.AsSpan(0, r.Count).ToArray());
                if (!r.EndOfMessage) continue;
                foreach (var value in ExtractJsonValues(bytes))
                    Dispatch(value);
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException or OperationCanceledException)
        {
            if (!_closing) Out($"closed {e.GetType().Name} {JsonSerializer.Serialize(e.Message)}");
        }
        _closed = true;
        foreach (var kv in Pending)
            kv.Value.Tcs.TrySetException(new IOException("connection closed"));
    }

    // Splits complete top-level JSON values off the front of the byte buffer; leaves an incomplete tail in it.
    private static List<JsonElement> ExtractJsonValues(List<byte> bytes)
    {
        var result = new List<JsonElement>();
        var data = bytes.ToArray();
        var consumed = 0;
        while (true)
        {
            var start = consumed;
            while (start < data.Length && data[start] is (byte)' ' or (byte)'\n' or (byte)'\r' or (byte)'\t') start++;
            if (start >= data.Length) { consumed = data.Length; break; }
            var reader = new Utf8JsonReader(data.AsSpan(start), isFinalBlock: false, state: default);
            try
            {
                if (!reader.Read() || !reader.TrySkip()) break; // incomplete: wait for more
            }
            catch (JsonException e)
            {
                // Not JSON: report it and drop the current line.
                var nl = Array.IndexOf(data, (byte)'\n', start);
                var end = nl < 0 ? data.Length : nl + 1;
                Out($"garbage {JsonSerializer.Serialize(Encoding.UTF8.GetString(data, start, end - start))} ({e.Message})");
                consumed = end;
                continue;
            }
            var len = (int)reader.BytesConsumed;
            using var doc = JsonDocument.Parse(data.AsMemory(start, len));
            result.Add(doc.RootElement.Clone());
            consumed = start + len;
        }
        bytes.RemoveRange(0, consumed);
        return result;
    }

    private static void Dispatch(JsonElement msg)
    {
        if (msg.ValueKind != JsonValueKind.Object)
        {
            Out($"garbage {Json(msg)}");
            return;
        }
        var hasMethod = msg.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String;
        var hasId = msg.TryGetProperty("id", out var idEl) && idEl.ValueKind != JsonValueKind.Null;
        var p = msg.TryGetProperty("params", out var pe) ? Json(pe) : "null";
        if (hasMethod && hasId)
        {
            // The client is not known to call the UI; answer like a UI that does not implement the method.
            Out($"request {m.GetString()} {p}");
            _ = SendAsync($"{{\"jsonrpc\":\"2.0\",\"id\":{idEl.GetRawText()},\"error\":{{\"code\":-32601,\"message\":\"Method not found\"}}}}");
            return;
        }
        if (hasMethod)
        {
            var method = m.GetString()!;
            Out($"notify {method} {p}");
            if (method == "samlLink" && _browserUser != null)
            {
                var url = FindUrl(pe);
                if (url == null)
                {
                    Out("browser no-url-in-samlLink");
                    return;
                }
                var t = Task.Run(() => Browser.RunAsync(url, _browserUser, _browserPassword ?? "", _browserCa));
                lock (BrowserTasks) BrowserTasks.Add(t);
            }
            return;
        }
        if (hasId && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt64(out var id) && Pending.TryRemove(id, out var pending))
        {
            pending.Tcs.TrySetResult(msg);
            return;
        }
        Out($"unmatched {Json(msg)}");
    }

    // WeblinkContract is not in the repo: take the first http(s) URL string anywhere in the params.
    private static string? FindUrl(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.String:
                var s = e.GetString()!;
                return s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? s : null;
            case JsonValueKind.Array:
                foreach (var x in e.EnumerateArray())
                    if (FindUrl(x) is { } u) return u;
                return null;
            case JsonValueKind.Object:
                foreach (var x in e.EnumerateObject())
                    if (FindUrl(x.Value) is { } u) return u;
                return null;
            default:
                return null;
        }
    }
}

// Plays the browser the UI would open for a samlLink: follows redirects, keeps cookies, fills and submits the first
// HTML form of each page (username/password inputs get the given credentials; auto-submit forms are submitted as
// they are), until the result has been delivered to a loopback listener (a SAMLResponse form post, or a redirect
// carrying code/id_token/access_token/SAMLResponse), or a page has neither a redirect nor a form.
internal static class Browser
{
    private const int MaxSteps = 25;

    public static async Task RunAsync(string url, string user, string password, string? caFile)
    {
        try
        {
            await RunCoreAsync(url, user, password, caFile);
        }
        catch (Exception e)
        {
            Program.Out($"browser failed {e.GetType().Name} {JsonSerializer.Serialize(e.Message)}");
        }
    }

    private static async Task RunCoreAsync(string url, string user, string password, string? caFile)
    {
        X509Certificate2? ca = caFile == null ? null : X509Certificate2.CreateFromPemFile(caFile);
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = true,
            CookieContainer = new CookieContainer(),
            UseProxy = false,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    if (ca == null) return true; // no CA given: accept any certificate (local test setup)
                    if (cert == null) return false;
                    using var chain = new X509Chain();
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.Add(ca);
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Host name mismatches are tolerated (loopback tests use IPs); only the chain is checked.
                    return chain.Build(new X509Certificate2(cert));
                },
            },
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64) evsatix-ui-stand-in");
        http.DefaultRequestHeaders.Accept.ParseAdd("text/html,application/xhtml+xml,*/*;q=0.8");

        Program.Out($"browser open {url}");
        var request = new HttpRequestMessage(HttpMethod.Get, StripFragment(new Uri(url)));
        for (var step = 0; step < MaxSteps; step++)
        {
            var uri = request.RequestUri!;
            var delivering = uri.IsLoopback && IsDelivery(request);
            using var response = await http.SendAsync(request);
            var status = (int)response.StatusCode;
            Program.Out($"browser {request.Method} {uri} {status}");
            var body = await response.Content.ReadAsStringAsync();
            if (delivering)
            {
                Program.Out($"browser delivered {status}");
                return;
            }
            if (status is >= 300 and < 400 && response.Headers.Location != null)
            {
                var next = StripFragment(new Uri(uri, response.Headers.Location));
                if (status is 307 or 308 && request.Method != HttpMethod.Get)
                {
                    var again = new HttpRequestMessage(request.Method, next);
                    if (request.Content != null)
                        again.Content = new ByteArrayContent(await request.Content.ReadAsByteArrayAsync()) { Headers = { ContentType = request.Content.Headers.ContentType } };
                    request = again;
                }
                else
                {
                    request = new HttpRequestMessage(HttpMethod.Get, next);
                }
                continue;
            }
            var form = HtmlForm.ParseFirst(body, uri);
            if (form == null)
            {
                Program.Out($"browser end {status} no-form");
                return;
            }
            foreach (var f in form.Fields)
            {
                if (f.Name.Equals("username", StringComparison.OrdinalIgnoreCase)) f.Value = user;
                else if (f.Name.Equals("password", StringComparison.OrdinalIgnoreCase)) f.Value = password;
            }
            Program.Out($"browser form {form.Method} {form.Action} [{string.Join(",", form.Fields.Select(f => f.Name))}]");
            var pairs = form.Fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).ToList();
            if (form.Method == "POST")
            {
                request = new HttpRequestMessage(HttpMethod.Post, form.Action) { Content = new FormUrlEncodedContent(pairs) };
            }
            else
            {
                var q = string.Join("&", pairs.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
                request = new HttpRequestMessage(HttpMethod.Get, new UriBuilder(form.Action) { Query = q }.Uri);
            }
        }
        Program.Out("browser gave-up too-many-steps");
    }

    private static Uri StripFragment(Uri u) => string.IsNullOrEmpty(u.Fragment) ? u : new UriBuilder(u) { Fragment = "" }.Uri;

    private static readonly string[] ResultKeys = ["SAMLResponse", "code", "id_token", "access_token"];

    private static bool IsDelivery(HttpRequestMessage request)
    {
        var query = request.RequestUri!.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => Uri.UnescapeDataString(kv.Split('=')[0]));
        if (query.Any(k => ResultKeys.Contains(k))) return true;
        if (request.Content is FormUrlEncodedContent c)
        {
            var body = c.ReadAsStringAsync().GetAwaiter().GetResult();
            return body.Split('&').Select(kv => Uri.UnescapeDataString(kv.Split('=')[0].Replace('+', ' '))).Any(k => ResultKeys.Contains(k));
        }
        return false;
    }
}

internal sealed class HtmlForm
{
    public sealed class Field(string name, string value)
    {
        public string Name { get; } = name;
        public string Value { get; set; } = value;
    }

    public required Uri Action { get; init; }
    public required string Method { get; init; }
    public List<Field> Fields { get; } = new();

    private static readonly Regex FormRx = new(@"<form\b([^>]*)>(.*?)(?:</form\s*>|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex ControlRx = new(@"<(input|button)\b([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex AttrRx = new(@"([^\s=/>""']+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+)))?", RegexOptions.Singleline);

    public static HtmlForm? ParseFirst(string html, Uri baseUri)
    {
        var fm = FormRx.Match(html);
        if (!fm.Success) return null;
        var attrs = Attrs(fm.Groups[1].Value);
        var action = attrs.TryGetValue("action", out var a) && !string.IsNullOrWhiteSpace(a) ? new Uri(baseUri, a) : baseUri;
        var method = attrs.TryGetValue("method", out var m) && string.Equals(m, "post", StringComparison.OrdinalIgnoreCase) ? "POST" : "GET";
        var form = new HtmlForm { Action = action, Method = method };
        var submitTaken = false;
        foreach (Match cm in ControlRx.Matches(fm.Groups[2].Value))
        {
            var ca = Attrs(cm.Groups[2].Value);
            if (!ca.TryGetValue("name", out var name) || string.IsNullOrEmpty(name) || ca.ContainsKey("disabled")) continue;
            var isButton = cm.Groups[1].Value.Equals("button", StringComparison.OrdinalIgnoreCase);
            var type = (ca.GetValueOrDefault("type") ?? (isButton ? "submit" : "text")).ToLowerInvariant();
            var value = ca.GetValueOrDefault("value") ?? (type is "checkbox" or "radio" ? "on" : "");
            switch (type)
            {
                case "submit" or "image":
                    if (submitTaken) continue; // a browser sends only the clicked button: take the first one
                    submitTaken = true;
                    break;
                case "checkbox" or "radio":
                    if (!ca.ContainsKey("checked")) continue;
                    break;
                case "reset" or "button" or "file":
                    continue;
            }
            form.Fields.Add(new Field(name, value));
        }
        return form;
    }

    private static Dictionary<string, string?> Attrs(string s)
    {
        var d = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in AttrRx.Matches(s))
        {
            var key = m.Groups[1].Value;
            if (d.ContainsKey(key)) continue;
            string? v = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? m.Groups[4].Value : null;
            d[key] = v == null ? null : WebUtility.HtmlDecode(v);
        }
        return d;
    }
}
