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
            throw new FormatException();
        }
        if (!Utf8Parser.TryParse(reader.ValueSpan, out DateTime value, out _, 'O'))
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
        var octetChars = new byte[28];
        bool result = Utf8Formatter.TryFormat(
            value,
            octetChars,
            out var bytesWritten,
            new StandardFormat('O'));

        if (!result)
        {
            throw new FormatException();
        }

        var trimmedChars = new byte[24];
        Buffer.BlockCopy(octetChars, 0, trimmedChars, 0, 23);
        Buffer.BlockCopy(octetChars, octetChars.Length - 1, trimmedChars, trimmedChars.Length - 1, 1);
        writer.WriteStringValue(trimmedChars);
    }
}
