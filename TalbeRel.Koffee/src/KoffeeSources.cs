/*
 * Finds the Koffee containers on a vessel that stock crossfeed can reach, and wraps them as
 * IResourceAccount objects that read and write the live PartResource. Find and Available(Part)
 * scan every part of the consumer's vessel. Each part goes through Accessible, which runs the
 * crossfeed test and then looks up the flowing resource. Available(Vessel) tests each part against
 * itself, and NearestMaintenanceCup keeps only the closest part holding at least the activation
 * cost. Each entry point first looks up the "Koffee" definition and returns an empty list or zero
 * when it, or the vessel, is missing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Locates the containers of cups that a crewmember can draw from through
    /// stock crossfeed.
    /// </summary>
    internal static class KoffeeSources
    {
        /// <summary>
        /// Every container through which this crewmember may spend cups.
        /// </summary>
        internal static List<IResourceAccount> Find(Part consumer)
        {
            var accounts = new List<IResourceAccount>();
            var definition = PartResourceLibrary.Instance.GetDefinition("Koffee");
            // A missing definition or vessel gives an empty list rather than null, so callers can
            // iterate the result without a check.
            if (definition == null || consumer.vessel == null) return accounts;
            foreach (var source in consumer.vessel.parts)
            {
                var resource = Accessible(consumer, source, definition);
                // The account keeps the consumer and source pair, so CanWithdraw can later re-run
                // this same crossfeed test.
                if (resource != null) accounts.Add(new Account(consumer, source, resource, definition));
            }
            return accounts;
        }

        internal static List<IResourceAccount> NearestMaintenanceCup(Part target, Vector3 position)
        {
            var accounts = new List<IResourceAccount>();
            var definition = PartResourceLibrary.Instance.GetDefinition("Koffee");
            // `target.vessel?.loaded != true` rejects a null vessel and an unloaded vessel in one
            // test.
            if (definition == null || target == null || target.vessel?.loaded != true) return accounts;
            Part best = null;
            PartResource resource = null;
            float distance = float.PositiveInfinity;
            foreach (var candidate in target.vessel.parts)
            {
                if (candidate == null || candidate.State == PartStates.DEAD) continue;
                // The candidate is passed as both consumer and source, so this only asks whether
                // the part's own Koffee is flowing, not whether the target can reach it.
                var flowing = Accessible(candidate, candidate, definition);
                // Candidates whose whole-cup count, as computed by ResourcePayment.WholeCups,
                // falls below the current activation cost are skipped even if they are closest.
                if (flowing == null || ResourcePayment.WholeCups(flowing.amount, true) < KoffeeSettingsLoader.Current.ActivationCost) continue;
                var candidateDistance = Vector3.Distance(position, candidate.transform.position);
                // Equal distances go to the lower flightID, so the choice does not depend on part
                // order; with two parts both 3 m away with IDs 12 and 7, part 7 wins.
                if (candidateDistance < distance || (candidateDistance == distance && (best == null || candidate.flightID < best.flightID)))
                { best = candidate; resource = flowing; distance = candidateDistance; }
            }
            if (best != null && resource != null)
                accounts.Add(new Account(best, best, resource, definition));
            return accounts;
        }

        private static PartResource Accessible(Part consumer, Part source, PartResourceDefinition definition)
        {
            // The crossfeed test runs first; when it fails, no resource lookup is made and null is
            // returned.
            if (!consumer.CanCrossfeed(source, definition.id, definition.resourceFlowMode)) return null;
            return source.Resources.GetFlowing(definition.id, true);
        }

        /// <summary>Whole cups directly available to the consumer through stock crossfeed.</summary>
        internal static double Available(Part consumer)
        {
            var definition = PartResourceLibrary.Instance.GetDefinition("Koffee");
            if (definition == null || consumer.vessel == null) return 0;
            double amount = 0;
            foreach (var source in consumer.vessel.parts)
            {
                var resource = Accessible(consumer, source, definition);
                // Each container is converted to whole cups before summing, so the total is a sum
                // of per-container WholeCups results rather than the raw amounts.
                if (resource != null) amount += ResourcePayment.WholeCups(resource.amount, true);
            }
            return amount;
        }

        /// <summary>Whole cups held in the parts of this vessel.</summary>
        internal static double Available(Vessel vessel)
        {
            var definition = PartResourceLibrary.Instance.GetDefinition("Koffee");
            if (definition == null || vessel == null || vessel.parts == null) return 0;
            double amount = 0;
            foreach (var source in vessel.parts)
            {
                if (source == null) continue;
                // There is no consumer here, so each part is tested against itself, exactly as in
                // NearestMaintenanceCup.
                var resource = Accessible(source, source, definition);
                if (resource != null) amount += ResourcePayment.WholeCups(resource.amount, true);
            }
            return amount;
        }

        private sealed class Account : IResourceAccount
        {
            internal Account(Part consumer, Part source, PartResource resource, PartResourceDefinition definition)
            {
                this.consumer = consumer;
                this.source = source;
                this.resource = resource;
                this.definition = definition;
            }
            private readonly Part consumer;
            private readonly Part source;
            private readonly PartResource resource;
            private readonly PartResourceDefinition definition;
            /// <summary>
            /// The setter writes straight into the part's PartResource without clamping to
            /// Capacity.
            /// </summary>
            public double Amount { get => resource.amount; set => resource.amount = value; }
            public double Capacity => resource.maxAmount;
            /// <summary>
            /// This is true only while both parts exist, crossfeed still allows the flow, and the
            /// flowing resource found now is the same instance captured at construction.
            /// </summary>
            public bool CanWithdraw => consumer != null && source != null
                && consumer.CanCrossfeed(source, definition.id, definition.resourceFlowMode)
                && source.Resources.GetFlowing(definition.id, true) == resource;
            /// <summary>
            /// Priority and SourceId are read from the source part on each access, not cached.
            /// </summary>
            public int Priority => source.GetResourcePriority();
            public uint SourceId => source.flightID;
        }
    }
}
