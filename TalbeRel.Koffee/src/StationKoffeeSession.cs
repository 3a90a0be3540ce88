/*
 * Tracks kaffeinated time windows per name and lets callers claim coverage of a time span through
 * a transaction that is either committed or rolled back. Begin finds or creates a History keyed by
 * ordinal name and wraps it in a Transaction. Coverage and TeamCoverage move a cursor across
 * windows and call Activate to buy or reserve a new window when none covers the cursor. Each new
 * window or reservation is logged as a Renewal. Commit settles those payments and leases, while
 * Dispose without Commit undoes them newest first and restores the scenario store's start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee
{
    internal sealed class StationKoffeeSession
    {
        /// <summary>
        /// Both Begin overloads share one History per name. A name first seen through the name-only
        /// overload keeps a null Crew even if it is later begun with a crew member.
        /// </summary>
        private readonly Dictionary<string, History> histories =
            new Dictionary<string, History>(StringComparer.Ordinal);

        internal Transaction Begin(string name, List<IResourceAccount> sources)
        {
            if (!histories.TryGetValue(name, out var history))
            {
                history = new History(name);
                histories.Add(name, history);
            }
            return new Transaction(history, sources);
        }

        /// <summary>
        /// Sources are looked up from the consumer part. Passing the consumer into the transaction
        /// is what lets Activate take the coordinator path.
        /// </summary>
        internal Transaction Begin(ProtoCrewMember crew, Part consumer)
        {
            if (!histories.TryGetValue(crew.name, out var history)) {
                history = new History(crew.name, crew);
                histories.Add(crew.name, history);
            }
            return new Transaction(history, KoffeeSources.Find(consumer), consumer);
        }

        internal sealed class History
        {
            internal readonly string Name;
            internal readonly ProtoCrewMember Crew;
            internal readonly List<KaffeinatedWindow> Windows = new List<KaffeinatedWindow>();

            /// <summary>
            /// Seeds one window from a start time already in the scenario store: a stored start of
            /// 500 gives the window 500 to 500 + KaffeinatedDuration. With nothing stored the list
            /// starts empty.
            /// </summary>
            internal History(string name, ProtoCrewMember crew = null)
            {
                Name = name;
                Crew = crew;
                if (KerbalKoffeeScenario.Store.TryGetStart(name, out var start))
                    Windows.Add(new KaffeinatedWindow(
                        start, start + KerbalWorkState.KaffeinatedDuration));
            }

            /// <summary>
            /// When there is a crew member, windows come from EngineeringRenewalCoordinator and the
            /// local Windows list is not read here.
            /// </summary>
            internal IReadOnlyList<KaffeinatedWindow> AllWindows =>
                Crew != null
                    ? EngineeringRenewalCoordinator.Windows(Crew)
                    : Windows;

            /// <summary>
            /// Casting to nullable makes LastOrDefault return null when no window contains now, not
            /// a default window. If several windows overlap now, the last one listed wins.
            /// </summary>
            internal KaffeinatedWindow? At(double now) =>
                AllWindows.Where(window => window.Contains(now))
                          .Cast<KaffeinatedWindow?>().LastOrDefault();
        }

        /// <summary>
        /// Uncommitted work is rolled back: Dispose reverts every renewal unless Commit ran first,
        /// so use it in a using block and call Commit only on success.
        /// </summary>
        internal sealed class Transaction : IDisposable
        {
            private readonly History history;
            private readonly List<IResourceAccount> sources;
            private readonly Part consumer;
            private bool settled;
            private readonly List<Renewal> renewals = new List<Renewal>();

            internal Transaction(History history, List<IResourceAccount> sources,
                                 Part consumer = null)
            {
                this.history = history;
                this.sources = sources;
                this.consumer = consumer;
            }

            /// <summary>
            /// True when a window covers now, either one that already exists or one Activate has
            /// just bought or reserved.
            /// </summary>
            internal bool Ensure(double now) => Activate(now) != null;

            /// <summary>
            /// Returns how many seconds in start..end can be covered, up to remaining, buying
            /// windows as needed; renewals stay pending until Commit. Example: start 0, end 100,
            /// remaining 30, with a window ending at 20. The first pass counts 0..20, and the walk
            /// then needs only 10 more seconds from whatever window Ensure yields at 20.
            /// </summary>
            internal double Coverage(double start, double end, double remaining)
            {
                double cursor = start, covered = 0;
                // The counter caps the walk at 100000 passes, so a run of tiny windows cannot loop
                // without end.
                for (int i = 0; cursor < end && covered < remaining && i++ < 100000; ) {
                    double next = NextStart(cursor);
                    // Jumping to a later window's start avoids calling Activate, which refuses to
                    // open a window while another is still scheduled ahead.
                    if (next > cursor) {
                        cursor = next;
                        continue;
                    }
                    if (!Ensure(cursor))
                        break;
                    double limit = Math.Min(end, Math.Min(history.At(cursor).Value.EndUT,
                                                        cursor + remaining - covered));
                    // A zero-length step stops the walk instead of spinning. This happens when the
                    // window ends at the cursor or nothing is left to cover.
                    if (limit <= cursor)
                        break;
                    covered += limit - cursor;
                    cursor = limit;
                }
                return covered;
            }

            /// <summary>
            /// Renewals are recorded on the other transaction, so its own Commit or Dispose settles
            /// them, not this one's.
            /// </summary>
            internal bool EnsureTeam(Transaction other, double now) => other.Ensure(now);

            /// <summary>
            /// Walks the other transaction's windows like Coverage does, with three differences.
            /// Each slice can be trimmed by authorize, reported through actualCoverage, and counted
            /// through weightedSeconds instead of raw seconds; weighted amounts are capped at what
            /// remains.
            /// </summary>
            internal double TeamCoverage(
                Transaction other, double start, double end, double remaining,
                Func<double, double, double> authorize = null,
                Func<double, double, double> weightedSeconds = null,
                Action<double, double> actualCoverage = null)
            {
                double cursor = start, covered = 0;
                for (int i = 0; cursor < end && covered < remaining && i++ < 100000; ) {
                    double next = other.NextStart(cursor);
                    if (next > cursor) {
                        cursor = next;
                        continue;
                    }
                    // Remembers the renewal count so that a slice rejected by authorize rolls back
                    // only the renewal made for that slice.
                    int mark = other.renewals.Count;
                    if (!other.Ensure(cursor))
                        break;
                    double limit = Math.Min(end, other.history.At(cursor).Value.EndUT);
                    // With weightedSeconds, KomfortRate.Limit picks where the slice ends instead
                    // of adding the raw remaining seconds.
                    limit = weightedSeconds == null
                        ? Math.Min(limit, cursor + remaining - covered)
                        : KomfortRate.Limit(cursor, limit, remaining - covered,
                                              weightedSeconds, false);
                    if (limit <= cursor)
                        break;
                    double accepted = authorize == null
                        ? limit - cursor : authorize(cursor, limit);
                    if (accepted <= 0) {
                        other.Rollback(mark);
                        break;
                    }
                    // actualCoverage receives the accepted raw interval even when covered is
                    // counted in weighted seconds.
                    actualCoverage?.Invoke(cursor, cursor + accepted);
                    covered += weightedSeconds == null ? accepted : Math.Min(remaining - covered,
                        weightedSeconds(cursor, cursor + accepted));
                    cursor += accepted;
                    // A partial acceptance ends the walk after counting what was accepted. For
                    // example, authorize returning 4 of a 10-second slice adds those 4 seconds and
                    // stops.
                    if (cursor < limit)
                        break;
                }
                return covered;
            }

            /// <summary>
            /// Returns now when a window covers it. Otherwise it returns the earliest later window
            /// start, or now again when no window lies ahead.
            /// </summary>
            private double NextStart(double now) =>
                history.At(now) != null
                    ? now
                    : history.AllWindows
                             .Where(window => window.StartUT > now)
                             .Select(window => window.StartUT)
                             .DefaultIfEmpty(now)
                             .Min();

            /// <summary>
            /// Takes one of two paths. With both a crew member and a consumer part, an active
            /// window is observed, or a missing one is reserved, through
            /// EngineeringRenewalCoordinator under a lease. Otherwise a missing window is bought
            /// from sources at the configured activation cost and its start is written to the
            /// scenario store. Both paths return null while a later window is still scheduled.
            /// </summary>
            private KaffeinatedWindow? Activate(double now)
            {
                var active = history.At(now);
                if (history.Crew != null && consumer != null) {
                    var lease = new EngineeringProcessingLease();
                    if (active.HasValue) {
                        EngineeringRenewalCoordinator.Observe(history.Crew, active.Value, lease);
                    } else {
                        if (history.AllWindows.Any(window => window.StartUT > now))
                            return null;
                        active = EngineeringRenewalCoordinator.TryReserve(
                            history.Crew, consumer, now, lease);
                    }
                    // A lease that ends up holding no window is completed at once and is not
                    // recorded.
                    if (active == null) {
                        lease.Complete();
                        return null;
                    }
                    renewals.Add(new Renewal(null, null, active.Value, lease));
                    return active;
                }
                if (active != null)
                    return active;
                // This path looks only at the local Windows list for later windows.
                if (history.Windows.Any(window => window.StartUT > now))
                    return null;
                var payment = ResourcePayment.TryTake(
                    KoffeeSettingsLoader.Current.ActivationCost, sources);
                if (payment == null)
                    return null;
                // Saves the previously stored start so Rollback can put it back, or leave it unset
                // when there was none.
                double? previous = KerbalKoffeeScenario.Store.TryGetStart(
                                       history.Name, out var stored)
                    ? stored : (double?)null;
                try {
                    KerbalKoffeeScenario.Store.SetStart(history.Name, now);
                    var fresh = new KaffeinatedWindow(
                        now, now + KerbalWorkState.KaffeinatedDuration);
                    history.Windows.Add(fresh);
                    renewals.Add(new Renewal(previous, payment, fresh));
                    return fresh;
                } catch {
                    KerbalKoffeeScenario.Store.RestoreStart(history.Name, previous);
                    payment.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Calling Commit again does nothing once the transaction is settled, and a later
            /// Dispose does nothing either.
            /// </summary>
            internal void Commit()
            {
                if (settled)
                    return;
                // Lease renewals carry no payment and payment renewals carry no lease, so each
                // step acts only on the kind that is present.
                foreach (var renewal in renewals) {
                    renewal.Payment?.Commit();
                    if (renewal.Lease != null) {
                        renewal.Lease.MarkProgress();
                        renewal.Lease.Complete();
                    }
                }
                settled = true;
            }

            private void Rollback(int mark)
            {
                // Undone newest first, so each restore puts back the start that was stored before
                // that renewal. With two renewals, the store ends at the first renewal's Previous.
                for (int i = renewals.Count - 1; i >= mark; i--) {
                    var renewal = renewals[i];
                    if (renewal.Lease != null) {
                        renewal.Lease.Complete();
                    } else {
                        KerbalKoffeeScenario.Store.RestoreStart(
                            history.Name, renewal.Previous);
                        // Removes the first list entry that equals the recorded window.
                        history.Windows.Remove(renewal.Window);
                        renewal.Payment.Dispose();
                    }
                    renewals.RemoveAt(i);
                }
            }

            public void Dispose()
            {
                if (settled)
                    return;
                Rollback(0);
                settled = true;
            }

            /// <summary>
            /// Previous holds the store's start before a bought window, or null if none was set.
            /// Lease is set only for coordinator windows, which leave Previous and Payment null.
            /// </summary>
            private readonly struct Renewal {
                internal readonly double? Previous;
                internal readonly ResourcePayment Payment;
                internal readonly KaffeinatedWindow Window;
                internal readonly EngineeringProcessingLease Lease;
                internal Renewal(double? previous, ResourcePayment payment,
                                 KaffeinatedWindow window,
                                 EngineeringProcessingLease lease = null) {
                    Previous = previous;
                    Payment = payment;
                    Window = window;
                    Lease = lease;
                }
            }
        }
    }
}
