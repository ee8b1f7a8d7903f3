/*
 * A retry timer whose limit roughly doubles on each timeout until it reaches the threshold. The
 * constructor rejects a threshold below the base timeout.
 */
using System;

namespace Shared.Base.Types;

public class RetryTimerIncreasing : RetryTimer {
    private readonly TimePassed _threshold;

    public RetryTimerIncreasing(TimePassed timeout, TimePassed threshold, Behavior behavior = Behavior.Normal) : base(timeout, behavior) {
        _threshold = threshold;

        if (threshold < timeout) throw new InvalidOperationException("Threshold can't be lower than timeout");
    }

    public override bool HasTimedOut(Time newTime) {
        bool timedOut = base.HasTimedOut(newTime);

        // Only increase the timeout sequentially
        if (timedOut && CurrentTimeLimit <= _threshold) {
            // Adds the smaller of the current limit and the remaining gap. With timeout 2 and
            // threshold 10, the limits go 2, 4, 8, 10, and after that 0 is added.
            var add = CurrentTimeLimit.Min(_threshold - CurrentTimeLimit);
            AddTimeoutBuffer(add);
        }

        return timedOut;
    }
}
