using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public static class WebsocketFrameSerializer
{
    public static byte[] SerializeFrame(WebsocketFrame frame)
    {
        var ret = new List<byte>();

        byte payloadLenCode;
        byte[]? exLenBytes;

        var payload = frame.Payload ?? new WebsocketPayload([]);

        if (payload.Data.Length < 126)
        {
            payloadLenCode = (byte)payload.Data.Length;
            exLenBytes = null;
        }
        else if (payload.Data.Length < 65536)
        {
            payloadLenCode = 126;
            exLenBytes = ((ushort)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
        }
        else
        {
            payloadLenCode = 127;
            exLenBytes = ((long)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
        }

        var b = (ushort)frame.IsFin.ToBit();
        b = (ushort)((b << 1) + frame.IsRsv1.ToBit());
        b = (ushort)((b << 1) + frame.IsRsv2.ToBit());
        b = (ushort)((b << 1) + frame.IsRsv3.ToBit());
        b = (ushort)((b << 4) + (byte)frame.Opcode);
        b = (ushort)((b << 1) + frame.IsMasked.ToBit());
        b = (ushort)((b << 7) + payloadLenCode);

        ret.AddRange(b.ToByteArray(ByteOrder.BigEndian));

        if (exLenBytes != null)
        {
            ret.AddRange(exLenBytes);
        }

        if (frame.IsMasked)
        {
            ret.AddRange(frame.MaskingKey!);

            var maskedPayload = new byte[payload.Data.Length];
            WebsocketMasking.MaskPayload(payload.Data, 0, payload.Data.Length, maskedPayload, 0, frame.MaskingKey!);
            ret.AddRange(maskedPayload);
        }
        else
        {
            if (payload.Data != null)
                ret.AddRange(payload.Data);
        }

        return ret.ToArray();
    }
}
