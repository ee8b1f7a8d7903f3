/*
 * Millisecond timeouts for JSON-RPC calls and for waiting on actions.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    public static class EmpowerJsonRpcConstants
    {
        public const int JsonRpcTimeout = 30 * 1000; // 30 seconds
        public const int WaitActionTimeout = 10 * 1000; // 10 seconds
    }
}
