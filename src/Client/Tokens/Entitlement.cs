using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// One entitlement of a site and the policies that granted it.
/// </summary>
public class Entitlement
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("policyNames")]
    public List<string> PolicyNames { get; set; } = new List<string>();
}
