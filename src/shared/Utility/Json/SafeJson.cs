using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>
/// Helper for normalizing potentially malformed JSON strings for inclusion in JsonPayload
/// </summary>
public static class SafeJson
{
    /// <summary>
    /// Normalizes a JSON string by parsing and re-serializing it.
    /// If the JSON is malformed, returns null instead of throwing an exception.
    /// </summary>
    /// <param name="json">The JSON string to normalize, can be null or invalid</param>
    /// <returns>The normalized JSON string, or null if the input is malformed or empty</returns>
    public static string? TryNormalize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Only JsonException is caught. Parse reports malformed input with it or a derived type,
        // so such input becomes null while other exceptions propagate.
        try
        {
            using var document = JsonDocument.Parse(json);
            // Serialize to get rid of backslash escaping
            return JsonSerializer.Serialize(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
