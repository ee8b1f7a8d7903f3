using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Deployment handed to the VPN driver (one entry per site).
/// </summary>
public class SiteConfig
{
    public SiteConfig(List<Site> sites)
    {
        Sites = sites ?? new List<Site>();
    }

    public List<Site> Sites { get; }

    public override string ToString()
    {
        return $"[SiteConfig: Sites [{string.Join(", ", Sites.Select(site => site.Name))}]]";
    }
}
