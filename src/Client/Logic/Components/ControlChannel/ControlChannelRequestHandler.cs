using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        [field: System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private string DebugName { get; }

        private AsyncRequestResult<bool>? _result;
        private readonly object _requestLock;
        private readonly AutoResetEvent _waitForResult;

        public ControlChannelRequestHandler(string debugName)
        {
            DebugName = debugName;
            _requestLock = new object();
            _waitForResult = new AutoResetEvent(false);
        }

        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            return CollectResult;
        }
        private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
        {
            lock (_requestLock)
            {
                Log.Trace(
                    DebugName.CreateCallerLog($"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));
                if (requestResult.Result == false)
                {
                    Log.Debug(
                        DebugName.CreateCallerLog($"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
                }
                _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
                _waitForResult.Set();
            }
        }
        public bool GetResult()
        {
            lock (_requestLock)
            {
                var result = _result!;
                _result = null;
                if (result.Exception != null)
                {
                    throw result.Exception;
                }
                return result.Result;
            }
        }
        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result != null;
            }
        }
    }
}
