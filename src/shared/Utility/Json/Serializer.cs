/*
 * Offers JSON helpers built on System.Text.Json. ToJson and ToObject use camel-case naming unless
 * the caller passes options. The other three helpers use the library defaults and let its
 * exceptions through.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Utility.Json;

public static class Serializer
{
    /// <summary>
    /// Shared default for ToJson and ToObject; JSON property names are converted to camelCase, so
    /// Name becomes "name".
    /// </summary>
    private static readonly JsonSerializerOptions DefaultSettings = new JsonSerializerOptions()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Offered for callers to pass in; it sets only indentation, so property names keep their C#
    /// casing.
    /// </summary>
    public static readonly JsonSerializerOptions IndentedJson = new JsonSerializerOptions()
    {
        WriteIndented = true
    };

    public static string ToJson(this object data, JsonSerializerOptions? customOptions = null)
    {
        var options = customOptions ?? DefaultSettings;
        return JsonSerializer.Serialize(data, options);
    }

    public static T? ToObject<T>(this string jsonString, JsonSerializerOptions? customOptions = null)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(jsonString, customOptions ?? DefaultSettings);
        }
        catch (JsonException e)
        {
            // The whole input string is put in the message, and the JsonException is kept as the
            // inner exception.
            throw new FormatException($"Json not formatted correctly '{jsonString}'", e);
        }
    }

    public static object? ToObjectFromType(string jsonString, Type type)
    {
        return JsonSerializer.Deserialize(jsonString, type);
    }

    public static T? ToTypeFromObject<T>(JsonNode container)
    {
        return JsonSerializer.Deserialize<T>(container);
    }

    /// <summary>
    /// Reads a JSON array into a List; a JSON null gives null.
    /// </summary>
    public static List<T>? ToArray<T>(string jsonString)
    {
        return JsonSerializer.Deserialize<List<T>>(jsonString);
    }
}
