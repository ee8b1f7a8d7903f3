namespace Shared.Websocket.ByteExtensions;

public enum ByteOrder
{
    LittleEndian,
    BigEndian
}
