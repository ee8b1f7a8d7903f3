namespace Shared.Base.Types;

/// <summary>
/// Util struct for keeping track of time passed. The time is represented in seconds since some point in the past. Plenty of overloads exist for working with time. Non-negative values are assumed.
///
/// Primarily intended for interfacing with the C++ client, which uses a single float which is readable from C#.
/// </summary>
public struct TimePassed {
    /// <summary>
    /// Only TimePassed has &lt; and &gt;. Time offers just &gt;= and &lt;=.
    /// </summary>
    private readonly double _seconds;

    private TimePassed(double seconds) {
        _seconds = seconds;
    }

    public override string ToString() {
        return $"delta:{_seconds}";
    }

    public TimePassed Min(TimePassed other) {
        // On equal values, other is returned.
        if (this < other) return this;
        return other;
    }

    public static TimePassed operator +(TimePassed start, TimePassed passed) {
        return start._seconds + passed._seconds;
    }

    /// <summary>
    /// The result can be negative if passed is larger than start.
    /// </summary>
    public static TimePassed operator -(TimePassed start, TimePassed passed) {
        return start._seconds - passed._seconds;
    }

    /// <summary>
    /// Shifts a point in time by a duration. The double result becomes a Time through Time's
    /// implicit conversion.
    /// </summary>
    public static Time operator +(Time start, TimePassed passed) {
        return start.SecondsSinceStart + passed._seconds;
    }

    /// <summary>
    /// Every arithmetic operator here builds its result through this conversion.
    /// </summary>
    public static implicit operator TimePassed(double seconds) {
        return new TimePassed(seconds);
    }

    public static bool operator >=(TimePassed lhs, TimePassed rhs) {
        return lhs._seconds >= rhs._seconds;
    }

    public static bool operator <=(TimePassed lhs, TimePassed rhs) {
        return lhs._seconds <= rhs._seconds;
    }

    public static bool operator >(TimePassed lhs, TimePassed rhs) {
        return lhs._seconds > rhs._seconds;
    }

    public static bool operator <(TimePassed lhs, TimePassed rhs) {
        return lhs._seconds < rhs._seconds;
    }
}
