/*
 * Reads DateTime from JSON through the reader's own ISO 8601 parser, and writes it in round-trip
 * "O" format shortened to three fractional digits. Write formats into a byte buffer, then copies
 * it without fraction digits four to seven.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public class NoFractionDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (typeToConvert != typeof(DateTime))
        {
            // Only DateTime is handled; any other target type is rejected.
            throw new FormatException();
        }
        if (!reader.TryGetDateTime(out DateTime value))
        {
            throw new FormatException();
        }

        return value;
    }

    public override void Write(
        Utf8JsonWriter writer,
        DateTime value,
        JsonSerializerOptions options)
    {
        // 33 bytes fits the longest "O" output: 27 for date, time and seven fraction digits, plus
        // "+hh:mm".
        var octetChars = new byte[33];
        bool result = Utf8Formatter.TryFormat(
            value,
            octetChars,
            out var bytesWritten,
            new StandardFormat('O'));

        if (!result)
        {
            throw new FormatException();
        }

        // Keeps the first 23 bytes (up to milliseconds), skips bytes 23 to 26 and appends any
        // suffix. A UTC value goes from 28 bytes "…ss.fffffffZ" to 24 bytes "…ss.fffZ", and an
        // offset value from 33 to 29 bytes.
        var trimmedChars = new byte[bytesWritten - 4];
        Buffer.BlockCopy(octetChars, 0, trimmedChars, 0, 23);
        Buffer.BlockCopy(octetChars, 27, trimmedChars, 23, bytesWritten - 27);
        writer.WriteStringValue(trimmedChars);
    }
}
