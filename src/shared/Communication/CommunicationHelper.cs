namespace Shared.Communication
{
    /// <summary>
    ///     Helpers shared by the RPC/communication clients.
    /// </summary>
    public static class CommunicationHelper
    {
        /// <summary>Timeout of a request when the caller gives none.</summary>
        private const int DefaultTimeoutMilliseconds = 30000;

        /// <summary>A token source that cancels after the given time (default <see cref="DefaultTimeoutMilliseconds" />).</summary>
        public static CancellationTokenSource GetTimeoutTokenSource(int? timeoutMilliseconds = null)
        {
            return new CancellationTokenSource(timeoutMilliseconds ?? DefaultTimeoutMilliseconds);
        }
    }
}
