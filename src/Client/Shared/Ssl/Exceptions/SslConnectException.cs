using System.IO;

namespace Shared.Ssl.Exceptions
{
    /// <summary>
    /// SSL Connection error.
    /// </summary>
    public class SslConnectException : IOException
    {
        /// <summary>
        /// Derives from IOException, so IOException handlers catch it too.
        /// </summary>
        public SslConnectException(string message) : base(message)
        {
        }
    }
}
