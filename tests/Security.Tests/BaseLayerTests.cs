using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Http;
using Shared.Ssl;
using Shared.Utility.Json;
using Shared.Websocket;

namespace Security.Tests
{
    public class BaseLayerTests
    {
        [Fact]
        public void WebsocketFrameWithExtendedLengthIsMaskedAndParsedBack()
        {
            var payload = Encoding.UTF8.GetBytes(new string('x', 300));
            var frame = WebsocketFrameConstructor.ConstructFrame(WebsocketOpcode.Text, payload, true, true);
            var octets = WebsocketFrameSerializer.SerializeFrame(frame);

            var parsed = WebsocketFrameParser.Parse(octets);
            WebsocketFrameParser.ParseExtended(ref parsed, octets);

            Assert.True(parsed.IsFin);
            Assert.Equal(WebsocketOpcode.Text, parsed.Opcode);
            Assert.Equal(2, parsed.PayloadLengthHeaderExtraOctetCount);
            Assert.Equal(300UL, parsed.PayloadLength);
            Assert.Equal(frame.MaskingKey, parsed.MaskingKey);
            Assert.NotEqual(payload, octets.Skip(parsed.PayloadOffset).ToArray());
            var unmasked = new byte[300];
            WebsocketMasking.UnmaskPayload(octets, parsed.PayloadOffset, 300, unmasked, 0, parsed.MaskingKey);
            Assert.Equal(payload, unmasked);
        }

        [Fact]
        public async Task TextLinesAreSplitAcrossAndWithinChunks()
        {
            var lines = new TextLineStreamToMessageCommunication(new ChunkCommunication("{\"a\":", "1}\n{\"b\":2}\n{\"c\"", ":3}\n"));

            Assert.Equal("{\"a\":1}", await lines.ReadMessageAsync());
            Assert.Equal("{\"b\":2}", await lines.ReadMessageAsync());
            Assert.Equal("{\"c\":3}", await lines.ReadMessageAsync());
        }

        [Fact]
        public async Task TextLinesKeepACharacterSplitAcrossChunks()
        {
            var octets = Encoding.UTF8.GetBytes("{\"a\":\"\u00e9\"}\n");
            var lines = new TextLineStreamToMessageCommunication(new OctetCommunication(octets[..7], octets[7..]));

            Assert.Equal("{\"a\":\"\u00e9\"}", await lines.ReadMessageAsync());
        }

        [Fact]
        public void TextLineStreamReadsAtTheOffsetAndNoMoreThanTheCount()
        {
            var stream = new TextLineStreamToMessageCommunication(new ChunkCommunication("abcdef\n", "\u00e9\n")).AsStream();
            var buffer = new byte[8];

            Assert.Equal(3, stream.Read(buffer, 2, 3));
            Assert.Equal("\0\0abc\0\0\0", Encoding.UTF8.GetString(buffer));
            Assert.Equal(3, stream.Read(buffer, 5, 3));
            Assert.Equal("\0\0abcdef", Encoding.UTF8.GetString(buffer));
            Assert.Equal(1, stream.Read(buffer, 1, 7));
            Assert.Equal("\0\nabcdef", Encoding.UTF8.GetString(buffer));

            Assert.Equal(1, stream.Read(buffer, 0, 1));
            Assert.Equal(2, stream.Read(buffer, 1, 7));
            Assert.Equal("\u00e9\n", Encoding.UTF8.GetString(buffer, 0, 3));
        }

        [Fact]
        public void RpcRequestRunsWithAnUncancelledToken()
        {
            var communication = new OctetCommunication(Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"IsCancelled\"}\n"));
            using var rpc = JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(communication), "Test", new TokenService());
            rpc.StartListening();

            Assert.True(SpinWait.SpinUntil(() => communication.Sent.Count > 0, 5000));
            Assert.Contains("\"result\":false", Encoding.UTF8.GetString(communication.Sent[0]));
        }

        [Fact]
        public void NoFractionDateTimeIsWrittenWithItsZoneAndReadBack()
        {
            var options = new JsonSerializerOptions { Converters = { new NoFractionDateTimeConverter() } };
            var utc = new DateTime(2024, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc);
            var unspecified = new DateTime(2024, 1, 2, 3, 4, 5, 678, DateTimeKind.Unspecified);
            var local = new DateTime(2024, 1, 2, 3, 4, 5, 678, DateTimeKind.Local);

            Assert.Equal("\"2024-01-02T03:04:05.678Z\"", JsonSerializer.Serialize(utc, options));
            Assert.Equal("\"2024-01-02T03:04:05.678\"", JsonSerializer.Serialize(unspecified, options));
            Assert.Matches(@"^2024-01-02T03:04:05\.678[+-]\d\d:\d\d$", JsonSerializer.Deserialize<string>(JsonSerializer.Serialize(local, options)));
            foreach (var value in new[] { utc, unspecified, local })
            {
                Assert.Equal(value, JsonSerializer.Deserialize<DateTime>(JsonSerializer.Serialize(value, options), options));
            }
        }

        [Fact]
        public void ContentEqualListsAndDictionariesAreOneHashKey()
        {
            Assert.Single(new HashSet<ComparableList> { new(new[] { "a", "b" }), new(new[] { "b", "a" }) });
            Assert.Single(new HashSet<ComparableDictionary>
            {
                new(new Dictionary<string, object> { { "a", "1" }, { "b", "2" } }),
                new(new Dictionary<string, object> { { "b", "2" }, { "a", "1" } }),
            });
        }

        [Fact]
        public void HttpResponseAfterAnInterimResponseIsTheFinalOne()
        {
            var response = new HttpResponseReader().FeedData(Encoding.ASCII.GetBytes(
                "HTTP/1.1 100 Continue\r\n\r\nHTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok"));

            Assert.Equal(200, response.Code.Code);
            Assert.Equal("ok", response.Body);
        }

        [Fact]
        public void SocketConnectFailsWhenRefusedOrUnansweredAndASilentPeerTimesOut()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using var silent = new SocketCommunication(new Uri($"http://127.0.0.1:{port}"), 1, "silent");
            silent.Connect();
            using var peer = listener.AcceptSocket();
            listener.Stop();

            using var refused = new SocketCommunication(new Uri($"http://127.0.0.1:{port}"), 1, "refused");
            Assert.Throws<IOException>(() => refused.Connect());
            Assert.True(Task.Run(() => Assert.Throws<IOException>(() => silent.Read())).Wait(5000));

            var full = new TcpListener(IPAddress.Loopback, 0);
            full.Start(0);
            var fullUri = new Uri($"http://127.0.0.1:{((IPEndPoint)full.LocalEndpoint).Port}");
            using var queued = new SocketCommunication(fullUri, 1, "queued");
            queued.Connect();
            using var unanswered = new SocketCommunication(fullUri, 1, "unanswered");
            Assert.True(Task.Run(() => Assert.Throws<IOException>(() => unanswered.Connect())).Wait(5000));
            full.Stop();
        }

        [Fact]
        public void ControlChannelSendsEachCompleteLineAsItsOwnMessage()
        {
            var driver = new DriverCommunication();
            var channel = new VpnDriverControlChannel(driver, "Office");

            channel.SendMessage("{\"id\":1,\"result\":null}\n{\"id\":3,\"result\":");
            Assert.Single(driver.Sent);
            channel.SendMessage("true}\n");

            Assert.Equal(new[] { "{\"id\":1,\"result\":null}", "{\"id\":3,\"result\":true}" },
                driver.Sent.Select(contract => contract.Message.RootElement.GetRawText()));
            Assert.All(driver.Sent, contract => Assert.Equal("Office", contract.SiteId));
        }

        [Fact]
        public void RetryTimerTimesOutAfterItsLimitAndFollowsItsBehavior()
        {
            var timer = new RetryTimer(10);
            Assert.False(timer.HasTimedOut(100));
            Assert.False(timer.HasTimedOut(109));
            Assert.True(timer.HasTimedOut(110));
            Assert.False(timer.HasTimedOut(115));

            timer.AddTimeoutBuffer(5);
            Assert.False(timer.HasTimedOut(124));
            Assert.True(timer.HasTimedOut(125));

            timer.RestartTimer(200, RetryTimer.Behavior.ForceNeverTimeout);
            Assert.False(timer.HasTimedOut(1000));
            timer.RestartTimer(200, RetryTimer.Behavior.Inactive);
            Assert.True(timer.HasTimedOut(200));
        }

        private class DriverCommunication : IVpnDriverControlChannelCommunication
        {
            public readonly List<VpnDriverControlChannelMessageContract> Sent = new();
            public bool Connected => true;
            public event ConnectionChangedDelegate OnConnectionChanged { add { } remove { } }
            public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived { add { } remove { } }
            public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived { add { } remove { } }
            public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => Sent.Add(contract);
        }

        private class OctetCommunication(params byte[][] chunks) : ICommunication
        {
            private readonly Queue<byte[]> _chunks = new(chunks);
            public readonly List<byte[]> Sent = new();

            public Task<byte[]> ReadAsync() => _chunks.Count > 0 ? Task.FromResult(_chunks.Dequeue()) : new TaskCompletionSource<byte[]>().Task;
            public byte[] Read(int extraTimeout = 0) => _chunks.Dequeue();
            public void Send(byte[] data) => Sent.Add(data);
            public Task SendAsync(byte[] data) { Sent.Add(data); return Task.CompletedTask; }
            public void Connect(string ipAddress = null) { }
            public void Dispose() { }
        }

        private class TokenService
        {
            public bool IsCancelled(CancellationToken token) => token.IsCancellationRequested;
        }

        private class ChunkCommunication(params string[] chunks) : ICommunication
        {
            private readonly Queue<string> _chunks = new(chunks);

            public Task<byte[]> ReadAsync() => Task.FromResult(Encoding.UTF8.GetBytes(_chunks.Dequeue()));
            public byte[] Read(int extraTimeout = 0) => Encoding.UTF8.GetBytes(_chunks.Dequeue());
            public void Send(byte[] data) { }
            public Task SendAsync(byte[] data) => Task.CompletedTask;
            public void Connect(string ipAddress = null) { }
            public void Dispose() { }
        }
    }
}
