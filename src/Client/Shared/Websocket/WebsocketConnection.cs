/*
 * Shared WebSocket connection used by both handshake subclasses: after StartLogic, incoming bytes
 * are buffered in a MemoryStream and split into frames. Control frames are answered inline, while
 * ReadMessageAsync returns the next text frame as a string. Sends go through
 * WebsocketConnectionTransmit with masking chosen by the subclass, and a background updater pings
 * the peer. Sends throw once no complete frame has arrived within the receive timeout.
 */
using Shared.Base.Stream.Interfaces;

namespace Shared.Websocket;

using System.Text;
using Debug;
using ByteExtensions;

using static WebsocketConnectionTransmit;

public class WebsocketConnection : ITextMessageCommunication, IDisposable
{
    /// <summary>
    /// True for the client subclass, where every outgoing frame gets a random masking key.
    /// </summary>
    private bool UseMasking { get; }
    private string Name { get; }
    /// <summary>
    /// Holds received bytes not yet consumed as frames; its position is kept at the end so new data
    /// appends, and it is replaced after each frame is taken.
    /// </summary>
    private MemoryStream _memoryStream;

    private WebsocketConnectionLogicUpdater? _updater;
    private bool _running;

    protected readonly ICommunication Stream;

    /// <summary>
    /// Refreshed by StartLogic and by each complete frame of any opcode, so replies to the periodic
    /// pings keep sends from timing out.
    /// </summary>
    private DateTime _lastPacketReceiveTime;
    private double TimeSinceLastPacketReceive => (DateTime.UtcNow - _lastPacketReceiveTime).TotalSeconds;
    private const float WebsocketReceiveTimeout = 15f; // Timeout = 3 * ping

    protected WebsocketStatus Status { get; set; }

    public WebsocketConnection(ICommunication stream, bool useMasking, string name)
    {
        UseMasking = useMasking;
        Name = name;
        _memoryStream = new MemoryStream();
        _running = true;

        Stream = stream;

        _lastPacketReceiveTime = DateTime.UtcNow;
        Status = WebsocketStatus.Closed;
    }

    private void HandlePing(WebsocketFrame frame)
    {
        Log.Trace($"Received ping message {Name}");
        SendPongMessage(Stream, frame.Payload, UseMasking);
    }

    private static void HandlePong()
    {
        Log.Trace("Received Pong message");
    }

    private void HandleClose(WebsocketFrame frame)
    {
        // A close frame with fewer than two payload bytes is logged with status 0.
        var statusCode = 0u;
        if (frame.PayloadLength >= 2)
            statusCode = frame.Payload.Data.ToUInt16(ByteOrder.BigEndian);

        Log.Trace($"Received close message:{statusCode}");
        Status = WebsocketStatus.Closed;

        // Throwing ends ReadMessageAsync with an IOException, which is how the reader learns the
        // peer closed.
        throw new IOException("Connection closed by peer.");
    }

    private void Close(ushort reason)
    {
        Log.Trace("Send close message");
        SendCloseMessage(Stream, reason, UseMasking);
    }

    private static byte[] UnmaskTextIfNeeded(WebsocketFrame frame)
    {
        var payloadData = frame.Payload.Data;
        var result = payloadData;

        // Masked frames are decoded into a new array; the frame's payload itself stays masked.
        if (frame.IsMasked)
        {
            var unMaskPayload = new byte[payloadData.Length];
            WebsocketMasking.UnmaskPayload(payloadData, 0, payloadData.Length, unMaskPayload, 0, frame.MaskingKey!);
            result = unMaskPayload;
        }

        return result;
    }

    private bool IsCompleteFrameAndPayloadReceived(out WebsocketFrame? outFrame)
    {
        outFrame = null;
        const int minHeaderSize = 2;

        if (_memoryStream.Length < minHeaderSize)
            return false;

        // The first two bytes alone give the extended-length and mask sizes, so the full header is
        // read only once that many bytes are buffered.
        var octets = new byte[2];
        _memoryStream.Seek(0, SeekOrigin.Begin);
        _memoryStream.Read(octets, 0, octets.Length);
        _memoryStream.Seek(0, SeekOrigin.End);
        var frame = WebsocketFrameParser.Parse(octets);
        var expectedHeaderSize = minHeaderSize + frame.ExtraHeaderOctetSize;

        if (_memoryStream.Length < expectedHeaderSize)
            return false;

        var complete = new byte[expectedHeaderSize];
        _memoryStream.Seek(0, SeekOrigin.Begin);
        _memoryStream.Read(complete, 0, expectedHeaderSize);
        _memoryStream.Seek(0, SeekOrigin.End);
        WebsocketFrameParser.ParseExtended(ref frame, complete);

        // Example: a 125-byte unmasked frame has PayloadOffset 2, so it is complete once 127 bytes
        // are buffered; any extra bytes belong to the next frame.
        var havePayloadLength = _memoryStream.Length - frame.PayloadOffset;

        if (havePayloadLength < (int)frame.PayloadLength)
            return false;

        outFrame = frame;
        return true;
    }

    private static string OctetsToText(WebsocketFrame frame)
    {
        var octets = UnmaskTextIfNeeded(frame);
        return Encoding.UTF8.GetString(octets, 0, octets.Length);
    }

    private string? ReturnTextIfComplete()
    {
        // Loops so that control frames buffered ahead of a text frame are all handled in one call;
        // Binary and Continuation opcodes reach the default branch and throw.
        while (IsCompleteFrameAndPayloadReceived(out var frame))
        {
            _lastPacketReceiveTime = DateTime.UtcNow;
            // dispose-check:no-dispose
            // Ugly hack to reset MemoryStream. Might not properly dispose.
            var payloadData = ReadPayload(frame!);

            frame!.Payload = new WebsocketPayload(payloadData);

            if (frame.Opcode == WebsocketOpcode.Text)
                return OctetsToText(frame);

            HandleNonTextOpcode(frame);
        }

        return null;
    }

    private byte[] ReadPayload(WebsocketFrame frame)
    {
        // Example: 20 buffered bytes, offset 2 and length 10 give payloadEnd 12, so bytes 2 to 11
        // become the payload and the last 8 are kept.
        var payloadEnd = (int)frame.PayloadLength + frame.PayloadOffset;
        var payloadData = new byte[frame.PayloadLength];

        var remainingData = new byte[_memoryStream.Length - payloadEnd];

        _memoryStream.Seek(frame.PayloadOffset, SeekOrigin.Begin);
        _memoryStream.Read(payloadData, 0, payloadData.Length);
        _memoryStream.Read(remainingData, 0, remainingData.Length);

        // The new stream holds only the leftover bytes, with its position after them, ready for
        // the next append.
        _memoryStream = new MemoryStream();
        _memoryStream.Write(remainingData, 0, remainingData.Length);
        _memoryStream.Flush();

        return payloadData;
    }

    private void HandleNonTextOpcode(WebsocketFrame frame)
    {
        switch (frame.Opcode)
        {
            case WebsocketOpcode.Ping:
                HandlePing(frame);
                break;
            case WebsocketOpcode.Pong:
                HandlePong();
                break;
            case WebsocketOpcode.Close:
                HandleClose(frame);
                break;
            default:
                throw new NotImplementedException($"Can not handle opcode:{frame.Opcode}");
        }
    }

    public void SendMessage(string message)
    {
        // Sending fails once 15 seconds pass without a complete incoming frame.
        if (TimeSinceLastPacketReceive >= WebsocketReceiveTimeout)
            throw new IOException("Timed out");

        if (Log.IsDumpEnabled)
        {
            Log.Dump($"-> '{message}'");
        }

        var data = Encoding.UTF8.GetBytes(message);

        SendWebsocketData(Stream, false, data, UseMasking);
    }

    public async Task SendMessageAsync(string message)
    {
        if (TimeSinceLastPacketReceive >= WebsocketReceiveTimeout)
            throw new IOException("Timed out");

        if (Log.IsDumpEnabled)
        {
            Log.Dump($"-> '{message}'");
        }

        var data = Encoding.UTF8.GetBytes(message);

        await SendWebsocketDataAsync(Stream, false, data, UseMasking);
    }

    public async Task<string?> ReadMessageAsync()
    {
        // Already-buffered frames, including bytes handed to StartLogic, are checked before
        // reading so none wait on the stream; null is returned only after Dispose clears _running.
        while (_running)
        {
            var message = ReturnTextIfComplete();
            if (message != null)
                return message;

            var data = await Stream.ReadAsync();
            await _memoryStream.WriteAsync(data, 0, data.Length);
            await _memoryStream.FlushAsync();
        }

        return null;
    }

    public void Dispose()
    {
        // Order: stop pings, stop the read loop, send close code 1000 with any IOException
        // ignored, then dispose the stream.
        Status = WebsocketStatus.Closed;
        _updater?.Dispose();

        _running = false;
        try
        {
            Close(1000);
        }
        catch (IOException)
        {
        }

        Stream.Dispose();
    }

    protected void StartLogic(byte[]? received = null)
    {
        _lastPacketReceiveTime = DateTime.UtcNow;
        Status = WebsocketStatus.Open;
        // Bytes that arrived together with the handshake response are queued so they are parsed as
        // frames.
        if (received != null)
            _memoryStream.Write(received, 0, received.Length);

        var websocketConnectionLogic = new WebsocketConnectionLogic(Stream, UseMasking);
        _updater = new WebsocketConnectionLogicUpdater(websocketConnectionLogic);
        _updater.Run();
    }
}
