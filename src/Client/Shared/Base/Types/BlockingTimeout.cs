using System;
using System.Threading;

using Shared.Debug;

namespace Shared.Base.Types;

/// <summary>
/// This is a static implementation of a timeout that will increase the timeout period after each timeout. The timeout period starts at 1000 ms and is increased by 2x. There is a maximum timeout of 60000 ms by default.
/// The timeout can be cancelled while it is running.
/// </summary>
internal class BlockingTimeout {
    /// <summary>
    /// The wait starts at 1000 ms and doubles after each full wait, up to MaxTimeoutMilliseconds.
    /// Cancel interrupts a running wait.
    /// </summary>
    private readonly int MaxTimeoutMilliseconds;
    private const int DefaultTimeoutMilliseconds = 1000;
    private CancellationTokenSource _timeoutCancellationTokenSource;
    private int _currentTimeout;

    public BlockingTimeout(int maxTimeoutMilliseconds = 60000) {
        MaxTimeoutMilliseconds = maxTimeoutMilliseconds;
        _timeoutCancellationTokenSource = new CancellationTokenSource();
        _currentTimeout = DefaultTimeoutMilliseconds;
    }

    /// <summary>
    /// Cancel the ongoing timeout. This will throw an OperationCanceledException if called when the timeout is running.
    /// </summary>
    public void Cancel() {
        _timeoutCancellationTokenSource?.Cancel();
    }

    public void Dispose() {
        _timeoutCancellationTokenSource?.Dispose();
        _timeoutCancellationTokenSource = null;
    }

    /// <summary>
    /// Starts the timeout. This will throw an OperationCanceledException if cancel is called.
    /// </summary>
    /// <exception cref="OperationCanceledException"></exception>
    public void Timeout() {
        Log.Debug("Starting timeout");

        // WaitOne returns true only if the token is cancelled before the period ends. False means
        // the whole period elapsed.
        var wasCancelled = _timeoutCancellationTokenSource.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(_currentTimeout));
        if (wasCancelled) {
            Log.Debug("Timeout was cancelled!");
            // A cancelled source stays cancelled, so it is replaced. Without this, every later
            // Timeout would return at once and throw.
            _timeoutCancellationTokenSource.Dispose();
            _timeoutCancellationTokenSource = new CancellationTokenSource();
            // We need to cancel in case the timeout was triggered by the cancel event
            throw new OperationCanceledException();
        }

        // The wait just done used the old value. With the default maximum: 1000, 2000, 4000 …
        // 32000, then 64000 is capped to 60000.
        _currentTimeout *= 2;
        if (_currentTimeout > MaxTimeoutMilliseconds) _currentTimeout = MaxTimeoutMilliseconds;

        Log.Debug($"Timeout increased to '{_currentTimeout}'");
    }

    /// <summary>
    /// Resets the timeout to its start value (1000 ms).
    /// </summary>
    public void Reset() {
        Log.Debug($"Timeout was reset to default value '{_currentTimeout}'");
        _currentTimeout = DefaultTimeoutMilliseconds;
    }
}
