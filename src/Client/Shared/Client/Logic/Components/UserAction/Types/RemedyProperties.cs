namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyProperties(string claimSuffix, Guid providerId, string? displayName = null)
{
    public string ClaimSuffix { get; } = claimSuffix;
    public Guid ProviderId { get; } = providerId;
    public string? DisplayName { get; } = displayName;

    public RemedyProperties(string? claimsSuffix, string? providerId, string? displayName = null)
        : this(claimsSuffix!, providerId == null ? Guid.Empty : new Guid(providerId), displayName)
    {
    }

    public override string ToString()
    {
        return $"ClaimSuffix {ClaimSuffix}, ProviderId {ProviderId}, EntitlementName {DisplayName}";
    }
}
