using Shared.Client.Logic.Components.ClientApps.Remedies;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// A remedy with a null or empty GroupId is ungrouped. AppInteraction treats remedies with equal
/// GroupId as one set shown together.
/// </summary>
public readonly struct ClientAppRemedy
{
    public ClientAppRemedy(string type, bool active, string groupId, ClientAppRemedyParams appRemedyParams)
    {
        Type = type;
        Active = active;
        GroupId = groupId;
        Params = appRemedyParams;
    }

    public string Type { get; }

    public bool Active { get; }

    public string GroupId { get; }

    public ClientAppRemedyParams Params { get; }

    /// <summary>
    /// Indicates that a remedy can only be fulfilled by fulfilling one of the remedies in the same "group" (the same <see cref="GroupId"/>).
    /// </summary>
    /// <returns> True if this remedy belongs to a group and only one of the remedies need to be fulfilled, false if no group is specified. </returns>
    public bool IsOneOf()
    {
        return !string.IsNullOrEmpty(GroupId);
    }
}
