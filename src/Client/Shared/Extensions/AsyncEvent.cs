/*
 * Raises async events: each overload hands a nullable multicast delegate and its arguments to one
 * shared core. The core runs the subscribers one at a time in invocation-list order and awaits
 * each task before starting the next. A null delegate yields a completed task without calling
 * anything.
 */
using System.Diagnostics.CodeAnalysis;

public static class AsyncEvent
    {
        [SuppressMessage("Usage", "VSTHRD003:Avoid awaiting foreign Tasks", Justification = "The whole point of this function is to await foreign tasks blocking such usage is not possible.")]
        private static async Task InvokeCoreAsync<TDelegate>(TDelegate? handlers, Func<TDelegate, Task> asyncFunc) where TDelegate : Delegate
        {
            if (handlers == null)
                return;
    
            foreach (var handler in handlers.GetInvocationList().Cast<TDelegate>())
            {
                // ConfigureAwait(false) lets later handlers resume on a thread-pool thread rather
                // than on the caller's captured context.
                await asyncFunc(handler).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    
        [SuppressMessage("Usage", "VSTHRD003:Avoid awaiting foreign Tasks", Justification = "The whole point of this function is to await foreign tasks blocking such usage is not possible.")]
        public static Task InvokeAsync(Func<Task>? handlers) =>
            InvokeCoreAsync(handlers, h => h());
    
        [SuppressMessage("Usage", "VSTHRD003:Avoid awaiting foreign Tasks", Justification = "The whole point of this function is to await foreign tasks blocking such usage is not possible.")]
        public static Task InvokeAsync<T>(this Func<T, Task>? handlers, T arg) =>
            InvokeCoreAsync(handlers, h => h(arg));
    
        [SuppressMessage("Usage", "VSTHRD003:Avoid awaiting foreign Tasks", Justification = "The whole point of this function is to await foreign tasks blocking such usage is not possible.")]
        public static Task InvokeAsync<T1, T2>(Func<T1, T2, Task>? handlers, T1 arg1, T2 arg2) =>
            InvokeCoreAsync(handlers, h => h(arg1, arg2));
    
        [SuppressMessage("Usage", "VSTHRD003:Avoid awaiting foreign Tasks", Justification = "The whole point of this function is to await foreign tasks blocking such usage is not possible.")]
        public static Task InvokeAsync<T1, T2, T3>(Func<T1, T2, T3, Task>? handlers, T1 arg1, T2 arg2, T3 arg3) =>
            InvokeCoreAsync(handlers, h => h(arg1, arg2, arg3));
    }
