using System.Collections.Generic;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.Profiles
{
    public delegate void SessionChangingDelegate(ISessionLogic sessionLogic);

    public delegate void SitesUnreachableUpdatedDelegate(List<string> fallbackSites, List<string> unreachableSites);
}
