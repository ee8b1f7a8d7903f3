/*
 * Completes an RPC call's task with a result typed as T, or with an exception. Null, bool and
 * string results, and any result when T is object[], are cast directly; anything else is turned
 * into text with ToString and deserialized as JSON. A failed conversion faults the task and
 * reports false.
 */
using System;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc;

public class RpcRequest<T> : RpcRequestBase
{
    public T Result { get; set; }
    public TaskCompletionSource<T> TaskCompletion { get; set; }
    
    public override bool TrySetResult(object result)
    {
        if (TaskCompletion == null)
        {
            // With no waiting task there is nothing to complete, so both methods count this as
            // success.
            return true;
        }
        var success = false;
        try
        {
            if (result is null or bool or string || typeof(T) == typeof(object[]))
            {
                Result = (T) result;
            }
            else
            {
                Result = Serializer.ToObject<T>(result.ToString());
            }
            success = true;
        }
        catch (Exception e)
        {
            Log.Debug($"Can not set result for task. {e.Message}");
            // The task is faulted here, so the TrySetResult below is skipped because success is
            // still false.
            TaskCompletion.TrySetException(e);
        }
        return success && TaskCompletion.TrySetResult(Result);
    }
    public override bool TrySetException(Exception e)
    {
        if (TaskCompletion == null)
        {
            return true;
        }
        Log.Trace($"TrySetException for request {e}");
        return TaskCompletion.TrySetException(e); 
    }
}
