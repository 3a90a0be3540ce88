/*
 * Converts a scientist's affinity and level into research rates, and turns a required and
 * accumulated point budget into remaining seconds or credited points. Bad input raises
 * ArgumentOutOfRangeException. StationResearchPresentation gathers a container's run state, the
 * assigned or candidate scientist and the vessel's comfort factor into read-only values for
 * display. It returns early at the first failed check, leaving the later properties at their
 * defaults.
 */
using System;
using System.Linq;

namespace TalbeRel.Koffee {
    internal static class StationResearchMath {
        internal const double PointsPerMinutePerScore = 0.1;
        internal const double MaximumRatePerHour = 900d;

        /// <summary>
        /// Affinity 7 and level 3 give (7 + 3) × 0.1 = 1 point per minute.
        /// </summary>
        internal static double RatePerMinute(int affinity, int level) {
            ValidateWorker(affinity, level);
            return (affinity + level) * PointsPerMinutePerScore;
        }
        /// <summary>
        /// The factor 6 is 60 × PointsPerMinutePerScore, so this equals RatePerMinute × 60.
        /// Affinity 7 and level 3 give 60 points per hour.
        /// </summary>
        internal static double RatePerHour(int affinity, int level) {
            ValidateWorker(affinity, level);
            return 6d * (affinity + level);
        }

        internal static double RemainingSeconds(
            double required,
            double accumulated,
            double ratePerHour
        ) {
            ValidateWork(required, accumulated, ratePerHour);
            // Required 100, accumulated 40 and a rate of 60 per hour give 60 / 60 × 3600 = 3600
            // seconds. The check below catches a result that overflows to infinity when the rate
            // is tiny.
            double seconds = (required - accumulated) / ratePerHour * 3600d;
            NonNegativeFinite(seconds, nameof(ratePerHour));
            return seconds;
        }

        /// <summary>
        /// Returns the accumulated points after coveredSeconds of work at ratePerHour, never above
        /// required. RemainingSeconds runs first, so all of its validation applies here too.
        /// </summary>
        internal static double Credit(
            double required,
            double accumulated,
            double ratePerHour,
            double coveredSeconds
        ) {
            NonNegativeFinite(coveredSeconds, nameof(coveredSeconds));
            double remainingSeconds = RemainingSeconds(
                required,
                accumulated,
                ratePerHour
            );
            // Zero covered time returns the stored value untouched, so no floating-point drift is
            // added.
            if (coveredSeconds == 0d) {
                return accumulated;
            }
            // Covering the whole remainder returns required exactly, rather than a sum that
            // rounding could leave just short.
            if (coveredSeconds >= remainingSeconds) {
                return required;
            }

            // Required 100, accumulated 40, a rate of 60 per hour and 1800 seconds give 40 + 60 ×
            // 0.5 = 70.
            double credited = Math.Min(
                required,
                accumulated + ratePerHour * (coveredSeconds / 3600d)
            );
            // A result within 1e-9 of required snaps to required, so rounding cannot leave the
            // work a hair short of complete.
            return required - credited < 1e-09
                ? required
                : credited;
        }

        static void ValidateWorker(int affinity, int level) {
            // Accepted affinity is 1 to 10 inclusive.
            if (affinity < 1 || affinity > 10) {
                throw new ArgumentOutOfRangeException(nameof(affinity));
            }
            // Accepted level is 0 to 5 inclusive.
            if (level < 0 || level > 5) {
                throw new ArgumentOutOfRangeException(nameof(level));
            }
        }

        static void ValidateWork(
            double required,
            double accumulated,
            double ratePerHour
        ) {
            PositiveFinite(required, nameof(required));
            NonNegativeFinite(accumulated, nameof(accumulated));
            // Accumulated above required would make the remaining time negative.
            if (accumulated > required) {
                throw new ArgumentOutOfRangeException(nameof(accumulated));
            }
            PositiveFinite(ratePerHour, nameof(ratePerHour));
        }

        static void PositiveFinite(double value, string parameter) {
            if (!Finite(value) || value <= 0d) {
                throw new ArgumentOutOfRangeException(parameter);
            }
        }

        static void NonNegativeFinite(double value, string parameter) {
            if (!Finite(value) || value < 0d) {
                throw new ArgumentOutOfRangeException(parameter);
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities, so the range checks above see real numbers only.
        /// </summary>
        static bool Finite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    internal sealed class StationResearchPresentation {
        internal ScienceCategory? Category { get; }
        internal ScientistSpecialtyProfile Profile { get; }
        internal int Affinity { get; }
        internal int Level { get; }
        internal double RequiredPoints { get; }
        internal double AccumulatedPoints { get; }
        internal double RatePerMinute { get; }
        internal double? RemainingSeconds { get; }
        internal bool Complete { get; }

        internal StationResearchPresentation(
            ModuleKoffeeExperiment module,
            StationExperimentDefinition definition,
            ExperimentContainerState state,
            ProtoCrewMember candidate = null
        ) {
            // A null state or definition, or an incompatible module, leaves everything at its
            // default: Category and RemainingSeconds null, points and rate zero.
            if (state == null || definition == null || module.HasIncompatibleState) {
                return;
            }

            // Any status other than Available means a run is bound to the container, so its stored
            // category, budget and affinity take precedence over the definition's.
            bool binding = state.Status != ExperimentContainerStatus.Available;
            Category = binding ? state.ResearchCategory : definition.ScienceCategory;
            if (Category != definition.ScienceCategory) {
                return;
            }
            AccumulatedPoints = state.AccumulatedResearchPoints;
            RequiredPoints = binding
                ? state.ResearchPointsRequired
                : module.ResearchBudget(definition);
            // A non-positive budget stops here, with the rate and RemainingSeconds unset.
            if (RequiredPoints <= 0d) {
                return;
            }
            // Only a bound run can be complete. RemainingSeconds is set to 0 here so it keeps that
            // value even if the crew checks below fail.
            Complete = binding && state.WorkComplete();
            if (Complete) {
                RemainingSeconds = 0d;
            }

            // A bound run always uses the crew member named in the state. An unbound run prefers
            // the supplied candidate and falls back to the stored name.
            ProtoCrewMember crew = binding
                ? module.vessel?.GetVesselCrew().FirstOrDefault(c =>
                    c.name == state.AssignedKerbalName)
                : candidate
                    ?? module.vessel?.GetVesselCrew().FirstOrDefault(c =>
                        c.name == state.AssignedKerbalName);
            // Requires the Scientist trait, experience 0 to 5 (the range ValidateWorker accepts)
            // and a stored specialty profile. Otherwise Profile, Affinity, Level and the rate stay
            // unset.
            if (crew == null || crew.trait != "Scientist"
                || crew.experienceLevel < 0 || crew.experienceLevel > 5
                || !KerbalSpecialtyScenario.TryGetScientistProfile(
                    crew.name,
                    out var profile
                )) {
                return;
            }
            int affinity = profile.Score(Category.Value);
            // If the scientist's current score for the category differs from the affinity recorded
            // when the run was bound, presentation stops here without a rate.
            if (binding && affinity != state.ResearchAffinity) {
                return;
            }

            Profile = profile;
            Affinity = affinity;
            Level = crew.experienceLevel;
            // With no vessel, the comfort factor defaults to 1, so the raw rate is shown.
            double factor = module.vessel == null
                ? 1d
                : KomfortRuntime.CurrentFactor(module.vessel);
            RatePerMinute = KoffeeResearchRates.RatePerMinute(affinity, Level)
                * factor;
            // Remaining time uses the hourly rate scaled by the same comfort factor as the
            // per-minute rate.
            RemainingSeconds = Complete
                ? 0d
                : StationResearchMath.RemainingSeconds(
                    RequiredPoints,
                    AccumulatedPoints,
                    KoffeeResearchRates.RatePerHour(affinity, Level) * factor);
        }
    }
}
