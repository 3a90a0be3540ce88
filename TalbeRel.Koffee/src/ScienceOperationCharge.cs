/*
 * Takes a fixed 20 units of electric charge from the parts that can crossfeed to a consumer part,
 * highest resource priority first, and can put it back. Take runs the same reserve check as
 * Available, then drains parts in order and records each touched resource's amount from before the
 * debit. Dispose writes those amounts back unless Commit ran first. A caller takes the charge,
 * does its work, commits on success and always disposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee {
    // Electric charge lease on the parts a consumer part draws from. Debits are restored on dispose
    // unless the lease was committed.
    internal sealed class ScienceOperationCharge : IDisposable {
        /// <summary>
        /// Holds each resource's amount before its debit, not the amount taken, so restoring sets
        /// absolute values.
        /// </summary>
        private readonly List<KeyValuePair<PartResource, double>> debits =
            new List<KeyValuePair<PartResource, double>>();
        private bool committed;

        private static PartResource[] Accessible(Part consumer) {
            PartResourceDefinition ec = PartResourceLibrary.Instance
                .GetDefinition("ElectricCharge");
            // A null result here counts as insufficient in Sufficient.
            if (ec == null || consumer?.vessel == null) return null;
            return consumer.vessel.parts
                .Where(p => p != null && p.State != PartStates.DEAD
                    && consumer.CanCrossfeed(p, ec.id, ec.resourceFlowMode))
                .OrderByDescending(p => p.GetResourcePriority())
                .Select(p => p.Resources.GetFlowing(ec.id, true))
                .Where(r => r != null).ToArray();
        }

        /// <summary>
        /// Every amount must be finite and non-negative, and the total must reach 20; for example,
        /// 12 + 9 = 21 passes.
        /// </summary>
        private static bool Sufficient(PartResource[] resources) {
            return resources != null
                && resources.All(r => ExperimentContainerState.Finite(r.amount)
                    && r.amount >= 0d)
                && resources.Sum(r => r.amount) >= 20d;
        }

        internal static bool Available(Part consumer)
        { return Sufficient(Accessible(consumer)); }

        internal static ScienceOperationCharge Take(Part consumer) {
            var lease = new ScienceOperationCharge();
            PartResource[] resources = Accessible(consumer);
            if (!Sufficient(resources)) return null;
            double cost = 20d;
            try {
                foreach (PartResource resource in resources) {
                    // Empty resources are skipped, so they are never recorded or restored.
                    if (resource.amount <= 0d) continue;
                    // Trace with cost 20: a part with 12 takes 12 and leaves cost 8, then a part
                    // with 9 gives 8, keeps 1, and cost reaches 0.
                    double amount = Math.Min(cost, resource.amount);
                    lease.debits.Add(new KeyValuePair<PartResource, double>(
                        resource, resource.amount));
                    resource.amount -= amount;
                    cost -= amount;
                    if (cost <= 0d) return lease;
                }
            } catch { lease.Dispose(); throw; }
            // This is reached when the loop ends with cost still above zero; every debit made so
            // far is undone.
            lease.Dispose();
            return null;
        }

        internal void Commit() { committed = true; }

        public void Dispose() {
            if (committed) return;
            foreach (var debit in debits) debit.Key.amount = debit.Value;
            // Marking the lease committed stops a second Dispose from restoring the amounts again.
            committed = true;
        }
    }
}
