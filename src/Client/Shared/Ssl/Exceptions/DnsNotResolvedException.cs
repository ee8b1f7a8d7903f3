using System.IO;

namespace Shared.Ssl.Exceptions
{
    /// <summary>
    /// DNS can't be resolved.
    /// </summary>
    public class DnsNotResolvedException : IOException
    {
        /// <summary>
        /// Derives from IOException, so IOException handlers catch it too.
        /// </summary>
        public DnsNotResolvedException(string message) : base(message)
        {
        }
    }
}
