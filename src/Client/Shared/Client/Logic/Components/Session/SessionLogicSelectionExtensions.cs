using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Chooses the session to use among the sessions of a profile group.
/// </summary>
public static class SessionLogicSelectionExtensions
{
    /// <summary>
    /// Time after which a profile that was found unavailable is tried again before the others.
    /// </summary>
    private static readonly TimeSpan RetryUnavailableDelay = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Picks a session whose controller is reachable: primary profiles (weight above 0) before fallback profiles,
    /// recently unavailable ones last, by weight among equals. When no controller is reachable the session chosen by
    /// weight is used. A local network problem (no DNS) ends the search with the profile being tried.
    /// </summary>
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics,
        DateTimeOffset now, CancellationToken token)
    {
        if (sessionLogics.Count <= 1)
        {
            return sessionLogics.FirstOrDefault();
        }

        var random = new Random();
        var candidates = sessionLogics.ToList();
        var tiers = new[]
        {
            candidates.Where(s => Weight(s) > 0 && !RecentlyUnavailable(s, now)).ToList(),
            candidates.Where(s => Weight(s) == 0 && !RecentlyUnavailable(s, now)).ToList(),
            candidates.Where(s => Weight(s) > 0 && RecentlyUnavailable(s, now)).ToList(),
            candidates.Where(s => Weight(s) == 0 && RecentlyUnavailable(s, now)).ToList()
        };

        foreach (var tier in tiers)
        {
            while (tier.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var sessionLogic = tier.SelectSessionLogicOnWeight(random);
                tier.Remove(sessionLogic);

                Log.Info($"Checking whether the controller of {sessionLogic.Profile.ToLogString()} is reachable.");
                var reachable = await sessionLogic.IsControllerReachable(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                if (reachable != false)
                {
                    return sessionLogic;
                }

                Log.Info($"Controller of {sessionLogic.Profile.ToLogString()} is not reachable.");
            }
        }

        Log.Warn("No controller of the profile group is reachable. Selecting by weight.");
        return sessionLogics.SelectSessionLogicOnWeight(random);
    }

    /// <summary>
    /// Random choice weighted by the profile weights; fallback profiles (weight 0) are only chosen when every
    /// candidate is a fallback.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        if (sessionLogics.Count == 0)
        {
            return null;
        }

        var totalWeight = sessionLogics.Sum(Weight);
        if (totalWeight <= 0)
        {
            return sessionLogics[random.Next(sessionLogics.Count)];
        }

        var pick = random.Next(totalWeight);
        foreach (var sessionLogic in sessionLogics)
        {
            pick -= Weight(sessionLogic);
            if (pick < 0)
            {
                return sessionLogic;
            }
        }

        return sessionLogics.Last(s => Weight(s) > 0);
    }

    private static int Weight(ISessionLogic sessionLogic)
    {
        return Math.Max(sessionLogic.Profile?.Grouping?.Weight ?? 0, 0);
    }

    private static bool RecentlyUnavailable(ISessionLogic sessionLogic, DateTimeOffset now)
    {
        return now - sessionLogic.UnavailableAt < RetryUnavailableDelay;
    }
}
