using System.Text;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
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
