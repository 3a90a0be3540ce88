/*
 * Adds a science bonus when a finalized Koffee experiment container is recovered on Kerbin, on top
 * of the stock recovery science. Harmony hooks wrap vessel recovery. The prefix snapshots the
 * science balance, and the transpiled recovery routine sends its single stock submission through
 * Submit. Two more transpilers let Submit learn the stock award by capturing the currency modifier
 * query raised inside that submission's AddScience. Submit stages and pays a ledger receipt, and
 * the postfix corrects the dialog totals and shows a bonus widget. StationRecoveryScenario
 * persists receipts, keeps unreadable ones verbatim, and retries unpaid or unshown ones every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using KSP.UI.Screens;
using KSP.UI.Screens.SpaceCenter.MissionSummaryDialog;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class StationRecoveryPatches
    {
        /// <summary>
        /// Per-thread state for the recovery in progress; Begin replaces it and Cleanup restores
        /// the previous value, so a nested recovery cannot leak into the outer one.
        /// </summary>
        [ThreadStatic] private static Recovery recovery;
        /// <summary>
        /// Grant whose AddScience call is running; Modified records its currency query into this
        /// object.
        /// </summary>
        [ThreadStatic] private static Grant grant;
        /// <summary>
        /// Grant that Submit creates for the stock SubmitScienceData it runs; StockGrant promotes
        /// it to grant only around that call's AddScience.
        /// </summary>
        [ThreadStatic] private static Grant submission;

        internal static void Install(Harmony harmony)
        {
            // Harmony's argument order is prefix, postfix, transpiler, finalizer: Begin runs
            // first, Finish runs after a normal return, and Cleanup runs last even when recovery
            // throws.
            harmony.Patch(AccessTools.Method(typeof(VesselRecovery), "OnVesselRecovered"), Hook(nameof(Begin)), Hook(nameof(Finish)), null, Hook(nameof(Cleanup)));
            // Each transpiler below throws when its expected call site is not found exactly once,
            // so patching fails instead of running with a partial hook.
            harmony.Patch(AccessTools.Method(typeof(ResearchAndDevelopment), "onVesselRecoveryProcessing"), null, null, Hook(nameof(RecoveryIL)));
            // The six-argument overload is chosen explicitly because it is the one RecoveryIL
            // redirects and SubmitIL rewrites.
            var submit = AccessTools.Method(typeof(ResearchAndDevelopment), nameof(ResearchAndDevelopment.SubmitScienceData), new[]
            {
                typeof(float),
                typeof(float),
                typeof(ScienceSubject),
                typeof(float),
                typeof(ProtoVessel),
                typeof(bool)
            });
            harmony.Patch(submit, null, null, Hook(nameof(SubmitIL)));
            harmony.Patch(AccessTools.Method(typeof(ResearchAndDevelopment), nameof(ResearchAndDevelopment.AddScience)), null, null, Hook(nameof(CurrencyIL)));
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(AccessTools.Method(typeof(StationRecoveryPatches), name));
        }

        private static void Begin(out object __state)
        {
            // The outer recovery, if any, travels in __state so Cleanup can restore it; the new
            // Recovery captures the science balance before any stock award.
            __state = recovery;
            recovery = new Recovery();
        }

        private static Exception Cleanup(Exception __exception, object __state)
        {
            // Returning the exception unchanged lets it propagate after the state is restored; a
            // null __exception means normal completion.
            recovery = __state as Recovery;
            return __exception;
        }

        private static void Finish()
        {
            Recovery state = recovery;
            MissionRecoveryDialog dialog = state?.Dialog;
            if (state == null || dialog == null)
            {
                return;
            }

            // Measured from the balance captured in Begin, so it includes stock science and every
            // bonus already credited during this recovery; e.g. Before 100, stock 24 and bonus 6
            // give 30.
            dialog.scienceEarned = ResearchAndDevelopment.Instance.Science - state.Before;
            dialog.totalScience = ResearchAndDevelopment.Instance.Science;
            foreach (RecoveryBonusReceipt receipt in state.Bonus)
            {
                try
                {
                    StationRecoveryScenario scenario = StationRecoveryScenario.Current;
                    if (scenario != null)
                    {
                        // A receipt paid by now is already inside scienceEarned, so it is attached
                        // as accounted; an unpaid one is attached unaccounted, and Present adds it
                        // once Update pays it.
                        scenario.Attach(receipt, dialog, receipt.Paid);
                        scenario.Present(receipt);
                    }
                    else if (receipt.Paid && receipt.Amount > 0f)
                    {
                        // Without a scenario there is no later retry, so only receipts already
                        // paid with a positive amount get a widget.
                        AddBonusWidget(dialog, receipt);
                    }
                }
                catch (Exception error)
                {
                    // A failure for one receipt is logged and the loop continues with the next.
                    UnityEngine.Debug.LogError("[Koffee] Recovery bonus widget failed: " + error);
                }
            }
        }

        internal static void AddBonusWidget(MissionRecoveryDialog dialog, RecoveryBonusReceipt receipt)
        {
            // The subject id is derived from the receipt key, which lets the check below find a
            // widget already added for the same receipt, so Finish and Present never show it
            // twice.
            string id = "KoffeeRecoveryBonus:" + receipt.Key;
            // scienceWidgets is read by reflection; if the value is not a widget sequence, widgets
            // is null and the duplicate check is skipped.
            var widgets = AccessTools.Field(typeof(MissionRecoveryDialog), "scienceWidgets").GetValue(dialog)
                as IEnumerable<ScienceSubjectWidget>;
            if (widgets != null && widgets.Any(w => w != null && w.subject?.id == id))
            {
                return;
            }

            var subject = new ScienceSubject(id, KSP.Localization.Localizer.Format("#Koffee_Recovery_Bonus", receipt.Title), 1f, 1f, receipt.Amount);
            dialog.AddDataWidget(ScienceSubjectWidget.Create(subject, 0f, receipt.Amount, dialog));
        }

        private static IEnumerable<CodeInstruction> RecoveryIL(IEnumerable<CodeInstruction> input, System.Reflection.MethodBase __originalMethod)
        {
            var locals = __originalMethod.GetMethodBody().LocalVariables;
            // The injected loads depend on local 2 holding the part snapshot and local 8 the
            // science data node; any other layout aborts patching before the IL is changed.
            if (locals.Count < 9 || locals[2].LocalType != typeof(ProtoPartSnapshot) || locals[8].LocalType != typeof(ConfigNode))
            {
                throw new InvalidOperationException("Unknown stock recovery locals.");
            }

            var code = input.ToList();
            int count = 0;
            for (int i = 0; i < code.Count; i++)
            {
                var method = code[i].operand as System.Reflection.MethodInfo;
                if (method == null || method.DeclaringType != typeof(ResearchAndDevelopment) ||
                    method.Name != nameof(ResearchAndDevelopment.SubmitScienceData) ||
                    method.GetParameters().Length != 6)
                {
                    continue;
                }

                // Labels move from the original call to the first inserted load so any branch that
                // targeted the call still executes the three extra loads.
                var load = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_2);
                load.labels.AddRange(code[i].labels);
                code[i].labels.Clear();
                // Before the call, the stack holds the ResearchAndDevelopment instance and the six
                // arguments; adding the part snapshot, the data node and argument 2 matches
                // Submit's ten parameters in order.
                code.InsertRange(i, new[]
                {
                    load,
                    new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_S, (byte)8),
                    new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_2)
                });
                // Steps over the three inserted loads back to the original call, which becomes a
                // static call to Submit and is not matched again.
                i += 3;
                code[i] = new CodeInstruction(
                    System.Reflection.Emit.OpCodes.Call,
                    AccessTools.Method(typeof(StationRecoveryPatches), nameof(Submit)));
                count++;
            }

            if (count != 1)
            {
                throw new InvalidOperationException("Unknown stock recovery submission path.");
            }

            return code;
        }

        private static IEnumerable<CodeInstruction> SubmitIL(IEnumerable<CodeInstruction> input)
        {
            // Inside SubmitScienceData the one AddScience call becomes StockGrant, whose
            // parameters mirror the instance call's stack.
            return Replace(input, typeof(ResearchAndDevelopment), nameof(ResearchAndDevelopment.AddScience), nameof(StockGrant));
        }

        private static IEnumerable<CodeInstruction> CurrencyIL(IEnumerable<CodeInstruction> input)
        {
            var code = input.ToList();
            int replaced = 0;
            // Starts at 1 because each candidate needs earlier instructions to tell which event is
            // fired.
            for (int i = 1; i < code.Count; i++)
            {
                if (!(code[i].operand is System.Reflection.MethodInfo fire) ||
                    fire.Name != nameof(EventData<CurrencyModifierQuery>.Fire) ||
                    fire.DeclaringType != typeof(EventData<CurrencyModifierQuery>))
                {
                    continue;
                }

                // The nearest earlier instruction with a field operand identifies the event; only
                // the OnCurrencyModifierQuery Fire is redirected, and other Fire calls stay
                // untouched.
                var field = code.Take(i).Reverse().FirstOrDefault(c => c.operand is System.Reflection.FieldInfo)?.operand as System.Reflection.FieldInfo;
                if (field?.Name != nameof(GameEvents.OnCurrencyModifierQuery))
                {
                    continue;
                }

                // Modified takes the event and the query that the instance Fire call had on the
                // stack, so a static call consumes the same values.
                code[i].opcode = System.Reflection.Emit.OpCodes.Call;
                code[i].operand = AccessTools.Method(typeof(StationRecoveryPatches), nameof(Modified));
                replaced++;
            }

            if (replaced != 1)
            {
                throw new InvalidOperationException("Unknown AddScience modifier path.");
            }

            return code;
        }

        private static IEnumerable<CodeInstruction> Replace(
            IEnumerable<CodeInstruction> input,
            Type owner,
            string name,
            string replacement)
        {
            var code = input.ToList();
            int count = 0;
            foreach (var instruction in code)
            {
                if (!(instruction.operand is System.Reflection.MethodInfo method) ||
                    method.DeclaringType != owner || method.Name != name)
                {
                    continue;
                }

                // Call replaces what may have been callvirt; the instance stays on the stack as
                // the replacement's first argument.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(StationRecoveryPatches), replacement);
                count++;
            }
            if (count != 1)
            {
                throw new InvalidOperationException("Unknown stock science grant path.");
            }
            return code;
        }

        private static void Modified(EventData<CurrencyModifierQuery> evt, CurrencyModifierQuery query)
        {
            // Only the first query per grant is kept, so repeated firings don't overwrite the
            // stock award being measured; with no active grant nothing is recorded.
            if (grant != null && grant.Query == null)
            {
                grant.Query = query;
            }
            // The event still fires so other listeners can adjust the query as usual.
            evt.Fire(query);
        }

        private static void StockGrant(ResearchAndDevelopment rnd, float amount, TransactionReasons reason)
        {
            // Outside Submit, submission is null, so grant is null while AddScience runs and
            // Modified records nothing; previous is restored even if AddScience throws.
            Grant previous = grant;
            grant = submission;
            try
            {
                rnd.AddScience(amount, reason);
            }
            finally
            {
                grant = previous;
            }
        }

        private static float Submit(
            ResearchAndDevelopment rnd,
            float data,
            float ratio,
            ScienceSubject subject,
            float scalar,
            ProtoVessel source,
            bool reverse,
            ProtoPartSnapshot part,
            ConfigNode dataNode,
            MissionRecoveryDialog dialog)
        {
            Recovery state = recovery;
            if (state != null)
            {
                // The dialog comes from the recovery routine's argument; Finish uses the last one
                // stored.
                state.Dialog = dialog;
            }

            Grant outerSubmission = submission;
            // A fresh Grant per submission keeps this call's modifier query apart; the outer value
            // is restored so nested calls each see their own.
            var grantState = new Grant();
            submission = grantState;
            float stock;
            try
            {
                stock = rnd.SubmitScienceData(data, ratio, subject, scalar, source, reverse);
            }
            finally
            {
                submission = outerSubmission;
            }

            try
            {
                StationRecoveryScenario scenario = StationRecoveryScenario.Current;
                // Stock science is already granted here, and these checks only decide whether a
                // bonus is added: career games get none, and Seen.Add fails for a data node
                // already handled in this recovery, so one node is never staged twice.
                if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.CAREER ||
                    state == null || scenario == null || !scenario.CanPay || !state.Seen.Add(dataNode) ||
                    !Eligible(source, part, dataNode, subject.id, out ExperimentContainerState container,
                        out StationExperimentDefinition definition))
                {
                    return stock;
                }
                // The stock award after modifiers is the query input plus its effect delta, e.g.
                // input 20 and delta 4 give 24; without a captured query the result is 0.
                float stockAmount = grantState.Query?.GetInput(Currency.Science) +
                                    (grantState.Query?.GetEffectDelta(Currency.Science) ?? 0f) ??
                                    0f;
                // Staged from the container id, the run id, the localized experiment title and the
                // bonus that RecoveryBonusLedger.Calculate derives from the stock award and the
                // definition's percentage.
                RecoveryBonusReceipt receipt = scenario.Ledger.Stage(
                    container.ContainerId,
                    container.RunId.Value,
                    KSP.Localization.Localizer.Format(
                        ResearchAndDevelopment.GetExperiment(definition.Id).experimentTitle),
                    RecoveryBonusLedger.Calculate(stockAmount, definition.RecoveryScienceBonusPercent));
                // A receipt already marked paid is neither listed for the dialog nor paid again;
                // an unpaid one is listed even if Pay fails, so Update can retry it.
                if (!receipt.Paid)
                {
                    state.Bonus.Add(receipt);
                    scenario.Pay(receipt);
                }
            }
            catch (Exception error)
            {
                // Any bonus failure is logged and swallowed so the stock return value is
                // unaffected.
                UnityEngine.Debug.LogError("[Koffee] Recovery bonus failed; stock science preserved: " + error);
            }
            return stock;
        }

        internal static bool Eligible(
            ProtoVessel vessel,
            ProtoPartSnapshot part,
            ConfigNode data,
            string subject,
            out ExperimentContainerState state,
            out StationExperimentDefinition definition)
        {
            state = null;
            definition = null;
            // Cheaper checks run first: the vessel is landed or splashed, its orbit snapshot
            // references the body named Kerbin, the part prefab has exactly one
            // ModuleKoffeeExperiment, the definition is known and its bonus percentage is
            // positive.
            if (vessel == null || (!vessel.landed && !vessel.splashed) || vessel.orbitSnapShot == null ||
                !FlightGlobals.Bodies.Any(
                    b => b != null && b.flightGlobalsIndex == vessel.orbitSnapShot.ReferenceBodyIndex && b.bodyName == "Kerbin") ||
                (part.partPrefab?.Modules?.OfType<ModuleKoffeeExperiment>()
                    .ToArray() ?? Array.Empty<ModuleKoffeeExperiment>()).Length != 1 ||
                !StationExperimentCatalogLoader.Current.TryGet(ExperimentContainerSnapshotAdapter.ExperimentId(part), out definition) ||
                definition.RecoveryScienceBonusPercent <= 0d)
            {
                return false;
            }

            // A read that is not Valid excludes the container and logs the reason.
            ExperimentContainerReadResult read = ExperimentContainerSnapshotAdapter.Read(part, definition.Id, out state, out string error);
            if (read != ExperimentContainerReadResult.Valid || state == null)
            {
                UnityEngine.Debug.LogError("[Koffee] Recovery container excluded: " + error);
                return false;
            }
            // The container must be finalized and complete, with non-empty container and run ids,
            // no extraction of any kind and the definition's category; its result subject must
            // equal subject, which starts with the definition id and '@'. The submitted node must
            // carry exactly that one subjectID and equal the only ScienceData node of the part's
            // single ModuleKoffeeExperiment snapshot.
            return state.Status == ExperimentContainerStatus.Finalized && state.WorkComplete() &&
                state.ContainerId != Guid.Empty && state.RunId.HasValue && state.RunId.Value != Guid.Empty &&
                !state.ExtractionReceiptId.HasValue && string.IsNullOrEmpty(state.ExtractionKind) &&
                !state.ExtractionUT.HasValue &&
                state.ResearchCategory == definition.ScienceCategory &&
                state.ResultSubjectId == subject && subject.StartsWith(definition.Id + "@", StringComparison.Ordinal) &&
                data.GetValues("subjectID").Length == 1 && data.GetValue("subjectID") == subject &&
                part.modules.Count(m => m.moduleName == "ModuleKoffeeExperiment") == 1 &&
                part.modules.Single(m => m.moduleName == "ModuleKoffeeExperiment").moduleValues.GetNodes("ScienceData").Length == 1 &&
                part.modules.Single(m => m.moduleName == "ModuleKoffeeExperiment").moduleValues.GetNodes("ScienceData")[0] == data;
        }

        private sealed class Recovery
        {
            internal MissionRecoveryDialog Dialog;
            /// <summary>
            /// Read when Begin creates the state, before stock processing; 0 if R&amp;D is absent.
            /// </summary>
            internal readonly float Before = ResearchAndDevelopment.Instance?.Science ?? 0f;
            internal readonly List<RecoveryBonusReceipt> Bonus = new List<RecoveryBonusReceipt>();
            /// <summary>
            /// Data nodes already considered for a bonus during this recovery.
            /// </summary>
            internal readonly HashSet<ConfigNode> Seen = new HashSet<ConfigNode>();
        }

        private sealed class Grant
        {
            /// <summary>
            /// First currency modifier query fired by this grant's AddScience; null when none
            /// fired.
            /// </summary>
            internal CurrencyModifierQuery Query;
        }
    }

    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION)]
    public sealed class StationRecoveryScenario : ScenarioModule
    {
        /// <summary>
        /// Most recently awakened or loaded instance; Current exposes it only while it belongs to
        /// the running game.
        /// </summary>
        private static StationRecoveryScenario current;
        internal readonly RecoveryBonusLedger Ledger = new RecoveryBonusLedger();
        /// <summary>
        /// Receipt nodes that failed validation, kept as copies so saves write them back unchanged.
        /// </summary>
        private readonly List<ConfigNode> opaque = new List<ConfigNode>();
        /// <summary>
        /// Dialogs waiting to display a bonus, keyed by receipt key.
        /// </summary>
        private readonly Dictionary<string, View> views = new Dictionary<string, View>();
        /// <summary>
        /// Private balance field that Pay writes directly.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Science =
            AccessTools.Field(typeof(ResearchAndDevelopment), "science");
        private Game game;
        /// <summary>
        /// Set when any receipt fails validation; disables payment and per-frame retries for this
        /// save.
        /// </summary>
        private bool blocked;

        internal static StationRecoveryScenario Current
        {
            get
            {
                // An instance left over from another game yields null, so no payment goes to the
                // wrong save.
                return current != null && current.game == HighLogic.CurrentGame ? current : null;
            }
        }
        public override void OnAwake()
        {
            base.OnAwake();
            game = HighLogic.CurrentGame;
            current = this;
        }
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            game = HighLogic.CurrentGame;
            current = this;
            // State is rebuilt from the node on each load, so nothing carries over from an earlier
            // load.
            Ledger.Receipts.Clear();
            opaque.Clear();
            views.Clear();
            blocked = false;
            foreach (ConfigNode child in node.GetNodes("RECOVERY_BONUS"))
            {
                string key = child.GetValue("key") ?? "";
                string[] parts = key.Split(':');
                // A receipt is accepted only with exactly one of each field, schema 1, a key of
                // two non-empty 32-digit hex Guids joined by ':', a finite non-negative
                // invariant-culture amount, a parseable paid flag and a key not seen earlier in
                // this node; a repeated key is therefore kept opaque too.
                if (new[] { "schema", "key", "title", "amount", "paid" }.Any(k => child.GetValues(k).Length != 1) ||
                    child.GetValue("schema") != "1" || parts.Length != 2 ||
                    !Guid.TryParseExact(parts[0], "N", out Guid container) || container == Guid.Empty ||
                    !Guid.TryParseExact(parts[1], "N", out Guid run) || run == Guid.Empty ||
                    !float.TryParse(child.GetValue("amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out float amount) ||
                    amount < 0f || !ExperimentContainerState.Finite(amount) ||
                    !bool.TryParse(child.GetValue("paid"), out bool paid) || Ledger.Receipts.ContainsKey(key))
                {
                    opaque.Add(child.CreateCopy());
                    blocked = true;
                    UnityEngine.Debug.LogError("[Koffee] Recovery receipt preserved; bonus payments disabled for this save.");
                    continue;
                }
                Ledger.Receipts.Add(key, new RecoveryBonusReceipt(key, child.GetValue("title") ?? "", amount, paid));
            }
        }
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // Existing receipt nodes are removed first so the rewrite does not duplicate them.
            node.RemoveNodes("RECOVERY_BONUS");
            foreach (ConfigNode opaqueNode in opaque)
            {
                node.AddNode(opaqueNode.CreateCopy());
            }
            foreach (RecoveryBonusReceipt receipt in Ledger.Receipts.Values)
            {
                ConfigNode child = node.AddNode("RECOVERY_BONUS");
                child.AddValue("schema", "1");
                child.AddValue("key", receipt.Key);
                child.AddValue("title", receipt.Title);
                // "R" with the invariant culture round-trips the float and matches how OnLoad
                // parses it.
                child.AddValue("amount", receipt.Amount.ToString("R", CultureInfo.InvariantCulture));
                child.AddValue("paid", receipt.Paid.ToString());
            }
        }
        internal bool CanPay { get { return !blocked; } }
        internal bool Pay(RecoveryBonusReceipt receipt)
        {
            ResearchAndDevelopment rnd = ResearchAndDevelopment.Instance;
            // Career games and mismatched games are refused, matching the check in Submit.
            if (blocked || rnd == null || game != HighLogic.CurrentGame ||
                (game != null && game.Mode == Game.Modes.CAREER))
            {
                return false;
            }
            bool changed = Ledger.Pay(receipt, amount =>
            {
                // Writing the private field bypasses AddScience, so no currency modifiers or
                // transpiled hooks apply to the bonus; a non-finite result throws before the
                // balance changes.
                float value = (float)Science.GetValue(rnd) + amount;
                if (!ExperimentContainerState.Finite(value))
                {
                    throw new InvalidOperationException("Non-finite science balance.");
                }
                Science.SetValue(rnd, value);
            });
            if (changed)
            {
                // Raised only when the ledger reports a change; a listener failure is logged and
                // does not undo the credit.
                try { GameEvents.OnScienceChanged.Fire(rnd.Science, TransactionReasons.VesselRollout); }
                catch (Exception error) { UnityEngine.Debug.LogError("[Koffee] Bonus credited; science listener failed: " + error); }
            }
            return changed;
        }
        internal void Attach(RecoveryBonusReceipt receipt, KSP.UI.Screens.MissionRecoveryDialog dialog, bool accounted)
        {
            // Accounted records whether the dialog's scienceEarned already contains this bonus; a
            // later Attach for the same key replaces the earlier view.
            views[receipt.Key] = new View
            {
                Dialog = new WeakReference<KSP.UI.Screens.MissionRecoveryDialog>(dialog),
                Accounted = accounted
            };
        }
        internal void Present(RecoveryBonusReceipt receipt)
        {
            // An unpaid receipt keeps its view for a later frame.
            if (!receipt.Paid || !views.TryGetValue(receipt.Key, out View view))
            {
                return;
            }
            // The weak reference lets a closed dialog be collected; its view is then dropped.
            if (!view.Dialog.TryGetTarget(out KSP.UI.Screens.MissionRecoveryDialog dialog) || dialog == null)
            {
                views.Remove(receipt.Key);
                return;
            }
            if (!view.Accounted)
            {
                // Adds the bonus once per view, then refreshes the total from the current balance.
                dialog.scienceEarned += receipt.Amount;
                view.Accounted = true;
                dialog.totalScience = ResearchAndDevelopment.Instance.Science;
            }
            if (receipt.Amount > 0f)
            {
                StationRecoveryPatches.AddBonusWidget(dialog, receipt);
            }
            // Removing the view means each receipt is presented at most once per attached dialog.
            views.Remove(receipt.Key);
        }
        public void Update()
        {
            if (Current != this || blocked)
            {
                return;
            }
            // Runs each frame and retries payment and display of every receipt over a copy of the
            // values, so changes to Receipts during the loop don't break enumeration; an error in
            // one receipt leaves it for the next frame.
            foreach (RecoveryBonusReceipt receipt in Ledger.Receipts.Values.ToArray())
            {
                try
                {
                    Pay(receipt);
                    Present(receipt);
                }
                catch (Exception error)
                {
                    UnityEngine.Debug.LogError("[Koffee] Recovery bonus remains pending: " + error);
                }
            }
        }
        /// <summary>
        /// Clears the static only if this instance still owns it.
        /// </summary>
        public void OnDestroy() { if (current == this) { current = null; } }
        private sealed class View
        {
            internal WeakReference<KSP.UI.Screens.MissionRecoveryDialog> Dialog;
            internal bool Accounted;
        }
    }
}
