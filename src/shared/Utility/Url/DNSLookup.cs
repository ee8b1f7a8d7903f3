using System.Net;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// <summary>
    ///     Resolves a hostname with the system resolver (hosts file, DNS).
    ///     Returns false (and a null entry) if it does not answer within the timeout; a failed lookup throws an
    ///     <see cref="AggregateException" />.
    /// </summary>
    public static bool Resolve(string hostname, int timeoutSeconds, out IPHostEntry hostEntry)
    {
        using var cancellation = new CancellationTokenSource();
        var lookup = Dns.GetHostEntryAsync(hostname, cancellation.Token);
        if (!lookup.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            cancellation.Cancel();
            hostEntry = null;
            return false;
        }

        hostEntry = lookup.Result;
        return true;
    }
}
