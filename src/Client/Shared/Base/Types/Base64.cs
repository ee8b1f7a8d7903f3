using System.Text;

namespace Shared.Base.Types;

/// <summary>
///     Base64 encoding of UTF-8 text.
/// </summary>
public static class Base64 {
    public static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    public static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));
}
