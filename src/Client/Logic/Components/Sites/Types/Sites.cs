using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Status of all sites as reported by the VPN driver, keyed by site id.
/// </summary>
public class Sites
{
    public Sites() : this(new Dictionary<string, SiteStatus>())
    {
    }

    public Sites(Dictionary<string, SiteStatus> statuses)
    {
        Statuses = statuses ?? new Dictionary<string, SiteStatus>();
    }

    public Dictionary<string, SiteStatus> Statuses { get; }
}
