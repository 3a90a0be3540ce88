using System;

namespace TalbeRel.Koffee
{
    /// <summary>UT interval during which a crew member is Kaffeinated.</summary>
    internal readonly struct KaffeinatedWindow
    {
        internal readonly double StartUT;   // inclusive UT
        internal readonly double EndUT;     // exclusive UT

        internal KaffeinatedWindow(double startUT, double endUT)
        {
            StartUT = startUT;
            EndUT = endUT;
        }

        internal bool Contains(double universalTime)
        {
            // Half-open interval: a window ending at 100 does not contain 100, so a back-to-back
            // renewal starting at 100 leaves no overlap and no gap.
            return StartUT <= universalTime && universalTime < EndUT;
        }
    }

    /// <summary>
    /// Pure feasibility and union-duration rules for timed Kaffeinated service.
    /// The causally valid ledger expiry is the service start, not the actor's
    /// mission clock or the body where a consumption request is submitted.
    /// </summary>
    internal static class KaffeinatedCoveragePlanner
    {
        /// <summary>
        /// Lower-bound union coverage during [startUT,endUT). A tank record at
        /// endUT does not cover; an immediate repeated purchase does. A failed
        /// renewal truncates at its instant. When no qualifying initial record
        /// exists, tryRenew must commit the first replacement atomically.
        /// </summary>
        internal static double ContinuousCoverage(
            KaffeinatedWindow? initial,
            double startUT,
            double endUT,
            double duration,
            bool mayPurchase,
            Func<double, double> tryRenew)
        {
            // Non-positive, NaN or infinite duration, or an empty or inverted range, gives zero
            // coverage before any renewal is tried.
            if (!Positive(duration) || endUT <= startUT)
            {
                return 0.0d;
            }

            double total = initial.HasValue
                ? LabWork.Coverage(initial.Value.StartUT, initial.Value.EndUT, startUT, endUT)
                : 0.0d;
            // No renewal when purchase is barred, when the initial window already reaches endUT,
            // or when it starts after startUT, because renewals only extend forward from the front
            // of the range.
            if (!mayPurchase || (initial.HasValue
                && (initial.Value.EndUT >= endUT
                    || initial.Value.StartUT > startUT)))
            {
                return total;
            }

            // Renewals chain from the initial window's end when it reaches past startUT, otherwise
            // from startUT itself.
            double first = initial.HasValue && initial.Value.EndUT > startUT
                ? initial.Value.EndUT
                : startUT;
            for (double t = first; t < endUT; )
            {
                double until = tryRenew(t);
                // A renewal that fails, or one that does not move time forward, stops the loop;
                // this also keeps the loop from running forever.
                if (!Positive(until) || until <= t)
                {
                    break;
                }
                // Each renewal is clipped to endUT; for example, a range of 0 to 100 with renewals
                // ending at 60 and 120 adds 60 and then 40.
                total += Math.Max(0.0d, Math.Min(endUT, until) - t);
                t = until;
            }
            // Capped at the range length so initial coverage plus renewals can never report more
            // than full coverage.
            return Math.Min(endUT - startUT, total);
        }

        private static bool Positive(double value)
        {
            return value > 0.0d && EngineeringMath.Finite(value);
        }
    }
}
