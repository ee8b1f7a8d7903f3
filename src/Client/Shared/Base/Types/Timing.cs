/*
 * Measures wall-clock time from construction to Stop and formats it in seconds with two decimals.
 */
using System;

namespace Shared.Base.Types {
    public class Timing {
        private readonly DateTime _start;
        private DateTime _end;

        public Timing() {
            _start = DateTime.UtcNow;
        }

        /// <summary>
        /// Record the end time, used for computation of diff 
        /// </summary>
        public void Stop() {
            _end = DateTime.UtcNow;
        }

        /// <summary>
        /// Stop must be called first. Otherwise _end is the default DateTime and the result is a
        /// large negative number.
        /// </summary>
        public string DiffString() {
            return TimeDiffString(_start, _end);
        }

        private static double TimeDiff(DateTime start, DateTime now) {
            var timeDiff = now - start;

            var time = timeDiff.TotalSeconds;

            // Rounds to two places, so 1.236 s becomes 1.24, which matches the 0.00 format applied
            // by TimeDiffString.
            return Math.Round(time, 2);
        }

        private static string TimeDiffString(DateTime start, DateTime now) {
            return $"{TimeDiff(start, now):0.00}";
        }
    }
}
