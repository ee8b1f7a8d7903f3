using System.Globalization;
using System.Text;

namespace Shared.Http.Header;

/// <summary>
///     Byte-level helpers shared by the HTTP readers and writers: header section parsing and formatting, buffering.
/// </summary>
internal static class HttpHeaderParser
{
    internal static readonly byte[] CrLf = "\r\n"u8.ToArray();
    private static readonly byte[] HeaderEnd = "\r\n\r\n"u8.ToArray();

    /// <summary>
    ///     Writes the header lines and the empty line that ends the header section.
    /// </summary>
    internal static void Write(StringBuilder builder, HttpHeaderDictionary headers)
    {
        foreach (var header in headers.Headers)
        {
            builder.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
        }

        builder.Append("\r\n");
    }

    /// <summary>
    ///     If the buffer holds a complete header section, parses it and removes it from the buffer.
    /// </summary>
    internal static bool TryReadHeader(ref byte[] buffer, out string startLine, out HttpHeaderDictionary headers)
    {
        startLine = null;
        headers = null;
        var end = IndexOf(buffer, HeaderEnd, 0);
        if (end < 0)
        {
            return false;
        }

        var lines = Encoding.UTF8.GetString(buffer, 0, end).Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        startLine = lines[0];
        headers = new HttpHeaderDictionary();
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
        }

        buffer = buffer[(end + HeaderEnd.Length)..];
        return true;
    }

    /// <summary>
    ///     End of the header-like section (e.g. chunked trailers) that starts at <paramref name="start" />, or -1.
    /// </summary>
    internal static int FindSectionEnd(byte[] buffer, int start)
    {
        var end = IndexOf(buffer, HeaderEnd, start);
        return end < 0 ? -1 : end + HeaderEnd.Length;
    }

    internal static int GetContentLength(HttpHeaderDictionary headers)
    {
        var value = headers.GetString("Content-Length");
        if (value == null)
        {
            return 0;
        }

        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var length))
        {
            throw new IOException($"Invalid Content-Length '{value}'.");
        }

        return length;
    }

    /// <summary>
    ///     Removes <paramref name="count" /> bytes from the start of the buffer if it holds that many.
    /// </summary>
    internal static bool TryTake(ref byte[] buffer, int count, out byte[] taken)
    {
        if (buffer.Length < count)
        {
            taken = null;
            return false;
        }

        taken = buffer[..count];
        buffer = buffer[count..];
        return true;
    }

    internal static byte[] Append(byte[] buffer, byte[] data)
    {
        if (data == null || data.Length == 0)
        {
            return buffer;
        }

        var result = new byte[buffer.Length + data.Length];
        Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length);
        Buffer.BlockCopy(data, 0, result, buffer.Length, data.Length);
        return result;
    }

    internal static int IndexOf(byte[] buffer, byte[] pattern, int start)
    {
        return start > buffer.Length ? -1 : buffer.AsSpan(start).IndexOf(pattern) is var index and >= 0 ? start + index : -1;
    }
}
