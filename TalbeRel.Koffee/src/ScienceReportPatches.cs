/*
 * Installs Harmony patches that reroute stock science handling. Lab sends and processing go
 * through ScienceLabAcceptance. Containers that carry a ModuleKoffeeScienceStore route incoming
 * data through ScienceReportTransfer.Move. Reports that ScienceReportPolicy marks physical are
 * kept out of transmission and out of the return paths. Prefixes that return false replace the
 * stock method, and several of them let stock code run while ScienceReportTransfer.Mutating is
 * set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class ScienceReportPatches
    {
        internal static void Install(Harmony harmony)
        {
            Patch(harmony, typeof(ModuleScienceExperiment), "sendDataToLab", "ExperimentLab");
            Patch(harmony, typeof(ModuleScienceContainer), "sendDataToLab", "ContainerLab");
            Patch(harmony, typeof(ModuleScienceExperiment), "sendDataToComms", "KeepPhysical");
            Patch(harmony, typeof(ModuleScienceContainer), "sendDataToComms", "KeepPhysical");
            Patch(harmony, typeof(ModuleScienceContainer), "StoreData", "Store");
            Patch(harmony, typeof(ModuleScienceContainer), "AddData", "Add");
            Patch(harmony, typeof(ModuleScienceContainer), "ReturnData", "Return");
            Patch(harmony, typeof(ModuleScienceExperiment), "ReturnData", "ReturnInstrument");
            Patch(harmony, typeof(ModuleScienceLab), "ProcessData", "Process");
            Patch(harmony, typeof(ModuleScienceLab), "StoreData", "StoreLab");
            Patch(harmony, typeof(ModuleScienceLab), "IsStorable", "Storable");
            Patch(harmony, typeof(ExperimentResultDialogPage), "UpdatePageLabValue", "PageValue");
            // Patches every declared TransmitData overload whose first parameter is a List of
            // ScienceData, which may be any number of them.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ModuleDataTransmitter)).Where(m => m.Name == "TransmitData" && m.GetParameters().FirstOrDefault()?.ParameterType == typeof(List<ScienceData>)))
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(ScienceReportPatches), "Transmitter"));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ModuleDataTransmitter), "queueVesselData"), postfix: new HarmonyMethod(typeof(ScienceReportPatches), "Queued"));
            harmony.Patch(AccessTools.Constructor(typeof(ScienceLabSearch), new Type[] { typeof(Vessel), typeof(ScienceData) }), postfix: new HarmonyMethod(typeof(ScienceReportPatches), "Search"));
        }

        /// <summary>
        /// A missing stock method throws and stops Install instead of silently leaving that path
        /// unpatched.
        /// </summary>
        private static void Patch(Harmony harmony, Type type, string name, string prefix)
        {
            harmony.Patch(AccessTools.DeclaredMethod(type, name) ?? throw new MissingMethodException(type.Name, name), prefix: new HarmonyMethod(typeof(ScienceReportPatches), prefix));
        }

        private static bool ExperimentLab(ModuleScienceExperiment __instance, ScienceData __0) { SendToLab(__instance, __0); return false; }
        private static bool ContainerLab(ModuleScienceContainer __instance, ScienceData __0) { SendToLab(__instance, __0); return false; }
        /// <summary>
        /// Sources that are not part modules are ignored. Otherwise the first destination lab
        /// receives the data, and with none the player sees LabRejected.
        /// </summary>
        internal static void SendToLab(IScienceDataContainer source, ScienceData data)
        {
            PartModule part = source as PartModule;
            if (part == null) return;
            var destination = ScienceLabAcceptance.Destinations(part.vessel, data).FirstOrDefault();
            if (destination == null) { ScienceReportUI.Message("LabRejected"); return; }
            ScienceLabAcceptance.Accept(source, data, destination);
        }

        /// <summary>
        /// When the part has a Koffee store, the transfer replaces the stock store, and the result
        /// is true if at least one item moved. When the third argument is true, container sources
        /// are left out. Without a store, the stock method runs on a copy of the list that drops
        /// Koffee experiments holding physical reports.
        /// </summary>
        private static bool Store(ModuleScienceContainer __instance, ref List<IScienceDataContainer> __0, bool __2, ref bool __result)
        {
            if (ScienceReportTransfer.Mutating) return true;
            ModuleKoffeeScienceStore receiver = __instance.part.FindModuleImplementing<ModuleKoffeeScienceStore>();
            if (receiver != null)
            {
                IEnumerable<IScienceDataContainer> candidates = (__0 ?? new List<IScienceDataContainer>()).Where(s => !__2 || !(s is ModuleScienceContainer));
                __result = ScienceReportTransfer.Move(candidates, receiver) > 0;
                return false;
            }
            __0 = __0?.Where(s => !(s is ModuleKoffeeExperiment physical && ScienceReportPolicy.Physical(physical))).ToList();
            return true;
        }

        /// <summary>
        /// Physical reports are refused by every container, checked before the store lookup. On
        /// store parts, the exclusion policy is checked before the Mutating bypass, so excluded
        /// data is refused even during a transfer.
        /// </summary>
        private static bool Add(ModuleScienceContainer __instance, ScienceData __0, ref bool __result)
        {
            if (ScienceReportPolicy.Physical(__0))
            {
                __result = false;
                return false;
            }
            ModuleKoffeeScienceStore receiver = __instance.part.FindModuleImplementing<ModuleKoffeeScienceStore>();
            if (receiver == null) return true;
            if (!ScienceReportPolicy.CanReceiveInManager(__0)) { __result = false; return false; }
            if (ScienceReportTransfer.Mutating) return true;
            IScienceDataContainer source = ScienceReportTransfer.Source(__instance.vessel, __0);
            __result = source != null && ScienceReportTransfer.Move(new[] { source }, receiver, __0) > 0;
            return false;
        }

        /// <summary>
        /// On store parts the stock method never runs unless a transfer is in progress. Data
        /// already belonging to this part is put back into the private list by reference, skipping
        /// it if already present so it is not doubled. Data from elsewhere is moved in from its
        /// source when one is found.
        /// </summary>
        private static bool Return(ModuleScienceContainer __instance, ScienceData __0)
        {
            if (ScienceReportPolicy.Physical(__0)) return false;
            ModuleKoffeeScienceStore receiver = __instance.part.FindModuleImplementing<ModuleKoffeeScienceStore>();
            if (receiver == null) return true;
            if (__0.container == __instance.part.flightID)
            {
                List<ScienceData> data = (List<ScienceData>)AccessTools.Field(typeof(ModuleScienceContainer), "dataStore").GetValue(__instance);
                if (!data.Any(d => ReferenceEquals(d, __0))) data.Add(__0);
            }
            else
            {
                if (!ScienceReportPolicy.CanReceiveInManager(__0)) return false;
                if (ScienceReportTransfer.Mutating) return true;
                IScienceDataContainer source = ScienceReportTransfer.Source(__instance.vessel, __0);
                if (source != null) ScienceReportTransfer.Move(new[] { source }, receiver, __0);
            }
            return false;
        }

        /// <summary>
        /// Skips the stock instrument return for physical reports and lets all others through.
        /// </summary>
        private static bool ReturnInstrument(ScienceData __0) { return !ScienceReportPolicy.Physical(__0); }

        /// <summary>
        /// A results page's Transmit leaves a physical sample where it is: the stock send would
        /// take it out of its part even though the transmitter drops it.
        /// </summary>
        private static bool KeepPhysical(ScienceData __0)
        {
            if (!ScienceReportPolicy.Physical(__0)) return true;
            ScienceReportUI.Message("PhysicalRecovery");
            return false;
        }
        /// <summary>
        /// Replaces the list with a filtered copy and leaves a null list as it is; Queued applies
        /// the same filter to queueVesselData's result.
        /// </summary>
        private static void Transmitter(ref List<ScienceData> __0)
        { if (__0 != null) __0 = __0.Where(d => !ScienceReportPolicy.Physical(d)).ToList(); }
        private static void Queued(ref List<ScienceData> __result) { Transmitter(ref __result); }

        /// <summary>
        /// The stock processing coroutine never runs; the replacement does all its work on its
        /// first step.
        /// </summary>
        private static bool Process(ModuleScienceLab __instance, ScienceData __0, Callback<ScienceData> __1, ref IEnumerator __result)
        { __result = ProcessControlled(__instance, __0, __1); return false; }

        private static IEnumerator ProcessControlled(ModuleScienceLab lab, ScienceData data, Callback<ScienceData> callback)
        {
            IScienceDataContainer source = ScienceReportTransfer.Source(lab.vessel, data);
            // The callback fires only when the lab accepts. Its exceptions are logged so they do
            // not break the caller's coroutine.
            if (source != null && ScienceLabAcceptance.Accept(source, data, lab))
            {
                try { callback?.Invoke(data); }
                catch (Exception exception) { Debug.LogError("[Koffee] Lab completion observer failed: " + exception); }
            }
            yield break;
        }

        /// <summary>
        /// Stock storing is always skipped; data with no source on the vessel is simply not stored.
        /// </summary>
        private static bool StoreLab(ModuleScienceLab __instance, ScienceData __0)
        {
            IScienceDataContainer source = ScienceReportTransfer.Source(__instance.vessel, __0);
            if (source != null) ScienceLabAcceptance.Accept(source, __0, __instance);
            return false;
        }
        /// <summary>
        /// IsStorable answers with ScienceLabAcceptance.Preview's verdict and discards its other
        /// outputs.
        /// </summary>
        private static bool Storable(ModuleScienceLab __instance, ScienceData __0, ref bool __result)
        { ScienceSubject ignored; float ignoredCredits, value; __result = ScienceLabAcceptance.Preview(__instance, __0, out ignored, out ignoredCredits, out value); return false; }
        /// <summary>
        /// The value comes from the first accepting destination lab. A page with no host vessel, no
        /// lab, or a refusal gets 0. The result is also written to data.labValue so the report and
        /// the page agree.
        /// </summary>
        private static bool PageValue(ExperimentResultDialogPage __instance, ref float __result)
        {
            ScienceData data = __instance.pageData;
            Vessel vessel = __instance.host?.vessel;
            ModuleScienceLab candidate = vessel == null ? null : ScienceLabAcceptance.Destinations(vessel, data).FirstOrDefault();
            float value; ScienceSubject subject; float credits;
            __result = candidate != null && ScienceLabAcceptance.Preview(candidate, data, out subject, out credits, out value) ? value : 0f;
            data.labValue = __result;
            return false;
        }
        /// <summary>
        /// For loaded vessels with data, this overwrites the stock search result. labValue changes
        /// only when Preview accepts, so a null lab or a refusal leaves the old value.
        /// </summary>
        private static void Search(ScienceLabSearch __instance, Vessel __0, ScienceData __1)
        {
            if (__0 == null || !__0.loaded || __1 == null) return;
            __instance.NextLabForData = ScienceLabAcceptance.Destinations(__0, __1).FirstOrDefault();
            float value; ScienceSubject subject; float credits;
            if (__instance.NextLabForData != null && ScienceLabAcceptance.Preview(__instance.NextLabForData, __1, out subject, out credits, out value))
                __1.labValue = value;
        }
    }
}
