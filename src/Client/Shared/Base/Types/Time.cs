using System;

namespace Shared.Base.Types;

/// <summary>
/// Util struct for keeping track of time. The time is represented in seconds since some point in the past. Plenty of overloads exist for working with time. Non-negative values are assumed.
///
/// Primarily intended for interfacing with the C++ client, which uses a single float which is readable from C#.
/// </summary>
public struct Time {
    /// <summary>
    /// Seconds since StartTime, which is captured once per process and shared by all values.
    /// </summary>
    internal readonly double SecondsSinceStart;

    private static readonly DateTime StartTime = DateTime.UtcNow;

    private Time(double secondsSinceStart = 1) {
        SecondsSinceStart = secondsSinceStart;
    }

    public DateTimeOffset ToDateTimeOffset() {
        // Maps back to wall-clock UTC by adding the seconds to StartTime.
        return new DateTimeOffset(StartTime.AddSeconds(SecondsSinceStart), TimeSpan.Zero);
    }

    public override string ToString() {
        return $"[time:{SecondsSinceStart}]";
    }

    public static Time GetTimeInSecondsSinceStart() {
        var delta = DateTime.UtcNow - StartTime;
        return new Time(delta.TotalSeconds);
    }

    public static Time operator ++(Time currentTime) {
        return new Time(currentTime.SecondsSinceStart + 1);
    }

    public static implicit operator Time(double seconds) {
        return new Time((float)seconds);
    }

    public static TimePassed operator +(Time lhs, Time rhs) {
        return lhs.SecondsSinceStart + rhs.SecondsSinceStart;
    }


    public static TimePassed operator -(Time lhs, Time rhs) {
        return lhs.SecondsSinceStart - rhs.SecondsSinceStart;
    }

    public static bool operator >=(Time lhs, Time rhs) {
        return lhs.SecondsSinceStart >= rhs.SecondsSinceStart;
    }

    public static bool operator <=(Time lhs, Time rhs) {
        return lhs.SecondsSinceStart <= rhs.SecondsSinceStart;
    }

    /// <summary>
    /// Attempt 3 gives a base of 20 s and a wait of 10–20 s. From attempt 6 on, the base stays at
    /// 120 s, so waits fall between 60 and 120 s.
    /// </summary>
    public static TimeSpan ComputeBackoff(int attempt) {
        // Exponential backoff: initial 5 seconds, doubling per attempt, capped at 2 minutes
        var baseWait = Math.Min(5 * Math.Pow(2, attempt - 1), 120);
        // Random jitter: wait between half and the full base wait
        var jitter = baseWait / 2 + Random.Shared.NextDouble() * baseWait / 2;
        return TimeSpan.FromSeconds(jitter);
    }
}
