namespace Shared.Communication.Rpc
{
    /// <summary>
    ///     Error returned by the remote side of a JSON-RPC call.
    /// </summary>
    public class RpcError
    {
        public int Code { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return $"{Code}: {Message}";
        }
    }
}
