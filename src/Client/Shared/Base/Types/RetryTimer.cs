/*
 * Reports whether a time limit has elapsed since a reset point, using Time values supplied by the
 * caller. The limit is the base timeout plus a buffer that AddTimeoutBuffer grows and Reset
 * clears. Inactive always reports timed out, and ForceNeverTimeout never does.
 */
namespace Shared.Base.Types;

public class RetryTimer {
    public enum Behavior {
        Inactive,
        Normal,
        ForceNeverTimeout
    }

    private readonly TimePassed _timeout;
    protected TimePassed CurrentTimeLimit => _timeout + _timeLimitAddition;
    private TimePassed _timeLimitAddition;
    private readonly Behavior _defaultBehavior;
    public Behavior TimeoutBehavior { get; set; }
    private Time? _resetTime;

    public RetryTimer(TimePassed timeout, Behavior timeoutBehavior = Behavior.Normal) {
        _timeout = timeout;
        _timeLimitAddition = default;
        _defaultBehavior = timeoutBehavior;
        TimeoutBehavior = timeoutBehavior;
    }

    public void RestartTimer(Time newTime, Behavior behavior = Behavior.Normal) {
        TimeoutBehavior = behavior;
        _resetTime = newTime;
    }

    public virtual bool HasTimedOut(Time newTime) {
        return TimeoutBehavior switch {
            Behavior.Inactive => true,
            Behavior.ForceNeverTimeout => false,
            _ => InternalHasTimedOut(newTime)
        };
    }

    private bool InternalHasTimedOut(Time newTime) {
        // The first check after construction or Reset takes newTime as the reset point, so its
        // diff is 0.
        var resetTime = _resetTime ??= newTime;
        var diff = newTime - resetTime;

        if (diff < CurrentTimeLimit) return false;

        // Each timeout starts a new interval. With limit 5 and a reset at 10, a call at 15 returns
        // true, and the next true comes at 20 or later.
        _resetTime = newTime;
        return true;
    }

    public void Reset() {
        TimeoutBehavior = _defaultBehavior;
        _timeLimitAddition = default;
        _resetTime = default;
    }

    public void AddTimeoutBuffer(TimePassed addedTime) {
        _timeLimitAddition += addedTime;
    }
}
