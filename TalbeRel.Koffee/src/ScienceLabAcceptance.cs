/*
 * Moves a non-physical science report from a container into a vessel's science lab. Preview
 * decides whether a lab can take a report and computes the subject science to credit and the data
 * the lab stores. Destinations filters a vessel's labs through Preview. Accept repeats the checks,
 * captures every value it will touch, applies the transfer under an electric charge and records a
 * receipt, and undoes everything if any step throws. ScienceLabLedgerScenario saves one receipt
 * per subject for each game, and acceptance is refused while its saved ledger cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace TalbeRel.Koffee
{
    internal static class ScienceLabAcceptance
    {
        /// <summary>
        /// LocalHistory returns the lab's own list object from this field, so Add and Clear on it
        /// change the lab's state directly.
        /// </summary>
        private static readonly FieldInfo History =
            AccessTools.Field(typeof(ModuleScienceLab), "ExperimentData");

        /// <summary>
        /// Set only while Accept mutates state and cleared in its finally block. Accept refuses to
        /// start while it is set.
        /// </summary>
        private static bool busy;

        internal static bool Busy => busy;

        internal static List<string> LocalHistory(ModuleScienceLab lab) =>
            (List<string>)History.GetValue(lab);

        /// <summary>
        /// Rejects NaN, infinities, zero and negatives in one test.
        /// </summary>
        private static bool Positive(float value) =>
            ExperimentContainerState.Finite(value) && value > 0.0f;

        /// <summary>
        /// Wraps Compute so that any exception is logged and turned into false, with all outputs
        /// zeroed.
        /// </summary>
        internal static bool Preview(
            ModuleScienceLab lab,
            ScienceData data,
            out ScienceSubject subject,
            out float remaining,
            out float amount)
        {
            try
            {
                return Compute(lab, data, out subject, out remaining, out amount);
            }
            catch (Exception error)
            {
                subject = null;
                remaining = amount = 0.0f;
                UnityEngine.Debug.LogError(
                    "[Koffee] Invalid laboratory preview rejected: " + error);
                return false;
            }
        }

        private static bool Compute(
            ModuleScienceLab lab,
            ScienceData data,
            out ScienceSubject subject,
            out float remaining,
            out float amount)
        {
            subject = null;
            remaining = amount = 0.0f;
            ScienceLabLedgerScenario ledger = ScienceLabLedgerScenario.Current;
            // The report is refused if it is physical, already has a ledger receipt or is already
            // in this lab's history. It is also refused if the lab's part fails Live, the lab
            // lacks a converter, is processing or is not operational, or if data amount or value
            // ratio is not positive.
            if (ledger == null ||
                data == null ||
                ScienceReportPolicy.Physical(data) ||
                string.IsNullOrWhiteSpace(data.subjectID) ||
                ledger.Contains(data.subjectID) ||
                lab == null ||
                !ScienceReportTransfer.Live(lab.part) ||
                lab.Converter == null ||
                lab.processingData ||
                !lab.IsOperational() ||
                LocalHistory(lab).Contains(data.subjectID) ||
                ResearchAndDevelopment.Instance == null ||
                HighLogic.CurrentGame == null ||
                !Positive(data.dataAmount) ||
                !Positive(data.scienceValueRatio))
            {
                return false;
            }

            // Subject fields feed the value formula and are written back on acceptance, so
            // non-finite or non-positive values stop here.
            subject = ResearchAndDevelopment.GetSubjectByID(data.subjectID);
            if (subject == null ||
                !Positive(subject.dataScale) ||
                !Positive(subject.scienceCap) ||
                !Positive(subject.subjectValue) ||
                !ExperimentContainerState.Finite(subject.science) ||
                subject.science < 0.0f ||
                !ExperimentContainerState.Finite(subject.scientificValue))
            {
                return false;
            }

            // remaining is the subject science this report still yields, computed with a scale
            // argument of 1.
            remaining = ResearchAndDevelopment.GetScienceValue(
                data.dataAmount,
                data.scienceValueRatio,
                subject,
                1.0f);
            float stockMultiplier =
                HighLogic.CurrentGame.Parameters.Career.ScienceGainMultiplier;
            if (!Positive(remaining) || !Positive(stockMultiplier))
            {
                return false;
            }
            // Example: remaining 10, multiplier 1, landed away from home with SurfaceBonus 0.1,
            // and a subject ID containing the body name with ContextBonus 0.25, gives 10 × 1.1 ×
            // 1.25 = 13.75, which is rounded to 14.
            float value = remaining * stockMultiplier;
            Vessel vessel = lab.vessel;
            if (vessel.Landed)
            {
                value *= 1.0f + lab.SurfaceBonus;
            }

            if (data.subjectID.Contains(vessel.mainBody.bodyName))
            {
                value *= 1.0f + lab.ContextBonus;
            }

            if (vessel.Landed || vessel.Splashed)
            {
                if (vessel.mainBody == FlightGlobals.GetHomeBody())
                {
                    value *= lab.homeworldMultiplier;
                }
            }
            // Rounding means a value below 0.5 becomes 0 and then fails the Positive check.
            amount = (float)Math.Round(value);
            float nextStored = lab.dataStored + amount;
            // The stored total must grow and stay within capacity. The subject's science must also
            // actually increase in float precision, so a remaining too small to change it is
            // refused.
            return Positive(amount) &&
                ExperimentContainerState.Finite(lab.dataStored) &&
                lab.dataStored >= 0.0f &&
                Positive(lab.dataStorage) &&
                ExperimentContainerState.Finite(nextStored) &&
                nextStored > lab.dataStored &&
                nextStored <= lab.dataStorage &&
                ExperimentContainerState.Finite(subject.science + remaining) &&
                subject.science + remaining > subject.science;
        }

        /// <summary>
        /// Lazily yields each lab module on non-null parts that are not DEAD and that Preview
        /// accepts. Each enumeration re-runs Preview.
        /// </summary>
        internal static IEnumerable<ModuleScienceLab> Destinations(
            Vessel vessel,
            ScienceData data) =>
            vessel.parts
                .Where(p => p != null && p.State != PartStates.DEAD)
                .SelectMany(p => p.Modules.OfType<ModuleScienceLab>())
                .Where(lab => Preview(
                    lab,
                    data,
                    out _,
                    out _,
                    out _));

        internal static bool Accept(
            IScienceDataContainer source,
            ScienceData data,
            ModuleScienceLab lab,
            bool notify = true)
        {
            // The source must be a part module on a live part of the lab's vessel. It must still
            // hold this exact ScienceData instance and must not be a physical Koffee experiment.
            // Preview then reruns all lab checks and supplies the amounts.
            if (busy ||
                ScienceReportTransfer.Mutating ||
                !(source is PartModule sourcePart) ||
                !ScienceReportTransfer.Live(sourcePart.part) ||
                sourcePart.vessel != lab?.vessel ||
                !source.GetData().Any(d => ReferenceEquals(d, data)) ||
                (source is ModuleKoffeeExperiment physical &&
                    ScienceReportPolicy.Physical(physical)) ||
                !Preview(lab, data, out ScienceSubject subject,
                    out float remaining, out float amount))
            {
                if (notify)
                {
                    ScienceReportUI.Message("LabRejected");
                }
                return false;
            }

            // The snapshot is taken before any change so the rollback can restore the source. A
            // source the snapshot cannot represent is refused up front.
            ScienceReportSnapshot before;
            try
            {
                before = new ScienceReportSnapshot(source);
            }
            catch (NotSupportedException)
            {
                if (notify)
                {
                    ScienceReportUI.Message("LabRejected");
                }
                return false;
            }
            ScienceLabLedgerScenario ledger = ScienceLabLedgerScenario.Current;
            // Prior values are captured before busy is set, so the rollback restores exactly the
            // state before this call.
            float oldScience = subject.science;
            float oldValue = subject.scientificValue;
            float oldStored = lab.dataStored;
            float oldLabValue = data.labValue;
            string[] oldHistory = LocalHistory(lab).ToArray();
            Action restoreExtraction = null;
            busy = true;
            try
            {
                float nextScience = oldScience + remaining;
                // With applyScienceScale set, scientificValue is recomputed from the new total;
                // otherwise the old value is kept.
                float nextValue = subject.applyScienceScale
                    ? ResearchAndDevelopment.GetSubjectValue(nextScience, subject)
                    : oldValue;
                if (!ExperimentContainerState.Finite(nextValue) || nextValue < 0.0f)
                {
                    return false;
                }

                // Charge is taken from the source part. The using block disposes it on every exit,
                // and Commit is reached only after every step succeeds.
                using (ScienceOperationCharge charge =
                    ScienceOperationCharge.Take(sourcePart.part))
                {
                    if (charge == null)
                    {
                        if (notify)
                        {
                            ScienceReportUI.Message("NoEC");
                        }
                        return false;
                    }
                    try
                    {
                        // Lab, history, subject and report are all changed before the report
                        // leaves the source, so a failure at any later step reaches the catch
                        // below.
                        lab.dataStored = oldStored + amount;
                        LocalHistory(lab).Add(data.subjectID);
                        subject.science = nextScience;
                        subject.scientificValue = nextValue;
                        data.labValue = amount;
                        restoreExtraction = ScienceReportExtraction.Remove(source, data);
                        // A container that still holds this instance after removal is treated as a
                        // failure and rolled back.
                        if (source.GetData().Any(d => ReferenceEquals(d, data)))
                        {
                            throw new InvalidOperationException(
                                "Source retained lab report.");
                        }
                        ledger.Add(data, sourcePart.part, lab, remaining, amount);
                        charge.Commit();
                    }
                    catch
                    {
                        // The rollback removes the receipt, restores the source through the
                        // snapshot, then restores lab storage, history, subject and report. The
                        // history list is refilled in place because the lab holds that same list
                        // object.
                        ledger.Remove(data.subjectID);
                        before.Restore();
                        lab.dataStored = oldStored;
                        LocalHistory(lab).Clear();
                        LocalHistory(lab).AddRange(oldHistory);
                        subject.science = oldScience;
                        subject.scientificValue = oldValue;
                        data.labValue = oldLabValue;
                        // Rethrowing passes the error to the outer catch, which logs it and
                        // reports Failed.
                        throw;
                    }
                }
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogError(
                    "[Koffee] Lab acceptance rolled back: " + error);
                if (notify)
                {
                    ScienceReportUI.Message("Failed");
                }
                return false;
            }
            finally
            {
                // busy is cleared on success, on early returns and after a rollback alike.
                busy = false;
            }

            ScienceReportExtraction.Complete(restoreExtraction);
            if (notify)
            {
                ScienceReportUI.Message(
                    "LabAccepted",
                    amount.ToString("0"));
            }
            return true;
        }
    }

    [KSPScenario(
        ScenarioCreationOptions.AddToAllGames,
        GameScenes.FLIGHT,
        GameScenes.SPACECENTER,
        GameScenes.TRACKSTATION,
        GameScenes.EDITOR)]
    public sealed class ScienceLabLedgerScenario : ScenarioModule
    {
        private static ScienceLabLedgerScenario current;

        /// <summary>
        /// Receipts are keyed by subject ID with ordinal comparison, so IDs that differ only in
        /// case are separate entries.
        /// </summary>
        private readonly Dictionary<string, ConfigNode> receipts =
            new Dictionary<string, ConfigNode>(StringComparer.Ordinal);

        private Game owner;
        /// <summary>
        /// Copy of the whole saved node when it could not be read. While it is set, Current returns
        /// null and OnSave writes this copy back.
        /// </summary>
        private ConfigNode opaque;
        /// <summary>
        /// Stays false until OnLoad runs, so an instance that was never loaded saves nothing and is
        /// never Current.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// Exposed only when the instance has loaded, holds no unreadable data and belongs to the
        /// running game.
        /// </summary>
        internal static ScienceLabLedgerScenario Current =>
            current != null && current.loaded && current.opaque == null &&
                ReferenceEquals(current.owner, HighLogic.CurrentGame)
                ? current
                : null;

        public override void OnAwake()
        {
            base.OnAwake();
            owner = HighLogic.CurrentGame;
            current = this;
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            owner = HighLogic.CurrentGame;
            current = this;
            receipts.Clear();
            opaque = null;
            loaded = true;
            // The node becomes opaque if schema has a value other than "1" or appears more than
            // once. A missing schema is accepted.
            if (node.HasValue("schema") && node.GetValue("schema") != "1" ||
                node.GetValues("schema").Length > 1)
            {
                opaque = node.CreateCopy();
            }
            foreach (ConfigNode accepted in node.GetNodes("ACCEPTED"))
            {
                string subject = accepted.GetValue("subjectID") ?? "";
                // An entry needs exactly one subjectID that contains "@" and has not been seen
                // before. One bad entry marks the whole node opaque, though later good entries are
                // still indexed.
                if (accepted.GetValues("subjectID").Length != 1 ||
                    !subject.Contains("@") ||
                    receipts.ContainsKey(subject))
                {
                    opaque = node.CreateCopy();
                }
                else
                {
                    receipts.Add(subject, accepted.CreateCopy());
                }
            }
            if (opaque != null)
            {
                UnityEngine.Debug.LogError(
                    "[Koffee] Invalid lab ledger preserved; lab acceptance disabled.");
            }
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            if (!loaded)
            {
                return;
            }
            if (opaque != null)
            {
                // Writing the stored copy back keeps an unreadable ledger as it was loaded instead
                // of discarding it.
                node.ClearValues();
                opaque.CopyTo(node);
                return;
            }
            node.SetValue("schema", "1", true);
            node.RemoveNodes("ACCEPTED");
            // Receipts are written in ordinal subject order, so the saved output does not depend
            // on dictionary order.
            foreach (KeyValuePair<string, ConfigNode> pair in receipts.OrderBy(
                p => p.Key,
                StringComparer.Ordinal))
            {
                node.AddNode(pair.Value.CreateCopy());
            }
        }

        internal bool Contains(string subject) => receipts.ContainsKey(subject);

        internal void Remove(string subject) => receipts.Remove(subject);

        internal void Add(
            ScienceData data,
            Part source,
            ModuleScienceLab lab,
            float remaining,
            float amount)
        {
            // Each receipt records a random token, the universal time, and the persistent IDs of
            // the source and lab parts. remaining and data are written in round-trip invariant
            // format.
            var accepted = new ConfigNode("ACCEPTED");
            accepted.AddValue("subjectID", data.subjectID);
            accepted.AddValue("token", Guid.NewGuid().ToString("N"));
            accepted.AddValue(
                "ut",
                Planetarium.GetUniversalTime().ToString(
                    "R",
                    CultureInfo.InvariantCulture));
            accepted.AddValue("source", source.persistentId.ToString());
            accepted.AddValue("lab", lab.part.persistentId.ToString());
            accepted.AddValue("remaining", remaining.ToString("R", CultureInfo.InvariantCulture));
            accepted.AddValue("data", amount.ToString(
                "R",
                CultureInfo.InvariantCulture));
            // Dictionary.Add throws on a duplicate subject. In Accept, that exception is undone by
            // the rollback.
            receipts.Add(data.subjectID, accepted);
        }

        public void OnDestroy()
        {
            // Only the registered instance clears the static, so a newer instance that has already
            // replaced it is left in place.
            if (ReferenceEquals(current, this))
            {
                current = null;
            }
        }
    }
}
