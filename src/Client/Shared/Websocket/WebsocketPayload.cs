/*
 * Immutable byte payload; the string constructor encodes UTF-8 and treats null as empty.
 */
using System.Text;

namespace Shared.Websocket;

public class WebsocketPayload(byte[] data)
{
    public WebsocketPayload(string data) : this(Encoding.UTF8.GetBytes(data ?? string.Empty)) { }

    public byte[] Data { get; } = data;
}
