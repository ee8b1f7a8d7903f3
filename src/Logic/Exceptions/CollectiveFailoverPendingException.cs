/*
 * Exception signalling a pending collective failover, carrying a fixed message.
 */
namespace Shared.Client.Logic.Exceptions;

public class CollectiveFailoverPendingException : Exception
{
    public CollectiveFailoverPendingException() : base("Collective failover pending") { }
}
