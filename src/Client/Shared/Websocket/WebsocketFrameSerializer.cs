/*
 * Turns a frame into wire bytes: a 16-bit header, an optional big-endian extended length, the
 * masking key if set, then the payload. The payload is masked with that key when IsMasked is true,
 * and a null payload is written as empty.
 */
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

        // Lengths below 126 fit in the 7-bit code, below 65536 they use code 126 with a ushort,
        // and larger ones code 127 with a long; a full 65536-byte segment takes the last branch.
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

        // Bits from high to low: FIN, RSV1 to RSV3, a 4-bit opcode, the mask flag, then the 7-bit
        // length code. For example, FIN, opcode value 1, unmasked, length 5 gives 0x8105.
        var header = (ushort)frame.IsFin.ToBit();
        header = (ushort)((header << 1) + frame.IsRsv1.ToBit());
        header = (ushort)((header << 1) + frame.IsRsv2.ToBit());
        header = (ushort)((header << 1) + frame.IsRsv3.ToBit());
        header = (ushort)((header << 4) + (byte)frame.Opcode);
        header = (ushort)((header << 1) + frame.IsMasked.ToBit());
        header = (ushort)((header << 7) + payloadLenCode);

        ret.AddRange(header.ToByteArray(ByteOrder.BigEndian));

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
