/*
 * Gates science experiments behind Koffee. ScienceExperimentKoffeeService checks whether an
 * experiment may run and starts the kaffeination, while ScienceExperimentPatches hooks stock
 * ModuleScienceExperiment deployment, gathering and completion for registered ids. Entry prefixes
 * refuse to start while an attempt is in flight or the check fails. The gather postfix snapshots
 * the module into an Attempt and wraps the stock coroutine, and the completion postfix commits the
 * kaffeination only when new ScienceData appears, otherwise restoring the snapshot. Attempts are
 * kept per module in a weak table and forgotten once nothing is pending.
 */
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using KSP.Localization;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class ScienceExperimentKoffeeService
    {
        /// <summary>
        /// Calls to Trace are removed at compile time unless DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        private static void Trace(string id, string outcome)
        {
            UnityEngine.Debug.Log("[Koffee] Science experiment " + id + ": " + outcome);
        }

        /// <summary>Applies the cost policy without exposing or guarding IEnumerator patching.</summary>
        internal static bool CanRun(string id, Part consumer)
        {
            // Stock instruments need a live report transfer and at least one operating store on
            // the vessel. When stores exist but this fails, the manager-off message is shown; with
            // no stores, the NoManagers message is shown.
            if (ScienceReportPolicy.StockInstrument(id))
            {
                var managers = ModuleKoffeeScienceStore.Stores(consumer.vessel).ToArray();
                bool managerLive = ScienceReportTransfer.Live(consumer) && managers.Any(m => m.Operating);
                if (!managerLive && managers.Length > 0)
                    ScreenMessages.PostScreenMessage(Localizer.Format("#Koffee_Station_Pause_ManagerOff"), 5f, ScreenMessageStyle.UPPER_LEFT);
                else if (!managerLive)
                    ScienceReportUI.Message("NoManagers");
                return managerLive;
            }
            if (!ScienceExperimentKoffeeRegistry.Contains(id)) return true;
            ProtoCrewMember scientist = KerbalWorkAssignment.ExperimentScientist(consumer);
            if (scientist == null)
            {
                ShowNoScientist();
                return false;
            }
            // An already kaffeinated scientist passes; otherwise the EVA consumer part must hold
            // at least ActivationCost. Nothing is spent here, so with a cost of 5, a part holding
            // 4 is refused.
            if (KerbalWorkState.IsKaffeinated(scientist)) return true;
            Part body = EvaKoffeeSources.Consumer(consumer);
            int cost = KoffeeSettingsLoader.Current.ActivationCost;
            if (body != null && KoffeeSources.Available(body) >= cost) return true;
            ShowNeedsKoffee(scientist);
            return false;
        }

        /// <summary>
        /// Takes the actual kaffeination, which Complete later commits or disposes; null means no
        /// scientist, not enough Koffee, or a logged exception.
        /// </summary>
        internal static KaffeinationAttempt TryBegin(string id, Part consumer)
        {
            try
            {
                ProtoCrewMember scientist = KerbalWorkAssignment.ExperimentScientist(consumer);
                if (scientist == null)
                {
                    ShowNoScientist();
                    return null;
                }
                Part body = EvaKoffeeSources.Consumer(consumer);
                KaffeinationAttempt attempt = KerbalWorkState.TryBeginKaffeination(scientist, body, true);
                if (attempt == null) ShowNeedsKoffee(scientist);
                return attempt;
            }
            catch (System.Exception error)
            {
                UnityEngine.Debug.LogError("[Koffee] Kaffeination failed and was rolled back: " + error);
                return null;
            }
        }

        private static void ShowNeedsKoffee(ProtoCrewMember scientist)
        {
            ScreenMessages.PostScreenMessage(
                Localizer.Format("#Koffee_Experiment_NeedsKoffee", scientist.name),
                5f, ScreenMessageStyle.UPPER_LEFT);
        }

        private static void ShowNoScientist()
        {
            ScreenMessages.PostScreenMessage(
                Localizer.Format("#Koffee_Experiment_NoScientist"),
                5f, ScreenMessageStyle.UPPER_LEFT);
        }
    }

    internal static class ScienceExperimentPatches
    {
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // Apply throws on a missing method or a failed patch, so installation stops at the
            // first failure; the KerbalEVA animations are patched directly.
            foreach (string name in new[] { "DeployExperiment", "DeployAction", "DeployExperimentExternal" })
                Apply(harmony, name, "EntryPrefix", null);
            Apply(harmony, "OnActive", "StageEntryPrefix", null);
            Apply(harmony, "gatherData", null, "GatherPostfix");
            Apply(harmony, "OnScienceCompleteDelay", null, "CompletionPostfix");
            foreach (string animation in new[] { "PlayGolf", "Banana", "Dzhanibekov" })
                harmony.Patch(HarmonyLib.AccessTools.DeclaredMethod(typeof(KerbalEVA), animation),
                    prefix: new HarmonyLib.HarmonyMethod(typeof(ScienceExperimentPatches), "EvaAnimationPrefix"));
        }

        /// <summary>
        /// These are resolved when the class is initialised, so a missing stock member makes the
        /// first use of this class throw.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Data = RequiredField("experimentData");
        private static readonly System.Reflection.FieldInfo Subject = RequiredField("subject");
        private static readonly System.Reflection.FieldInfo Fx = RequiredField("fxModules");
        private static readonly System.Reflection.FieldInfo OverwriteDialog = RequiredField("overwriteDialog");
        private static readonly System.Reflection.MethodInfo UpdateUI = RequiredMethod("updateModuleUI");
        private static System.Runtime.CompilerServices.ConditionalWeakTable<ModuleScienceExperiment, Attempt> attempts =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ModuleScienceExperiment, Attempt>();

        /// <summary>
        /// Replaces the table rather than removing entries, dropping every attempt at once.
        /// </summary>
        internal static void Clear() { attempts = new System.Runtime.CompilerServices.ConditionalWeakTable<ModuleScienceExperiment, Attempt>(); }
        private static System.Reflection.FieldInfo RequiredField(string name)
        {
            return HarmonyLib.AccessTools.Field(typeof(ModuleScienceExperiment), name)
                ?? throw new System.MissingFieldException(name);
        }
        private static System.Reflection.MethodInfo RequiredMethod(string name)
        {
            return HarmonyLib.AccessTools.DeclaredMethod(typeof(ModuleScienceExperiment), name)
                ?? throw new System.MissingMethodException(name);
        }

        private static void Apply(HarmonyLib.Harmony harmony, string name, string prefix, string postfix)
        {
            var method = RequiredMethod(name);
            try
            {
                harmony.Patch(method,
                    prefix != null ? new HarmonyLib.HarmonyMethod(typeof(ScienceExperimentPatches), prefix) : null,
                    postfix != null ? new HarmonyLib.HarmonyMethod(typeof(ScienceExperimentPatches), postfix) : null);
                UnityEngine.Debug.Log("[Koffee] Patched " + method.DeclaringType?.FullName + "." + method.Name);
            }
            catch (System.Exception error)
            {
                UnityEngine.Debug.LogError("[Koffee] Failed to patch " + name + ": " + error);
                throw;
            }
        }

        /// <summary>
        /// __0 is the animation's callback; when it targets a tracked experiment module, the
        /// attempt is marked as waiting for completion. That blocks new deployments and stops
        /// Gather from forgetting the attempt until Complete runs.
        /// </summary>
        private static void EvaAnimationPrefix(Callback __0)
        {
            if (__0?.Target is ModuleScienceExperiment module
                && attempts.TryGetValue(module, out Attempt attempt) && attempt != null) attempt.WaitingForCompletion = true;
        }

        private static bool StageEntryPrefix(ModuleScienceExperiment __instance)
        {
            // Staging goes through the Koffee gate only when the experiment uses staging and
            // staging is enabled; otherwise stock OnActive runs unchanged.
            return !__instance.useStaging || !__instance.stagingEnabled || EntryPrefix(__instance);
        }

        private static bool EntryPrefix(ModuleScienceExperiment __instance)
        {
            // Returning false skips the stock deploy. Modules being reset are blocked,
            // unregistered ids pass, and a module with an attempt in flight is blocked before the
            // cost is checked.
            if (ScienceReportExtraction.Resetting(__instance)) return false;
            if (!ScienceExperimentKoffeeRegistry.Contains(__instance.experimentID))
                return true;
            // An overwrite wait blocks only while its dialog still exists; once the dialog is
            // closed, a new deploy may proceed.
            if (attempts.TryGetValue(__instance, out Attempt attempt) && attempt != null
                && (attempt.Running || attempt.Completing || attempt.WaitingForCompletion
                    || (attempt.WaitingForOverwrite && HasOverwriteDialog(__instance))))
                return false;
            return ScienceExperimentKoffeeService.CanRun(__instance.experimentID, __instance.part);
        }

        private static bool HasOverwriteDialog(ModuleScienceExperiment module)
        {
            // The pattern rules out a C# null and the != uses Unity's equality, so a destroyed
            // dialog counts as absent.
            return OverwriteDialog.GetValue(module) is Object dialog && dialog != null;
        }

        private static void GatherPostfix(ModuleScienceExperiment __instance,
            ref IEnumerator __result)
        {
            if (!ScienceExperimentKoffeeRegistry.Contains(__instance.experimentID)) return;
            attempts.TryGetValue(__instance, out Attempt previous);
            // A busy earlier attempt makes this gather a duplicate: the stock coroutine is
            // disposed and replaced by one that does nothing.
            if (previous != null && (previous.Running || previous.Completing
                || previous.WaitingForCompletion))
            {
                (__result as System.IDisposable)?.Dispose();
                __result = Empty();
                return;
            }
            // When an overwrite has cleared experimentData, the earlier attempt is reused so its
            // snapshot keeps the pre-overwrite data; otherwise a new snapshot is taken.
            var attempt = previous != null && previous.WaitingForOverwrite
                && Data.GetValue(__instance) == null
                ? previous : new Attempt(__instance);
            attempts.Remove(__instance);
            attempts.Add(__instance, attempt);
            attempt.WaitingForOverwrite = false;
            // The check runs again at gather time; a refusal restores the snapshot, marks the
            // attempt handled, and gives stock an empty coroutine.
            if (!ScienceExperimentKoffeeService.CanRun(__instance.experimentID, __instance.part))
            {
                attempt.Handled = true;
                attempt.Restore();
                Forget(__instance, attempt);
                (__result as System.IDisposable)?.Dispose();
                __result = Empty();
                return;
            }
            attempt.Running = true;
            __result = Gather(__instance, __result, attempt);
        }

        private static IEnumerator Empty() { yield break; }

        /// <summary>
        /// C# forbids yield return inside a try that has a catch, so exceptions from a stock step
        /// are turned into an out error and a false return here.
        /// </summary>
        private static bool Advance(IEnumerator original, out System.Exception error)
        {
            try { error = null; return original.MoveNext(); }
            catch (System.Exception ex) { error = ex; return false; }
        }

        // The state machine owns cleanup if the scene ends before stock finishes.
        private static IEnumerator Gather(ModuleScienceExperiment module, IEnumerator original,
            Attempt attempt)
        {
            try
            {
                // Passes each stock step through unchanged; a stock exception restores the
                // snapshot and ends the coroutine, and the finally still runs.
                while (true)
                {
                    bool advanced = Advance(original, out System.Exception error);
                    if (error != null)
                    {
                        UnityEngine.Debug.LogError("[Koffee] Stock gathering failed: " + error);
                        attempt.Restore();
                        yield break;
                    }
                    if (!advanced) break;
                    yield return original.Current;
                }
            }
            finally
            {
                (original as System.IDisposable)?.Dispose();
                attempt.Running = false;
                // The attempt waits for overwrite when it is unhandled, the overwrite dialog is
                // open, and experimentData is still the snapshot's reference, meaning stock
                // stopped to ask before replacing the old data.
                attempt.WaitingForOverwrite = !attempt.Handled && HasOverwriteDialog(module)
                    && Data.GetValue(module) == attempt.OriginalData;
                // The attempt is dropped only when nothing is pending; a pending overwrite, EVA
                // animation or completion keeps it for the next entry or gather.
                if (!attempt.WaitingForOverwrite && !attempt.WaitingForCompletion && !attempt.Completing)
                {
                    // A canceled overwrite dialog leaves stock running toward the
                    // next vessel. Restore before the first physical context switch.
                    if (!attempt.Handled && attempt.OriginalData != null && Data.GetValue(module) == null)
                        attempt.Restore();
                    Forget(module, attempt);
                }
            }
        }

        private static void CompletionPostfix(ModuleScienceExperiment __instance,
            ref IEnumerator __result)
        {
            if (!ScienceExperimentKoffeeRegistry.Contains(__instance.experimentID)) return;
            // Stock instruments get a fresh check just before completion; other registered
            // experiments go through Complete, which takes the kaffeination.
            __result = ScienceReportPolicy.StockInstrument(__instance.experimentID)
                ? CompleteStock(__instance, __result) : Complete(__instance, __result);
        }

        private static IEnumerator CompleteStock(ModuleScienceExperiment module,
            IEnumerator original)
        {
            try
            {
                // This runs on the first MoveNext, not when the postfix runs; a refusal ends
                // before any stock step, and the finally disposes the unused stock coroutine.
                if (!ScienceExperimentKoffeeService.CanRun(module.experimentID, module.part))
                    yield break;
                while (original.MoveNext())
                    yield return original.Current;
            }
            finally
            {
                (original as System.IDisposable)?.Dispose();
            }
        }

        private static IEnumerator Complete(ModuleScienceExperiment module, IEnumerator original)
        {
            var attempt = attempts.TryGetValue(module, out Attempt known) ? known : null;
            // With no tracked attempt, the module is snapshotted as it is now.
            if (attempt == null)
            {
                attempt = new Attempt(module);
                attempts.Add(module, attempt);
            }
            if (attempt.Completing || attempt.Handled)
            {
                (original as System.IDisposable)?.Dispose();
                yield break;
            }
            attempt.Completing = true;
            attempt.WaitingForCompletion = false;
            KaffeinationAttempt kaffeination = null;
            bool created = false;
            try
            {
                kaffeination = ScienceExperimentKoffeeService.TryBegin(module.experimentID, module.part);
                if (kaffeination == null)
                {
                    // No one to hand out the unrequested report. Leave the part usable.
                    attempt.Handled = true;
                    attempt.Restore();
                    yield break;
                }
                // A deployed ScienceData counts only if it belongs to this part and its subject id
                // starts with the experiment id plus "@"; for id "abc", "abc@Space" matches but
                // "abcd@Space" does not.
                void OnCreated(ScienceData data) { if (data != null && data.container == module.part.flightID && data.subjectID.StartsWith(module.experimentID + "@", System.StringComparison.Ordinal)) created = true; }
                // The listener is attached only for the first stock step and removed in a finally,
                // so it never outlives that step, even when the step throws.
                GameEvents.OnExperimentDeployed.Add(OnCreated);
                bool advanced; System.Exception stockError;
                try { advanced = Advance(original, out stockError); }
                finally { GameEvents.OnExperimentDeployed.Remove(OnCreated); }
                // Data also counts as created if the module now holds ScienceData that is not the
                // snapshot's reference.
                created = created || (Data.GetValue(module) as ScienceData) != null && !ReferenceEquals(Data.GetValue(module), attempt.OriginalData);
                attempt.Handled = true;
                // The kaffeination is committed only when data appeared; otherwise it is disposed,
                // the module is restored, and the refund is logged.
                if (created) kaffeination.Commit();
                else { kaffeination.Dispose(); attempt.Restore(); UnityEngine.Debug.LogError("[Koffee] No ScienceData created; resource payment refunded."); }
                if (stockError != null) UnityEngine.Debug.LogError("[Koffee] Stock science completion failed: " + stockError);
                // Later stock steps run only after a successful creation; because Advance returns
                // false on an exception, a stock error also ends the loop.
                while (created && advanced)
                {
                    yield return original.Current;
                    advanced = Advance(original, out stockError);
                    if (stockError != null) UnityEngine.Debug.LogError("[Koffee] Stock result dialog failed: " + stockError);
                }
            }
            finally
            {
                // Runs on every exit, including a stopped coroutine, so the kaffeination is
                // disposed and the attempt forgotten even if Commit was never reached.
                kaffeination?.Dispose();
                (original as System.IDisposable)?.Dispose();
                Forget(module, attempt);
            }
        }

        /// <summary>
        /// Removes the entry only if it is still this attempt, so a finishing older coroutine
        /// cannot drop a newer attempt that replaced it.
        /// </summary>
        private static void Forget(ModuleScienceExperiment module, Attempt attempt)
        {
            if (attempts.TryGetValue(module, out Attempt current) && current == attempt)
                attempts.Remove(module);
        }

        /// <summary>
        /// Snapshot of a module's data, subject, deploy flags and effect scalars taken at
        /// construction, plus the flags that track one gather-and-complete cycle.
        /// </summary>
        private sealed class Attempt
        {
            private readonly ModuleScienceExperiment module;
            internal readonly object OriginalData;
            private readonly object originalSubject;
            private readonly bool deployed, inoperable, eventDisabled;
            private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<IScalarModule, float>> scalars
                = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<IScalarModule, float>>();
            /// <summary>
            /// Running: gather coroutine active. WaitingForOverwrite: overwrite dialog pending.
            /// Handled: outcome decided, so no later restore or completion. WaitingForCompletion:
            /// EVA animation pending. Completing: Complete has started.
            /// </summary>
            internal bool Running, WaitingForOverwrite, Handled, WaitingForCompletion, Completing;

            internal Attempt(ModuleScienceExperiment module)
            {
                this.module = module;
                OriginalData = Data.GetValue(module);
                originalSubject = Subject.GetValue(module);
                deployed = module.Deployed;
                inoperable = module.Inoperable;
                eventDisabled = module.DeployEventDisabled;
                if (Fx.GetValue(module) is System.Collections.Generic.List<IScalarModule> fx)
                    foreach (var effect in fx)
                        scalars.Add(new System.Collections.Generic.KeyValuePair<IScalarModule, float>(effect, effect.GetScalar));
            }

            internal void Restore()
            {
                // A destroyed module compares equal to null under Unity's equality, so restoring
                // it is skipped.
                if (module == null) return;
                Data.SetValue(module, OriginalData);
                Subject.SetValue(module, originalSubject);
                module.Deployed = deployed;
                module.Inoperable = inoperable;
                module.DeployEventDisabled = eventDisabled;
                foreach (var scalar in scalars) scalar.Key.SetScalar(scalar.Value);
                // Refreshes the module's UI through the stock private method once the values are
                // back.
                UpdateUI.Invoke(module, null);
            }
        }
    }
}
