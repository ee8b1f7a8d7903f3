/*
 * Supplies 4-byte random masking keys from one shared RandomNumberGenerator; the lock serializes
 * calls from concurrent senders.
 */
using System.Security.Cryptography;

namespace Shared.Websocket;

public static class WebsocketHelper
{
    private static readonly RandomNumberGenerator RandomNumberGenerator = RandomNumberGenerator.Create();

    public static byte[] CreateMaskingKey()
    {
        var maskingKey = new byte[4];
        lock (RandomNumberGenerator)
        {
            RandomNumberGenerator.GetBytes(maskingKey);
        }

        return maskingKey;
    }
}
