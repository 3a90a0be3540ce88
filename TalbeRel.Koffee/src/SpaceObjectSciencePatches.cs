/*
 * Uses Harmony to wrap the sample experiment of asteroid and comet modules, so a registered
 * experiment runs inside a KaffeinationAttempt. The attempt commits only when the module's own
 * report is deployed. Begin decides whether the stock method runs and passes an Attempt through
 * Harmony's state. Finish unsubscribes, restores the module's experimentData and subject if no
 * matching report appeared, and disposes the work. A static set of running modules blocks a second
 * attempt on the same module while one is open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TalbeRel.Koffee
{
    static class SpaceObjectSciencePatches
    {
        /// <summary>
        /// Throws MissingMethodException as soon as either type lacks a declared
        /// performSampleExperiment.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            foreach (Type type in new[] { typeof(ModuleAsteroid), typeof(ModuleComet) })
            {
                MethodInfo original = AccessTools.DeclaredMethod(
                    type, "performSampleExperiment") ??
                    throw new MissingMethodException(type.FullName,
                        "performSampleExperiment");
                harmony.Patch(original,
                    prefix: new HarmonyMethod(typeof(SpaceObjectSciencePatches),
                        "Begin"),
                    finalizer: new HarmonyMethod(typeof(SpaceObjectSciencePatches),
                        "Finish"));
            }
        }

        /// <summary>
        /// Returning true runs the stock method, and false skips it. Unregistered experiments pass
        /// through untouched. A registered one is skipped if the module is already running, the
        /// container is null, or TryBegin returns no work.
        /// </summary>
        static bool Begin(
            PartModule __instance,
            ModuleScienceContainer __0,
            out Attempt __state)
        {
            __state = null;
            if (!(AccessTools.Field(__instance.GetType(),
                    "sampleExperimentId").GetValue(__instance) is string id))
                return true;
            if (!ScienceExperimentKoffeeRegistry.Contains(id)) return true;
            if (Running.Contains(__instance)) return false;
            if (__0 == null) return false;
            KaffeinationAttempt work = ScienceExperimentKoffeeService
                .TryBegin(id, __0.part);
            if (work == null) return false;
            // If building the Attempt or subscribing fails, the work is disposed and the module
            // released before rethrowing, since Finish will receive no state.
            try
            {
                __state = new Attempt(__instance, work);
                Running.Add(__instance);
                GameEvents.OnExperimentDeployed.Add(__state.OnCreated);
                return true;
            }
            catch { work.Dispose(); Running.Remove(__instance); throw; }
        }

        /// <summary>
        /// Harmony runs this finalizer whether the stock method ran, was skipped or threw;
        /// returning __exception passes any exception on unchanged.
        /// </summary>
        static Exception Finish(
            PartModule __instance, Attempt __state, Exception __exception)
        {
            if (__state == null) return __exception;
            try
            {
                GameEvents.OnExperimentDeployed.Remove(__state.OnCreated);
                if (!__state.Created) __state.Restore();
            }
            finally { __state.Work.Dispose(); Running.Remove(__instance); }
            return __exception;
        }

        static readonly HashSet<PartModule> Running = new HashSet<PartModule>();

        /// <summary>
        /// Snapshots experimentData and subject before the stock method runs, so they can be put
        /// back when no report is produced.
        /// </summary>
        sealed class Attempt
        {
            readonly PartModule module;
            readonly FieldInfo data;
            readonly FieldInfo subject;
            readonly object originalData;
            readonly object originalSubject;
            internal readonly KaffeinationAttempt Work;
            internal bool Created;

            internal Attempt(PartModule module, KaffeinationAttempt work)
            {
                this.module = module;
                Work = work;
                data = AccessTools.Field(module.GetType(), "experimentData") ??
                    throw new MissingFieldException("experimentData");
                subject = AccessTools.Field(module.GetType(), "subject") ??
                    throw new MissingFieldException("subject");
                originalData = data.GetValue(module);
                originalSubject = subject.GetValue(module);
            }

            /// <summary>
            /// Only the report object now held in the module's experimentData counts, so
            /// deployments from other modules are ignored. Created prevents a second commit.
            /// </summary>
            internal void OnCreated(ScienceData report)
            {
                if (Created || report == null || report != data.GetValue(module)) return;
                Created = true;
                Work.Commit();
            }

            internal void Restore()
            {
                if (module == null) return;
                data.SetValue(module, originalData);
                subject.SetValue(module, originalSubject);
            }
        }
    }
}
