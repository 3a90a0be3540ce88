/*
 * Turns spans of game time into research credit for a job that needs a fixed amount of work. Both
 * methods walk scientist-level segments in order, split each one at caller-supplied boundaries,
 * ask a coverage callback how much of each slice counts, validate its answer and add credit
 * through StationResearchMath until the requirement is met. They return the points gained, the
 * seconds consumed, whether every unfinished slice was fully covered and whether the work
 * completed.
 */
using System;
using System.Collections.Generic;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Coverage for one slice: WeightedSeconds is credited at the slice rate, and WorkSeconds is
    /// counted as time used.
    /// </summary>
    internal readonly struct StationResearchCoverage
    {
        internal readonly double WeightedSeconds;
        internal readonly double WorkSeconds;
        internal StationResearchCoverage(double weighted, double work) { WeightedSeconds = weighted; WorkSeconds = work; }
    }

    /// <summary>
    /// Points is the credit added by one call, not the running total.
    /// </summary>
    internal readonly struct StationResearchCredit
    {
        internal double Points { get; }
        internal double CoveredSeconds { get; }
        internal bool FullyCovered { get; }
        internal bool Complete { get; }
        internal StationResearchCredit(double points, double seconds, bool full, bool complete)
        {
            Points = points;
            CoveredSeconds = seconds;
            FullyCovered = full;
            Complete = complete;
        }
    }

    internal static class StationResearchInterval
    {
        /// <summary>
        /// In this variant the callback reports credited and worked seconds separately; credited
        /// seconds are capped at the seconds still needed and worked seconds at the slice length,
        /// each with a 1e-7 tolerance.
        /// </summary>
        internal static StationResearchCredit ProcessWeighted(
            double required,
            double accumulated,
            int affinity,
            IReadOnlyList<ScientistLevelSegment> segments,
            Func<double, double, double, StationResearchCoverage> coverage,
            Func<double, double> nextBoundary)
        {
            double start = accumulated, consumed = 0d;
            bool full = true;
            foreach (ScientistLevelSegment segment in segments)
            {
                // The accumulated < required guard means work already complete at the start makes
                // no callback calls and returns zero points with Complete true.
                for (double cursor = segment.StartUT; cursor < segment.EndUT && accumulated < required;)
                {
                    // A slice ends at the segment end or the next boundary, whichever comes first;
                    // a boundary not after the cursor would loop forever, so it throws.
                    double end = Math.Min(segment.EndUT, nextBoundary(cursor));
                    if (!(end > cursor)) { throw new InvalidOperationException("Invalid weighted research boundary."); }
                    double rate = segment.RatePerHour(affinity);
                    double remaining = StationResearchMath.RemainingSeconds(required, accumulated, rate);
                    StationResearchCoverage slice = coverage(cursor, end, remaining);
                    if (!ExperimentContainerState.Finite(slice.WeightedSeconds) ||
                        slice.WeightedSeconds < 0d || slice.WeightedSeconds > remaining + 1e-07 ||
                        !ExperimentContainerState.Finite(slice.WorkSeconds) || slice.WorkSeconds < 0d ||
                        slice.WorkSeconds > end - cursor + 1e-07)
                    {
                        throw new InvalidOperationException("Invalid weighted research coverage.");
                    }
                    // Weighted seconds beyond remaining are trimmed before crediting; e.g.
                    // remaining 60 and weighted 60.00000005 credit 60.
                    accumulated = StationResearchMath.Credit(
                        required, accumulated, rate, Math.Min(remaining, slice.WeightedSeconds));
                    // Worked seconds are summed even for the slice that completes the work.
                    consumed += slice.WorkSeconds;
                    if (accumulated >= required) { break; }
                    // Any slice that does not finish the work and is covered less than fully,
                    // beyond 1e-8, marks the whole interval as partly covered.
                    if (slice.WorkSeconds + 1e-08 < end - cursor) { full = false; }
                    cursor = end;
                }
                if (accumulated >= required) { break; }
            }
            return new StationResearchCredit(accumulated - start, consumed, full, accumulated >= required);
        }
        /// <summary>
        /// Here the callback's seconds are both credited and consumed, and an optional multiplier
        /// scales the segment rate; without nextBoundary each segment is one slice.
        /// </summary>
        internal static StationResearchCredit Process(
            double required,
            double accumulated,
            int affinity,
            IReadOnlyList<ScientistLevelSegment> segments,
            Func<double, double, double, double> coverage,
            Func<double, double> multiplierAt = null,
            Func<double, double> nextBoundary = null)
        {
            double start = accumulated, consumed = 0d;
            bool full = true;
            foreach (ScientistLevelSegment segment in segments)
            {
                for (double cursor = segment.StartUT; cursor < segment.EndUT;)
                {
                    double end = Math.Min(segment.EndUT, nextBoundary == null ? double.PositiveInfinity : nextBoundary(cursor));
                    double multiplier = multiplierAt == null ? 1d : multiplierAt(cursor);
                    // Multipliers must be finite and positive; a zero or negative rate throws
                    // rather than being skipped.
                    if (!(end > cursor) || !ExperimentContainerState.Finite(multiplier) || multiplier <= 0d)
                    {
                        throw new InvalidOperationException("Invalid research rate interval.");
                    }
                    double rate = segment.RatePerHour(affinity) * multiplier;
                    double remaining = StationResearchMath.RemainingSeconds(required, accumulated, rate);
                    // With no seconds left to credit, this segment's walk ends; the outer check
                    // still decides whether to stop.
                    if (remaining <= 0d) { break; }
                    double raw = coverage(cursor, end, remaining);
                    // Coverage may not exceed the slice length or the time needed; e.g. a 100 s
                    // slice with 60 s remaining allows at most 60 plus a 1e-8 tolerance, and the
                    // value is then clamped to 60.
                    double max = Math.Min(end - cursor, remaining);
                    if (!ExperimentContainerState.Finite(raw) || raw < 0d || raw > max + 1e-08)
                    {
                        throw new InvalidOperationException("Coverage returned invalid research seconds.");
                    }
                    raw = Math.Min(raw, max);
                    accumulated = StationResearchMath.Credit(required, accumulated, rate, raw);
                    consumed += raw;
                    if (accumulated >= required) { break; }
                    // A 100 s slice covered for only 40 s without finishing the work clears full.
                    if (raw + 1e-08 < end - cursor) { full = false; }
                    cursor = end;
                }
                if (accumulated >= required) { break; }
            }
            return new StationResearchCredit(accumulated - start, consumed, full, accumulated >= required);
        }
    }
}
