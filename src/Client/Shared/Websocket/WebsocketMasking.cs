/*
 * XORs each byte with the key byte at the same position modulo the key length; applying it twice
 * restores the input, so unmasking reuses the same routine. Example: 0x41 with key byte 0x0F gives
 * 0x4E.
 */
using System.Collections;
using BaseList = System.Collections.Generic.IList<byte>;

namespace Shared.Websocket;

public static class WebsocketMasking
{
    public static void MaskPayload(BaseList input, int inputOffset, int inputLength, BaseList output, int outputOffset, byte[] maskingKey)
    {
        for (var i = 0; i < inputLength; ++i)
        {
            output[i + outputOffset] = (byte)(input[i + inputOffset] ^ maskingKey[i % maskingKey.Length]);
        }
    }

    public static void UnmaskPayload(BaseList input, int inputOffset, int inputLength, BaseList output, int outputOffset, byte[] maskingKey)
    {
        MaskPayload(input, inputOffset, inputLength, output, outputOffset, maskingKey);
    }
}
