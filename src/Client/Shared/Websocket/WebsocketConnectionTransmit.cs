/*
 * Builds and writes outgoing frames: ping, pong and close each go out as a single FIN frame. Data
 * is split into frames of at most 65536 bytes, the first with the Text or Binary opcode and the
 * rest as Continuation. Each frame is serialized and written to the stream, masked with a fresh
 * random key when asked.
 */
using Shared.Websocket.ByteExtensions;
using static Shared.Websocket.WebsocketHelper;

namespace Shared.Websocket;

using BaseConnection = Base.Stream.Interfaces.ICommunication;
using Shared.Debug;

public static class WebsocketConnectionTransmit
{
    private static void SetMask(WebsocketFrame frame)
    {
        // Replaces any existing key, so each masked frame gets its own key.
        frame.IsMasked = true;
        frame.MaskingKey = CreateMaskingKey();
    }

    public static void SendPingMessage(BaseConnection stream, bool mask)
    {
        Log.Trace("SendPingMessage");
        var pingFrame = new WebsocketFrame
        {
            Opcode = WebsocketOpcode.Ping,
            IsFin = true
        };

        if (mask)
            SetMask(pingFrame);

        SendWebsocketFrame(stream, pingFrame);
    }

    public static void SendPongMessage(BaseConnection stream, WebsocketPayload pingData, bool mask)
    {
        // The pong carries the received ping's payload back.
        var pongFrame = new WebsocketFrame
        {
            Opcode = WebsocketOpcode.Pong,
            Payload = pingData,
            IsFin = true
        };

        if (mask)
            SetMask(pongFrame);

        SendWebsocketFrame(stream, pongFrame);
    }

    public static void SendCloseMessage(BaseConnection stream, ushort reason, bool mask)
    {
        // The reason code is written big-endian as the close payload.
        var closeFrame = new WebsocketFrame
                         {
                             Opcode = WebsocketOpcode.Close,
                             IsFin = true,
                             Payload = new WebsocketPayload(reason.ToByteArray(ByteOrder.BigEndian))
                         };

        if (mask)
            SetMask(closeFrame);

        SendWebsocketFrame(stream, closeFrame);
    }

    public static async Task SendWebsocketDataAsync(BaseConnection stream, bool isBinary, byte[] octets, bool masked)
    {
        var opcode = isBinary ? WebsocketOpcode.Binary : WebsocketOpcode.Text;
        var length = octets.Length;
        const int maxLenPerSegment = 65536;
        var offset = 0;

        // Example: 150000 bytes go out as frames of 65536, 65536 and 18928 bytes with FIN only on
        // the last. An empty array still sends one empty FIN frame because the do-while runs once.
        do
        {
            var size = Math.Min(length, maxLenPerSegment);
            length -= size;
            var segmentedData = new byte[size];
            Array.Copy(octets, offset, segmentedData, 0, size);

            var frame = WebsocketFrameConstructor.ConstructFrame(opcode, segmentedData, length == 0, masked);

            offset += size;
            // Every frame after the first continues the same message.
            opcode = WebsocketOpcode.Continuation;

            var serialized = WebsocketFrameSerializer.SerializeFrame(frame);
            await stream.SendAsync(serialized);
        } while (length > 0);
    }

    public static void SendWebsocketData(BaseConnection stream, bool isBinary, byte[] octets, bool masked)
    {
        var opcode = isBinary ? WebsocketOpcode.Binary : WebsocketOpcode.Text;
        var length = octets.Length;
        const int maxLenPerSegment = 65536;
        var offset = 0;

        // Same segmentation as the async version, but each frame is sent synchronously.
        do
        {
            var size = Math.Min(length, maxLenPerSegment);
            length -= size;
            var segmentedData = new byte[size];
            Array.Copy(octets, offset, segmentedData, 0, size);

            var frame = WebsocketFrameConstructor.ConstructFrame(opcode, segmentedData, length == 0, masked);

            offset += size;
            opcode = WebsocketOpcode.Continuation;

            SendWebsocketFrame(stream, frame);
        } while (length > 0);
    }

    private static void SendWebsocketFrame(BaseConnection stream, WebsocketFrame frame)
    {
        var serialized = WebsocketFrameSerializer.SerializeFrame(frame);

        stream.Send(serialized);
    }
}
