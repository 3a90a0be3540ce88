/*
 * Records and rate-limits log lines about how much ElectricCharge a stock conversion asked for and
 * got, and tracks pending kaffeination renewals shared by processing invocations. Begin opens a
 * Sample and pushes it onto a per-thread stack. BeforeDebit, AfterDebit and FinishDebit add each
 * matching EC debit to the innermost Sample, and Dispose or Report sends a summary through
 * Publish, which logs each consumer at most once per eight clock seconds. Separately,
 * EngineeringProcessingLease collects PendingRenewal references, and EngineeringRenewalCoordinator
 * commits or drops each renewal under one lock once its last lease releases it. Committed windows
 * stay visible in Recent only until the frame changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static TalbeRel.Koffee.EngineeringMath;
using Debug = UnityEngine.Debug;

namespace TalbeRel.Koffee {
    /// <summary>Read-only stock processing observation. It cannot alter resources or scheduling.</summary>
    internal static class EngineeringPowerDiagnostics
    {
        /// <summary>
        /// Begin, Solver and ReportCore all return early while this is false, so no samples, gates
        /// or log lines are produced.
        /// </summary>
        internal static bool Enabled = false;
        /// <summary>
        /// Seconds as a double from Stopwatch ticks; because it is a settable field, Publish's
        /// eight-second gate can be driven by another time source.
        /// </summary>
        internal static Func<double> Clock = () => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        /// <summary>
        /// errorLogged limits Failed to one warning until Clear; limitLogged limits the
        /// consumer-cap warning, and Publish also resets it when the game or scene changes.
        /// </summary>
        static bool errorLogged, limitLogged;
        /// <summary>
        /// Per-consumer throttle state: Next is the Clock time before which logging is suppressed,
        /// Suppressed and Changes count calls and distinct states since the last log line, and
        /// Recent holds at most the last four states.
        /// </summary>
        sealed class Gate
        {
            public double Next;
            public int Suppressed;
            public int Changes;
            public string State = "";
            public readonly Queue<string> Recent = new Queue<string>();
        }
        /// <summary>
        /// Every entry is dropped when the game or scene changes, and the map stops growing at 2048
        /// entries.
        /// </summary>
        static readonly Dictionary<object, Gate> gates = new Dictionary<object, Gate>();
        static Game game;
        static GameScenes scene;
        /// <summary>
        /// Innermost open Sample on this thread: the Sample constructor pushes itself here and
        /// Dispose restores its parent, so nested samples behave as a stack and debits are credited
        /// to the innermost one.
        /// </summary>
        [ThreadStatic] static Sample current;

        /// <summary>Resets consumer gates, the current sample and the one-time log flags.</summary>
        internal static void Clear() { gates.Clear(); game = null; current = null; errorLogged = limitLogged = false; }

        /// <summary>
        /// The caller creates one Sample per conversion and calls Complete once the work is known,
        /// while the debit hooks fill Requested, Received and Receipts; Dispose reports unless
        /// Deferred is set, in which case the caller calls Report itself with its own status.
        /// </summary>
        internal sealed class Sample : IDisposable
        {
            readonly Sample parent;
            readonly Part part;
            readonly PartModule module;
            readonly double from, to, nominal, adjusted, komfort, saving;
            readonly float efficiency;
            readonly string reason, engineer, activity, mode;
            readonly int score, level, ecId;
            readonly bool coffee;
            /// <summary>
            /// reported makes the first successful report final; disposed keeps a second Dispose
            /// from popping the stack twice.
            /// </summary>
            bool completed, disposed, reported;
            string publication = "stock-processing";
            /// <summary>
            /// InDebit is true while a counted debit is in progress, so a nested debit on the same
            /// sample is not counted twice.
            /// </summary>
            internal bool Deferred, InDebit;
            internal double Requested, Received;
            internal int Receipts;
            double work;
            internal Sample(ConversionRecipe original, ConversionRecipe recipe, Part part, PartModule module,
                double from, double to, float efficiency, string reason, string engineer,
                EngineeringAffinity affinity, int score, int level, bool coffee, double komfort, double saving)
            {
                this.part = part; this.module = module; this.from = from; this.to = to; this.efficiency = efficiency;
                this.reason = reason; this.engineer = engineer; activity = affinity.ToString(); this.score = score;
                this.level = level; this.coffee = coffee; this.komfort = komfort; this.saving = saving;
                // Sums every ElectricCharge input ratio, e.g. inputs of 0.5 and 0.25 give 0.75;
                // adjusted does the same for the modified recipe, so their ratio shows the saving.
                nominal = original.Inputs.Where(r => r.ResourceName == "ElectricCharge").Sum(r => r.Ratio);
                adjusted = recipe.Inputs.Where(r => r.ResourceName == "ElectricCharge").Sum(r => r.Ratio);
                mode = module is BaseConverter converter ? converter.ConverterName : module.GetType().Name;
                // Matches compares debits against this id, so only ElectricCharge debits are
                // counted.
                ecId = PartResourceLibrary.Instance.GetDefinition("ElectricCharge").id;
                // Because this is the last step, an exception from any earlier line, which Begin
                // catches, leaves current unchanged.
                parent = current; current = this;
            }
            /// <summary>
            /// Without this call the report shows result "exception" and every work-based value as
            /// "unavailable".
            /// </summary>
            internal void Complete(double timeFactor) { work = timeFactor; completed = true; }
            /// <summary>
            /// current is restored to the parent even when no report is sent, so a sample must be
            /// disposed in reverse order of creation.
            /// </summary>
            public void Dispose() { if (!disposed) { disposed = true; current = parent; if (!Deferred) Report("stock-processing"); } }
            internal void Report(string status)
            {
                try { ReportCore(status); }
                catch (Exception error) { Failed(error); }
            }
            void ReportCore(string status)
            {
                // While disabled the sample is not marked reported, so a later Report after
                // enabling can still publish; once reported, later statuses are ignored.
                if (reported || !Enabled) return;
                reported = true; publication = status;
                // Not completed gives "exception"; completed with work above zero gives "work";
                // zero, negative or NaN work gives "blocked".
                string result = completed ? work > 0 ? "work" : "blocked" : "exception";
                string visibility = StationDbsIntegration.Active ? "loaded-DBS" : "loaded-stock";
                // The gate compares this string to detect state changes; it holds no UT, so
                // samples differing only in time do not count as changes.
                string state = reason + "/" + engineer + "/" + Number(saving) + "/" + coffee + "/" + Number(komfort)
                    + "/" + mode + "/" + result + "/" + publication + "/" + StationDbsIntegration.Active
                    + "/" + part.vessel.packed + "/" + TimeWarp.WarpMode + "/" + part.vessel.id;
                // The detail text is built only if the gate lets the log through, and `from`
                // stamps the state kept in Recent.
                Publish(module, state, () =>
                {
                    double elapsed = to - from;
                    // The module index and RuntimeHelpers hash tell apart identical modules on one
                    // part; the no-saving reference scales the observed request by
                    // nominal/adjusted, e.g. 6 EC requested with coefficients 1.0 and 0.75 gives 8
                    // EC.
                    return "route=" + visibility + " UT=[" + Number(from) + "," + Number(to) + "] elapsedUT=" + Number(elapsed)
                        + "s vessel=" + part.vessel.id + ":" + Text(part.vessel.vesselName)
                        + " part=" + part.flightID + ":" + part.persistentId + ":" + Text(part.partInfo?.name ?? part.name)
                        + " module=" + module.GetType().Name + "#" + part.Modules.Cast<PartModule>().ToList().IndexOf(module) + ":"
                        + RuntimeHelpers.GetHashCode(module)
                        + " mode=" + Text(mode) + " loaded=" + part.vessel.loaded + " packed=" + part.vessel.packed
                        + " warp=" + TimeWarp.WarpMode + "/" + Number(TimeWarp.CurrentRate)
                        + " activity=" + activity + " engineer=" + Text(engineer) + " score=" + score + " stockLevel=" + level
                        + " coffee=" + coffee + " komfort=" + Number(komfort) + " saving=" + Number(saving)
                        + " reason=" + reason + " result=" + result + " publication=" + publication
                        + " nominalCoeff=" + Number(nominal) + "EC/work-s adjustedCoeff=" + Number(adjusted)
                        + "EC/work-s callerEfficiency=" + Number(efficiency)
                        + " stockPotential=" + Number(nominal * efficiency) + "EC/UT-s(calc,before-other-limits) TimeFactor="
                        + (completed ? Number(work) : "unavailable") + "work-s(includes-stock-efficiency-and-limits) sameWorkNominalRecipe="
                        + (completed ? Number(nominal * work) : "unavailable") + "EC(calc) sameWorkAdjustedRecipe="
                        + (completed ? Number(adjusted * work) : "unavailable") + "EC(calc) physicalRequested="
                        + (Receipts > 0 ? Number(Requested) : "unobserved") + "EC physicalReceived="
                        + (Receipts > 0 ? Number(Received) : "unobserved") + "EC receipts=" + Receipts
                        + " observation=" + (Receipts > 0 ? "Part.RequestResource-return" : "no-return-observed")
                        + " noSavingSameWorkPhysicalRequest="
                        + (adjusted > 0 && Receipts > 0 ? Number(Requested * nominal / adjusted) : "unavailable")
                        + "EC(calc-reference,not-second-run)";
                }, from);
            }
            /// <summary>
            /// Requires the same Part reference, the ElectricCharge id and a positive demand; zero
            /// or negative demands are ignored.
            /// </summary>
            internal bool Matches(Part source, int resource, double demand) { return source == part && resource == ecId && demand > 0; }
        }

        /// <summary>Observes one stock debit without altering pump state, request, return, or caller logic.</summary>
        internal static void BeforeDebit(Part __instance, int resourceID, double demand, out Debit __state)
        {
            // A null state makes AfterDebit and FinishDebit do nothing for this call.
            __state = null;
            // Skips when no sample is open, when a counted debit is already in progress on it, or
            // when the debit does not match.
            if (current == null || current.InDebit || !current.Matches(__instance, resourceID, demand)) return;
            current.InDebit = true;
            // The owner is captured now, so AfterDebit credits this sample even if current changes
            // during the debit.
            __state = new Debit(current, demand);
        }

        /// <summary>Records stock's returned physical amount.</summary>
        internal static void AfterDebit(Debit __state, double __result)
        {
            if (__state == null) return;
            __state.Owner.Requested += __state.Requested;
            __state.Owner.Received += __result;
            // Receipts above zero is what lets the report print Requested and Received instead of
            // "unobserved".
            __state.Owner.Receipts++;
        }

        /// <summary>Leaves the pump's original exception visible after facts are written.</summary>
        internal static Exception FinishDebit(Debit __state, Exception __exception)
        {
            // InDebit is cleared whether or not the debit threw, and the exception, or null, is
            // returned unchanged.
            if (__state != null) __state.Owner.InDebit = false;
            return __exception;
        }

        internal sealed class Debit
        {
            internal readonly Sample Owner;
            internal readonly double Requested;

            internal Debit(Sample owner, double requested)
            {
                Owner = owner;
                Requested = requested;
            }
        }

        /// <summary>
        /// Lets other code publish through the same per-consumer gate with its own state and
        /// detail; these entries carry no UT stamp.
        /// </summary>
        internal static void Solver(object consumer, string state, Func<string> detail)
        {
            if (!Enabled) return;
            try { Publish(consumer, state, detail); } catch (Exception e) { Failed(e); }
        }

        /// <summary>
        /// Only the first error is logged; the inner catch swallows a failure of the logging call
        /// itself.
        /// </summary>
        static void Failed(Exception error) { if (!errorLogged) { errorLogged=true; try { Debug.LogWarning("[Koffee][EngineeringPower] Recorder unavailable; processing unchanged: "+error); } catch (Exception) { } } }

        static void Publish(object consumer, string state, Func<string> detail, double stateUT = double.NaN)
        {
            // A new game or scene drops all gates and re-arms the limit warning.
            if (game!=HighLogic.CurrentGame || scene!=HighLogic.LoadedScene) { gates.Clear(); limitLogged=false; game=HighLogic.CurrentGame; scene=HighLogic.LoadedScene; }
            // At 2048 tracked consumers, new ones are dropped after one warning while existing
            // ones keep logging.
            if (!gates.TryGetValue(consumer, out Gate gate)) { if (gates.Count>=2048) { if(!limitLogged) { limitLogged=true; Debug.LogWarning("[Koffee][EngineeringPower] Diagnostic consumer limit (2048) reached; new consumers omitted until scene/game reset."); } return; } gates.Add(consumer, gate = new Gate()); }
            // A changed state is queued, flattened and stamped, and the oldest entry is dropped
            // once four are held.
            if (gate.State!=state) { gate.Changes++; gate.State=state; if(gate.Recent.Count==4) gate.Recent.Dequeue(); gate.Recent.Enqueue(Text(state)+(double.IsNaN(stateUT)?"":"@UT="+Number(stateUT))); }
            // Inside the window the call only counts as suppressed and returns without building
            // the detail text.
            double now = Clock(); if (now < gate.Next) { gate.Suppressed++; return; }
            Debug.Log("[Koffee][EngineeringPower] " + detail() + " suppressed=" + gate.Suppressed + " stateChanges=" + gate.Changes +
                (gate.Changes>1?" recentStates=["+string.Join(";",gate.Recent)+"] (last four only)":"") +
                " (one exact interval; no averaging across states)");
            // E.g. a log at t=100 with one call per second suppresses the calls at 101 to 107, and
            // the call at 108 logs with suppressed=7.
            gate.Next = now + 8; gate.Suppressed = gate.Changes = 0; gate.Recent.Clear();
        }

        /// <summary>
        /// Nine significant digits in the invariant culture keep numbers round-trippable and
        /// locale-independent.
        /// </summary>
        static string Number(double value) { return value.ToString("G9", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Keeps each value on one log line and swaps '|' for '/'.
        /// </summary>
        static string Text(string value) { return value.Replace("\r"," ").Replace("\n"," ").Replace("|","/"); }

        /// <summary>Starts an exact facts-only sample for one ordinary conversion.</summary>
        internal static Sample Begin(ConversionRecipe original, ConversionRecipe adjusted, Part part, PartModule module,
            double from, double to, float efficiency, string reason, string engineer = "", EngineeringAffinity affinity = EngineeringAffinity.Systems,
            int score = 0, int level = -1, bool coffee = false, double komfort = 1, double saving = 0)
        {
            // Returns null when disabled or when the constructor throws, which a using statement
            // accepts.
            if (!Enabled) return null;
            try { return new Sample(original, adjusted, part, module, from, to, efficiency, reason, engineer, affinity, score, level, coffee, komfort, saving); }
            catch (Exception e) { Failed(e); return null; }
        }
    }

    /// <summary>One process invocation's reservation/settlement owner. It records only facts proven by the caller.</summary>
    internal sealed class EngineeringProcessingLease
    {
        /// <summary>
        /// A set, so attaching the same renewal twice returns false and the coordinator increments
        /// References only once.
        /// </summary>
        readonly HashSet<EngineeringRenewalCoordinator.PendingRenewal> reservations = new HashSet<EngineeringRenewalCoordinator.PendingRenewal>();
        bool progressed, settled;

        /// <summary>Attaches an invocation reference once; prior or later progress cannot amplify one invocation.</summary>
        internal bool Attach(EngineeringRenewalCoordinator.PendingRenewal reservation) { return reservations.Add(reservation); }
        /// <summary>Enumerates reservations attached to this invocation for deterministic release.</summary>
        internal IEnumerable<EngineeringRenewalCoordinator.PendingRenewal> Reservations() { return reservations; }

        /// <summary>Records positive consumption observed after the lease was entered.</summary>
        internal void Observe(double observedTimeFactor) { if (observedTimeFactor > 1e-9 && Finite(observedTimeFactor)) progressed = true; }

        /// <summary>Records completed processing in the real caller's current context.</summary>
        internal void MarkProgress() { Observe(1); }

        /// <summary>Releases this invocation's references without double-settling nested use.</summary>
        internal void Complete(Exception error = null)
        {
            if (settled) return;
            settled = true;
            // Only the first of Complete or Cancel releases; a non-null error counts as failure,
            // so this invocation adds no progress.
            EngineeringRenewalCoordinator.Release(this, progressed, error != null);
        }

        /// <summary>Releases a desired renewal that was abandoned before calculation started.</summary>
        internal void Cancel()
        {
            if (settled) return;
            settled = true;
            // Reports no progress and failure, so this lease never causes a commit.
            EngineeringRenewalCoordinator.Release(this, false, true);
        }
    }

    /// <summary>Serializes renewal so reservation/mutation/release and recent-window publication cannot expose torn mechanics.</summary>
    internal static class EngineeringRenewalCoordinator
    {
        /// <summary>
        /// References counts the leases holding this renewal; Progressed becomes true once any
        /// lease releases it with progress and no failure; Settled marks it as committed or
        /// dropped.
        /// </summary>
        internal sealed class PendingRenewal
        {
            internal readonly RenewalKey Key;
            internal readonly KaffeinationAttempt Attempt;
            internal readonly KaffeinatedWindow Window;
            internal int References;
            internal bool Progressed, Settled;
            internal PendingRenewal(RenewalKey key, KaffeinationAttempt attempt, KaffeinatedWindow window)
            { Key = key; Attempt = attempt; Window = window; }
        }

        internal readonly struct KerbalIdentity : IEquatable<KerbalIdentity>
        {
            readonly uint persistentId;
            readonly string name;
            /// <summary>
            /// The name is used only when persistentID is 0 (null becomes ""), so kerbals with id
            /// 42 match regardless of name, while two with id 0 match only by exact name.
            /// </summary>
            internal KerbalIdentity(ProtoCrewMember kerbal) { persistentId = kerbal.persistentID; name = persistentId == 0 ? kerbal.name ?? "" : ""; }
            public bool Equals(KerbalIdentity other) { return persistentId == other.persistentId && string.Equals(name, other.name, StringComparison.Ordinal); }
            public override bool Equals(object obj) { return obj is KerbalIdentity other && Equals(other); }
            public override int GetHashCode() { return persistentId == 0 ? StringComparer.Ordinal.GetHashCode(name) : persistentId.GetHashCode(); }
        }

        internal readonly struct RenewalKey : IEquatable<RenewalKey>
        {
            internal readonly KerbalIdentity Identity;
            readonly long activationBits;
            /// <summary>
            /// Storing the raw bits makes key equality exact, so 0.0 and -0.0 form different keys.
            /// </summary>
            internal RenewalKey(KerbalIdentity identity, double activationUT) { Identity = identity; activationBits = BitConverter.DoubleToInt64Bits(activationUT); }
            public bool Equals(RenewalKey other) { return Identity.Equals(other.Identity) && activationBits == other.activationBits; }
            public override bool Equals(object obj) { return obj is RenewalKey other && Equals(other); }
            public override int GetHashCode() { return Identity.GetHashCode() * 397 ^ activationBits.GetHashCode(); }
        }

        /// <summary>
        /// All access to Pending, Recent and recentFrame goes through this lock.
        /// </summary>
        static readonly object Gate = new object();
        static readonly Dictionary<RenewalKey, PendingRenewal> Pending = new Dictionary<RenewalKey, PendingRenewal>();
        /// <summary>
        /// Windows committed in the current frame, kept per kerbal; EnsureFrame clears them once
        /// the frame number changes.
        /// </summary>
        static readonly Dictionary<KerbalIdentity, List<KaffeinatedWindow>> Recent = new Dictionary<KerbalIdentity, List<KaffeinatedWindow>>();
        /// <summary>
        /// int.MinValue never equals a real frame count, so the first EnsureFrame always clears.
        /// </summary>
        static int recentFrame = int.MinValue;

        internal static IReadOnlyList<KaffeinatedWindow> Windows(ProtoCrewMember kerbal) { return ReadWindows(kerbal, true); }
        /// <summary>
        /// Does not advance the frame, so Recent from an earlier frame is skipped by the frame
        /// check instead of being cleared.
        /// </summary>
        internal static IReadOnlyList<KaffeinatedWindow> CaptureWindows(ProtoCrewMember kerbal) { return ReadWindows(kerbal, false); }

        /// <summary>Observes active truth plus transient cross-invocation state.</summary>
        static IReadOnlyList<KaffeinatedWindow> ReadWindows(ProtoCrewMember kerbal, bool maintainFrame)
        {
            var identity = new KerbalIdentity(kerbal);
            var windows = new List<KaffeinatedWindow>();
            lock (Gate)
            {
                if (maintainFrame) EnsureFrame();
                if (recentFrame == Time.frameCount && Recent.TryGetValue(identity, out var recent)) windows.AddRange(recent);
                // Unsettled pending windows count as already held for this kerbal.
                foreach (var pending in Pending.Values) if (!pending.Settled && pending.Key.Identity.Equals(identity)) windows.Add(pending.Window);
            }
            // The active window is read outside the lock.
            if (KerbalWorkState.TryGetKaffeinatedWindow(kerbal, out var active)) windows.Add(active);
            // Drops empty or reversed windows, sorts, and keeps one per exact start/end pair, e.g.
            // [10,20],[5,15],[10,20],[30,30] gives [5,15],[10,20].
            return windows.Where(window => window.EndUT > window.StartUT)
                .OrderBy(window => window.StartUT).ThenBy(window => window.EndUT).GroupBy(window => new { window.StartUT, window.EndUT })
                .Select(group => group.First()).ToArray();
        }

        /// <summary>Returns active truth, transient state, or a newly immutable plan.</summary>
        internal static KaffeinatedWindow? TryReserve(ProtoCrewMember kerbal, Part consumer, double activationUT, EngineeringProcessingLease processing)
        {
            var key = new RenewalKey(new KerbalIdentity(kerbal), activationUT);
            lock (Gate)
            {
                EnsureFrame();
                // An existing renewal for the same kerbal and exact activation UT is shared, and
                // this lease adds a reference to it.
                if (Pending.TryGetValue(key, out var existing)) { Attach(existing, processing); return existing.Window; }
                var attempt = KerbalWorkState.TryBeginKaffeination(kerbal, consumer, activationUT, false);
                if (attempt == null) return null;
                // A renewal not newly activated is dropped; the active window is returned only if
                // it contains activationUT, and the lease is attached to any pending renewal with
                // that exact window.
                if (!attempt.NewlyActivated)
                {
                    attempt.Dispose();
                    if (!KerbalWorkState.TryGetKaffeinatedWindow(kerbal, out var current)) return null;
                    Observe(kerbal, current, processing);
                    return current.Contains(activationUT) ? current : (KaffeinatedWindow?)null;
                }
                // The attempt is not committed here; Release commits it only after the last
                // reference leaves with progress.
                var pending = new PendingRenewal(key, attempt, new KaffeinatedWindow(activationUT, attempt.UntilUT));
                Pending.Add(key, pending);
                Attach(pending, processing);
                return pending.Window;
            }
        }

        /// <summary>Observes a window item found by the caller's original iteration.</summary>
        internal static void Observe(ProtoCrewMember kerbal, KaffeinatedWindow window, EngineeringProcessingLease processing)
        {
            var identity = new KerbalIdentity(kerbal);
            lock (Gate)
            {
                EnsureFrame();
                foreach (var pending in Pending.Values)
                    if (!pending.Settled && pending.Key.Identity.Equals(identity) && pending.Window.StartUT == window.StartUT && pending.Window.EndUT == window.EndUT) Attach(pending, processing);
            }
        }

        /// <summary>
        /// Each reservation of the lease loses one reference, newest window first; when the count
        /// reaches zero the renewal is removed, committed into Recent if any lease progressed, and
        /// its attempt disposed either way.
        /// </summary>
        internal static void Release(EngineeringProcessingLease processing, bool progressed, bool failed)
        {
            lock (Gate)
            {
                EnsureFrame();
                foreach (var pending in processing.Reservations().OrderByDescending(reservation => reservation.Window.StartUT))
                {
                    // Already settled renewals, e.g. after Clear, are skipped so nothing is
                    // disposed twice.
                    if (pending.Settled) continue;
                    // Progress sticks: if lease A progressed and lease B failed, the renewal still
                    // commits when the last one releases.
                    pending.Progressed |= progressed && !failed;
                    pending.References--;
                    if (pending.References > 0) continue;
                    Pending.Remove(pending.Key);
                    pending.Settled = true;
                    if (pending.Progressed)
                    {
                        pending.Attempt.Commit();
                        if (!Recent.TryGetValue(pending.Key.Identity, out var windows)) Recent.Add(pending.Key.Identity, windows = new List<KaffeinatedWindow>());
                        if (!windows.Any(window => window.StartUT == pending.Window.StartUT && window.EndUT == pending.Window.EndUT)) windows.Add(pending.Window);
                    }
                    pending.Attempt.Dispose();
                }
            }
        }

        /// <summary>
        /// Disposes every unsettled attempt without committing, newest first, then forgets all
        /// pending and recent state.
        /// </summary>
        internal static void Clear()
        {
            lock (Gate)
            {
                foreach (var pending in Pending.Values.OrderByDescending(reservation => reservation.Window.StartUT).ToArray())
                {
                    if (pending.Settled) continue;
                    pending.Settled = true;
                    pending.Attempt.Dispose();
                }
                Pending.Clear();
                Recent.Clear();
                recentFrame = int.MinValue;
            }
        }

        static void EnsureFrame()
        {
            int frame = Time.frameCount;
            if (frame == recentFrame) return;
            Recent.Clear();
            recentFrame = frame;
        }

        /// <summary>
        /// Skips recording when an unsettled pending renewal with the same start exists; only
        /// StartUT is compared here, unlike elsewhere.
        /// </summary>
        internal static void RememberCommitted(ProtoCrewMember kerbal, KaffeinatedWindow window)
        {
            var identity = new KerbalIdentity(kerbal);
            lock (Gate)
            {
                EnsureFrame();
                if (!Pending.Values.Any(p => !p.Settled && p.Key.Identity.Equals(identity) && p.Window.StartUT == window.StartUT)) Remember(identity, window);
            }
        }

        static void Remember(KerbalIdentity identity, KaffeinatedWindow window)
        {
            if (!Recent.TryGetValue(identity, out var recent)) Recent.Add(identity, recent = new List<KaffeinatedWindow>());
            if (!recent.Any(w => w.StartUT == window.StartUT && w.EndUT == window.EndUT)) recent.Add(window);
        }

        /// <summary>
        /// References rises only when the lease did not already hold this renewal.
        /// </summary>
        static void Attach(PendingRenewal pending, EngineeringProcessingLease processing)
        { if (processing.Attach(pending)) pending.References++; }

    }
}
