/*
 * Converts an enum to and from JSON strings, using each member's JsonPropertyName when present and
 * its field name otherwise. The two lookup maps are built once by reflection in the constructor;
 * Read and Write only query them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public class JsonEnumMemberJsonConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private readonly Dictionary<T, string> _enumToString = new Dictionary<T, string>();
    /// <summary>
    /// Case-insensitive, so "Active" and "active" read as the same member.
    /// </summary>
    private readonly Dictionary<string, T> _stringToEnum = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

    public JsonEnumMemberJsonConverter()
    {
        // Public static fields of an enum type are exactly its members. When two members share a
        // value, the later one's name is what Write emits, but both names still read.
        foreach (var field in typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public))
        {
            var enumValue = (T)field.GetValue(null)!;
            var attr = field.GetCustomAttribute<JsonPropertyNameAttribute>();
            var name = attr?.Name ?? field.Name;
            _enumToString[enumValue] = name;
            _stringToEnum[name] = enumValue;
        }
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var stringValue = reader.GetString();

        if (stringValue != null && _stringToEnum.TryGetValue(stringValue, out var value))
        {
            return value;
        }

        // Unknown strings and a null string token both end here.
        throw new JsonException($"Unable to convert \"{stringValue}\" to enum {typeof(T)}");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Values matching no member, such as a cast integer, fall back to Enum.ToString.
        writer.WriteStringValue(_enumToString.TryGetValue(value, out var name) ? name : value.ToString());
    }
}
