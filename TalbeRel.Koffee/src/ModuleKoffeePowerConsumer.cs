/*
 * Part module that reports its electric-charge rates in the part info and keeps two demand fields
 * current. In the editor, dbsEditorDemand is recomputed from StationElectricalDemand.Editor every
 * frame. In flight, on a loaded vessel and while StationDbsIntegration is active, it asks
 * StationElectricalDemand to refresh the whole vessel. Otherwise dbsFlightDemand is held at zero.
 */
using UnityEngine;
using System;

namespace TalbeRel.Koffee
{
    public sealed class ModuleKoffeePowerConsumer : PartModule
    {
        [KSPField]
        public double electricChargePerSecond;
        [KSPField]
        public double laboratoryElectricChargePerSecond;
        [KSPField]
        public double dbsFlightDemand;
        [KSPField]
        public double dbsEditorDemand;
        /// <summary>
        /// These are static, so they are shared by every instance of the module. Several consumers
        /// on one vessel therefore trigger only one Refresh per frame. A module on a different
        /// vessel in the same frame overwrites the pair and refreshes again.
        /// </summary>
        private static int lastFrame = -1;
        private static Guid lastVessel;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            dbsEditorDemand = StationElectricalDemand.Editor(part);
            dbsFlightDemand = 0;
        }

        public void Update()
        {
            if (part == null) return;
            if (HighLogic.LoadedSceneIsEditor)
                dbsEditorDemand = StationElectricalDemand.Editor(part);
            // The editor path also falls through to here, so flight demand reads zero outside
            // flight, on an unloaded vessel, or while integration is inactive.
            if (!HighLogic.LoadedSceneIsFlight || vessel?.loaded != true
                || !StationDbsIntegration.Active) { dbsFlightDemand = 0;
                return; }
            if (lastFrame == Time.frameCount && lastVessel == vessel.id)
                return; lastFrame = Time.frameCount; lastVessel = vessel.id;
            StationElectricalDemand.Refresh(vessel);
        }

        public override string GetInfo()
        {
            // The nominal line is shown unless only the laboratory rate is set. Both rates at 0
            // give the nominal line with "0". A nominal rate of 0 with a lab rate of 2.5 gives
            // only the lab line. Positive values for both give two lines joined by a newline.
            string text = electricChargePerSecond > 0d
                || laboratoryElectricChargePerSecond <= 0d
                ? KSP.Localization.Localizer.Format(
                    "#Koffee_Power_Nominal",
                    electricChargePerSecond.ToString(
                        "0.###",
                        System.Globalization.CultureInfo.InvariantCulture))
                : "";
            return text + (laboratoryElectricChargePerSecond > 0d
                ? (text == "" ? "" : "\n")
                + KSP.Localization.Localizer.Format(
                    "#Koffee_Power_LaboratoryNominal",
                    laboratoryElectricChargePerSecond.ToString(
                        "0.###",
                        System.Globalization.CultureInfo.InvariantCulture))
                : "");
        }
    }
}
