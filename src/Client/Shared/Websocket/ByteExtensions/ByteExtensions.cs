using System.Buffers.Binary;

namespace Shared.Websocket.ByteExtensions;

/// <summary>
///     Conversion between integers and byte arrays in a given byte order.
/// </summary>
public static class ByteExtensions
{
    /// <summary>Reads an unsigned 16-bit integer from the first 2 bytes.</summary>
    public static ushort ToUInt16(this byte[] data, ByteOrder order)
    {
        return order == ByteOrder.BigEndian
            ? BinaryPrimitives.ReadUInt16BigEndian(data)
            : BinaryPrimitives.ReadUInt16LittleEndian(data);
    }

    /// <summary>Reads an unsigned 64-bit integer from the first 8 bytes.</summary>
    public static ulong ToUInt64(this byte[] data, ByteOrder order)
    {
        return order == ByteOrder.BigEndian
            ? BinaryPrimitives.ReadUInt64BigEndian(data)
            : BinaryPrimitives.ReadUInt64LittleEndian(data);
    }

    public static byte[] ToByteArray(this ushort value, ByteOrder order)
    {
        var bytes = new byte[sizeof(ushort)];
        if (order == ByteOrder.BigEndian)
            BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        else
            BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        return bytes;
    }

    public static byte[] ToByteArray(this long value, ByteOrder order)
    {
        var bytes = new byte[sizeof(long)];
        if (order == ByteOrder.BigEndian)
            BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        else
            BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        return bytes;
    }

    public static int ToBit(this bool value)
    {
        return value ? 1 : 0;
    }
}
