using System;
using System.Net;
using Shared.Extensions;
using Shared.Debug;

namespace Shared.Utility.Url;

public static class UrlLookup
{
    /// <summary>
    /// Look up a hostname and return a new url with ip instead of hostname. Will return null 
    /// if hostname cannot be found 
    /// </summary>
    /// <param name="url">The url to lookup</param>
    /// <returns></returns>
    public static System.Uri? Lookup(System.Uri url, out IPAddress[]? ips)
    {
        ips = null;
        try
        {
            var hostname = url.Host;
            Log.Info($"Resolving hostname '{hostname}'");
            if (IPAddress.TryParse(hostname, out var ip))
            {
                ips = new[] { ip };
            }
            else
            {
                DNSLookup.Resolve(hostname, 10, out var hostEntry);
                // Only the first resolved address becomes the URL host; an empty list throws here
                // and ends as null.
                hostname = hostEntry.AddressList[0].ToString();
                ips = hostEntry.AddressList;
                Log.Info($"Resolved IPs: {ips.ToArrayString()}");
            }

            var ipBuilder = new System.UriBuilder(url) { Host = hostname };
            return ipBuilder.Uri;
        }
        catch (AggregateException e)
        {
            // The resolve step can wrap its failure; the inner message is the useful one.
            Log.Warn($"Lookup of '{url?.Host}' failed: {e.InnerException?.Message}");
        }
        catch (Exception e)
        {
            Log.Warn($"Lookup of '{url?.Host}' failed: {e.Message}");
        }

        // ips may already be set when a later step fails.
        return null;
    }
    public static System.Uri? Lookup(System.Uri url)
    {
        return Lookup(url, out _);
    }
}
