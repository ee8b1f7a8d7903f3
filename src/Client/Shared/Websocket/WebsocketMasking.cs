using System.Collections;
using BaseList = System.Collections.Generic.IList<byte>;

namespace Shared.Websocket;

public static class WebsocketMasking
{
    public static void MaskPayload(BaseList input, int inputOffset, int inputLength, BaseList output, int outputOffset, byte[] MaskingKey)
    {
        for (var i = 0; i < inputLength; ++i)
        {
            output[i + outputOffset] = (byte)(input[i + inputOffset] ^ MaskingKey[i % MaskingKey.Length]);
        }
    }

    public static void UnmaskPayload(BaseList input, int inputOffset, int inputLength, BaseList output, int outputOffset, byte[] MaskingKey)
    {
        MaskPayload(input, inputOffset, inputLength, output, outputOffset, MaskingKey);
    }
}
