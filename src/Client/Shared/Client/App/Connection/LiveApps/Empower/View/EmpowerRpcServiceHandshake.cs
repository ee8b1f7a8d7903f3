using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    /// <summary>
    /// Base of the UI JSON-RPC service: holds the status provider the RPC methods act on.
    /// </summary>
    public abstract class EmpowerRpcServiceHandshake
    {
        protected EmpowerRpcServiceHandshake(StatusProvider statusProvider)
        {
            StatusProvider = statusProvider;
        }

        protected StatusProvider StatusProvider { get; }
    }
}
