using System.Security.Cryptography;

namespace Shared.Websocket.Security;

/// <summary>
///     SHA-1, as required by the websocket handshake (Sec-WebSocket-Accept).
/// </summary>
public static class Sha1Digest
{
    public static byte[] ComputeHash(byte[] data)
    {
        return SHA1.HashData(data);
    }
}
