/*
 * Decides whether a kerbal is Kaffeinated from the start time held in KerbalKoffeeScenario.Store
 * plus the configured duration, and starts new activations. TryKaffeinate resolves the consuming
 * part, opens an attempt through TryBeginKaffeination and commits it. TryBeginKaffeination returns
 * an already-active attempt for a running timer; otherwise it charges the activation cost from the
 * consumer's sources and records a new start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// A kerbal remains Kaffeinated for the configured activation duration
    /// after the recorded start. The timer is scoped to ProtoCrewMember.name.
    /// </summary>
    public static class KerbalWorkState
    {
        /// <summary>
        /// Read from settings on every access, so a changed setting moves the end of every running
        /// window.
        /// </summary>
        public static double KaffeinatedDuration =>
            KoffeeSettingsLoader.Current.ActivationDuration;
        public static bool IsKaffeinated(ProtoCrewMember kerbal) =>
            GetKaffeinatedRemaining(kerbal) > 0;
        public static double GetKaffeinatedRemaining(ProtoCrewMember kerbal) =>
            GetKaffeinatedRemaining(kerbal, Planetarium.GetUniversalTime());

        internal static double GetKaffeinatedRemaining(ProtoCrewMember kerbal,
            double universalTime)
        {
            if (kerbal == null) return 0;
            // Expiry is ephemeral and idempotent: save only remains authoritative.
            bool found = KerbalKoffeeScenario.Store.TryGetRemaining(
                kerbal.name, universalTime, KaffeinatedDuration, out double remaining,
                out bool expired);
            if (expired)
                UnityEngine.Debug.Log("[Koffee] " + kerbal.name +
                    " Kaffeinated expired.");
            // Missing, non-positive, NaN or infinite remainders all count as zero.
            return found && remaining > 0 && !double.IsNaN(remaining) &&
                    !double.IsInfinity(remaining) ? remaining : 0;
        }

        internal static bool TryGetKaffeinatedWindow(ProtoCrewMember kerbal,
            out KaffeinatedWindow window)
        {
            if (kerbal != null &&
                KerbalKoffeeScenario.Store.TryGetStart(kerbal.name, out double start))
            {
                double end = start + KaffeinatedDuration;
                // A non-finite end, for example from an infinite duration, means there is no
                // window.
                if (!double.IsNaN(end) && !double.IsInfinity(end))
                {
                    window = new KaffeinatedWindow(start, end);
                    return true;
                }
            }
            window = default;
            return false;
        }

        internal static double GetKaffeinatedUntil(ProtoCrewMember kerbal)
        {
            // Returns 0 when the kerbal has no valid window.
            return TryGetKaffeinatedWindow(kerbal, out KaffeinatedWindow window) ?
                window.EndUT : 0;
        }

        internal static bool IsKaffeinatedAt(ProtoCrewMember kerbal,
            double universalTime) =>
            TryGetKaffeinatedWindow(kerbal, out KaffeinatedWindow window) &&
            window.Contains(universalTime);

        public static bool TryKaffeinate(ProtoCrewMember kerbal, Part consumer)
        {
            try
            {
                Part liveConsumer = EvaKoffeeSources.Consumer(consumer);
                // The using block disposes the attempt whether or not Commit runs, including when
                // it throws.
                using (KaffeinationAttempt attempt = TryBeginKaffeination(
                    kerbal, liveConsumer, true))
                {
                    if (attempt == null) return false;
                    attempt.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false, so callers never see it.
                UnityEngine.Debug.LogError(
                    "[Koffee] Kaffeination failed and was rolled back: " + ex);
                return false;
            }
        }

        internal static KaffeinationAttempt TryBeginKaffeination(
            ProtoCrewMember kerbal, Part consumer, bool logDetails) =>
            TryBeginKaffeination(kerbal, consumer,
                Planetarium.GetUniversalTime(), logDetails);

        internal static KaffeinationAttempt TryBeginKaffeination(
            ProtoCrewMember kerbal, Part consumer, double activationUT,
            bool logDetails, List<IResourceAccount> sources = null)
        {
            // A renewal while still active returns before the consumer is checked, so it needs no
            // part and charges nothing.
            if (kerbal == null || string.IsNullOrEmpty(kerbal.name)) return null;
            // Only an already-valid renewal may seed the engineering coordinator.
            // A transient invalid numeric timer must not violate monotonicity.
            if (IsKaffeinatedAt(kerbal, activationUT))
            {
                // For example, a window ending at 1500 checked at 1200 logs 00:05:00.
                double remaining = GetKaffeinatedUntil(kerbal) - activationUT;
                if (logDetails) UnityEngine.Debug.Log("[Koffee] " + kerbal.name +
                    " already Kaffeinated, remaining " + FormatDuration(remaining));
                return KaffeinationAttempt.AlreadyActive(kerbal);
            }

            if (logDetails) UnityEngine.Debug.Log("[Koffee] " + kerbal.name +
                " needs Koffee.");
            // From here on, a new activation needs a consumer to pay from.
            if (consumer == null) return null;

            // Any earlier window, which cannot cover activationUT here, is handed to the
            // coordinator before the start is overwritten.
            if (TryGetKaffeinatedWindow(kerbal, out KaffeinatedWindow previousWindow))
                EngineeringRenewalCoordinator.RememberCommitted(kerbal,
                    previousWindow);
            // Classify the fresh commodity before a reserved Fuel failure can
            // leave an already consumed Koffee Grind visibly uncast.
            KoffeeLonapse.CoffeeObservation lonapse =
                KoffeeLonapse.BeforeCoffee(kerbal, consumer, activationUT);
            // The payment is drawn from the given sources, or from those found for the consumer;
            // null means it could not be paid and no start is recorded.
            ResourcePayment payment = ResourcePayment.TryTake(
                KoffeeSettingsLoader.Current.ActivationCost,
                sources ?? KoffeeSources.Find(consumer));
            if (payment == null) return null;
            lonapse?.Debited(KoffeeSettingsLoader.Current.ActivationCost);
            // The old start is read before SetStart so the attempt can carry it.
            double? previousStart = KerbalKoffeeScenario.Store.TryGetStart(
                kerbal.name, out double startedAt) ?
                (double?)startedAt : null;
            double until = activationUT + KaffeinatedDuration;
            // If recording the start or building the attempt throws, the payment is disposed and
            // the exception is rethrown.
            try
            {
                KerbalKoffeeScenario.Store.SetStart(kerbal.name, activationUT);
                return KaffeinationAttempt.Activated(kerbal, previousStart,
                    activationUT, until, payment, lonapse);
            }
            catch
            {
                payment.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Negative input clamps to zero and fractions are dropped; hours are not wrapped, so
        /// 3725.9 gives 01:02:05 and 90000 gives 25:00:00.
        /// </summary>
        internal static string FormatDuration(double seconds)
        {
            seconds = Math.Max(0, seconds);
            int total = (int)Math.Floor(seconds);
            int hours = total / 3600;
            int minutes = (total % 3600) / 60;
            int secs = total % 60;
            return hours.ToString("00", CultureInfo.InvariantCulture) + ":" +
                   minutes.ToString("00", CultureInfo.InvariantCulture) + ":" +
                   secs.ToString("00", CultureInfo.InvariantCulture);
        }
    }

}
