/*
 * Runs a background thread that repeatedly sleeps for a fixed interval and then checks how much
 * clock time has passed. When more than the interval plus a buffer has gone by, it sets a flag and
 * the thread ends. The volatile flags are shared between that thread and the Start, Stop and
 * SleepDetected callers. SleepDetected requires a started and not yet stopped monitor, because
 * Stop clears the thread field.
 */
using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Monitor that detects if the system was put to sleep by comparing the current time every x seconds.
/// If current time is greater than max time it means the application was sleeping.
/// </summary>
public class TimingMonitor : IDisposable
{
    private Thread _monitoringThread;
    private volatile bool _stopRequested;
    private volatile bool _sleepDetected;
    private bool _disposed;
    private readonly int _sleepTimeMillis;
    private readonly int _maxRunTime;
    private readonly ITimeProvider _timeProvider;

    public TimingMonitor(int sleepTimeMillis = 1000, int bufferTimeMillis = 500, ITimeProvider timeProvider = null)
    {
        _sleepTimeMillis = sleepTimeMillis;
        // With the defaults the threshold is 1000 + 500 = 1500 ms per iteration.
        _maxRunTime = _sleepTimeMillis + bufferTimeMillis;
        _timeProvider = timeProvider ?? new SystemTimeProvider();
    }

    /// <returns>true if a sleep was detected</returns>
    public bool SleepDetected()
    {
        if (_monitoringThread == null)
        {
            throw new ThreadStateException("Monitoring thread not started.");
        }

        return _sleepDetected;
    }

    public void Start()
    {
        if (_monitoringThread != null)
            throw new InvalidOperationException("Monitor is already started.");

        _stopRequested = false;
        // The flags are reset here before the thread starts, because a new thread must begin from
        // a clean state.
        _sleepDetected = false;

        _monitoringThread = new Thread(() =>
        {
            try
            {
                var lastCheck = _timeProvider.UtcNow;

                while (!_stopRequested)
                {
                    Thread.Sleep(_sleepTimeMillis);
                    if (_stopRequested)
                        break;

                    var currentTime = _timeProvider.UtcNow;
                    // Example: with a 1000 ms sleep, a measured difference of 5000 ms is above
                    // 1500 and counts as sleep. Any forward clock jump has the same effect, while
                    // a backward jump gives a negative value and never triggers.
                    var timeDifference = (currentTime - lastCheck).TotalMilliseconds;

                    if (timeDifference > _maxRunTime)
                    {
                        _sleepDetected = true;
                        // The thread exits after the first detection, and the flag stays true
                        // until Stop and then Start run again.
                        break;
                    }
                    // lastCheck moves forward only after a normal iteration, so each comparison
                    // covers exactly one sleep interval.
                    lastCheck = currentTime;
                }
            }
            catch (ThreadInterruptedException)
            {
                Log.Debug($"Monitoring thread interrupted.");
            }
            catch (Exception e)
            {
                Log.Error($"Unexpected error while monitoring: {e.Message}");
            }
        })
        {
            IsBackground = true,
            Name = "TimingMonitorThread"
        };

        _monitoringThread.Start();
    }

    public void Stop()
    {
        var localThread = _monitoringThread;
        if (localThread == null || !localThread.IsAlive)
        {
            // A thread that has already finished, for example after a detection, only has its
            // field cleared, after which SleepDetected throws.
            _monitoringThread = null;
            return;
        }

        _stopRequested = true;

        // Waits up to two intervals, 2000 ms with the defaults. Interrupt then wakes Thread.Sleep
        // with ThreadInterruptedException, which the thread catches before it exits.
        if (!_monitoringThread.Join(_sleepTimeMillis * 2))
        {
            Log.Warn($"Thread join timeout reached. Interrupting thread...");
            _monitoringThread.Interrupt();
        }
        _monitoringThread.Join();
        _monitoringThread = null;
    }

    public void Dispose()
    {
        // A repeated Dispose does nothing.
        if (_disposed) return;
        Stop();
        _disposed = true;
    }
}
