/*
 * Adds an experiment-selection test to KSP's pre-flight checks by patching PreFlightCheck.RunTests
 * with a Harmony prefix. The prefix recognizes an editor launch or a launch-site facility launch
 * from the completion callback, and gives SelectionCheck delegates that read the craft config and
 * crew manifest only when the test runs. Invalid choices then block the launch with localized
 * errors.
 */
using HarmonyLib;
using KSP.Localization;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TalbeRel.Koffee {
internal static class ExperimentSelectionLaunchChecks {
    /// <summary>
    /// Private fields are read by reflection; Install throws if either is absent instead of
    /// patching without them.
    /// </summary>
    private static readonly FieldInfo FacilityFile = AccessTools.Field(typeof(LaunchSiteFacility), "fileName");
    private static readonly FieldInfo FacilityManifest = AccessTools.Field(typeof(LaunchSiteFacility), "crewManifest");
    internal static void Install(Harmony harmony) {
        if (FacilityFile == null || FacilityManifest == null) { throw new MissingFieldException("KSP launch-site preflight context is unavailable."); }
        harmony.Patch(AccessTools.Method(typeof(PreFlightCheck), "RunTests"), prefix: new HarmonyMethod(AccessTools.Method(typeof(ExperimentSelectionLaunchChecks), "BeforeChecks")));
    }

    private static void BeforeChecks(PreFlightCheck __instance, System.Collections.Generic.List<PreFlightTests.IPreFlightTest> ___tests, Callback ___OnComplete) {
        // An existing SelectionCheck in the list means it is not added again on repeated RunTests
        // calls.
        if (___tests.Any(t => t is SelectionCheck)) { return; }
        var callback = ___OnComplete;
        if (callback?.Target is EditorLogic && callback.Method.Name == "proceedWithVesselLaunch") {
            __instance.AddTest(new SelectionCheck(() => ShipConstruction.ShipConfig, () => ShipConstruction.ShipManifest));
        } else if (callback?.Target is LaunchSiteFacility facility) {
            __instance.AddTest(new SelectionCheck(() => ConfigNode.Load((string)FacilityFile.GetValue(facility)), () => (VesselCrewManifest)FacilityManifest.GetValue(facility)));
        }
    }

    private sealed class SelectionCheck : PreFlightTests.IPreFlightTest {
        private readonly Func<ConfigNode> craft;
        private readonly Func<VesselCrewManifest> manifest;
        private string[] errors = Array.Empty<string>();
        internal SelectionCheck(Func<ConfigNode> craft, Func<VesselCrewManifest> manifest) { this.craft = craft; this.manifest = manifest; }
        public bool Test() {
            try {
                // Catalog references are resolved first so LaunchErrors sees a complete catalog;
                // any exception, including a missing craft, becomes one localized error and a
                // failed test.
                StationExperimentCatalogLoader.ResolvePendingReferences();
                var root = craft();
                if (root == null) { throw new InvalidOperationException("Launch craft is unavailable."); }
                var crew = manifest()?.GetAllCrew(false) ?? new System.Collections.Generic.List<ProtoCrewMember>();
                errors = ExperimentSelectionRules.LaunchErrors(root, crew.Select(c => c.InventoryNode));
            } catch (Exception exception) {
                Debug.LogError("[Koffee] Experiment launch validation failed: " + exception); errors = new[] { Localizer.Format("#Koffee_Selector_LaunchValidationFailed") };
            }
            return errors.Length == 0;
        }
        public string GetWarningTitle() { return Localizer.Format("#Koffee_Selector_LaunchTitle"); }
        public string GetWarningDescription() { return string.Join("\n", errors); }
        public string GetProceedOption() { return null; }
        public string GetAbortOption() { return Localizer.Format("#autoLOC_253243"); }
    }
}
}
