/*
 * Estimates how much an engineer's affinity score, coffee state and comfort factor cut a vessel's
 * gross power use, and formats those figures for the UI. Savings evaluates one instant through the
 * settings' Contribution, and AverageSavings averages over an interval by integrating comfort.
 * CoffeeAt and NextBoundary read coffee windows from live crew on a loaded vessel and from the
 * stored start time otherwise. EngineeringDisplay turns scores, savings and comfort into localized
 * strings. A kerbal without an engineer profile contributes zero savings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.Localization;
namespace TalbeRel.Koffee {
    /// <summary>Evaluates management and operational Engineering contributions.</summary>
    internal static class EngineeringContribution {
        /// <summary>
        /// Estimates the relative gross-power reduction at an arbitrary instant.
        /// <paramref name="forecast"/> uses the quoted comfort factor instead of the current one.
        /// </summary>
        internal static double Savings(Vessel vessel, string name, EngineeringAffinity affinity,
            double ut, bool forecast = false) {
            // No profile means zero savings, so ManagementFactor then returns 1.
            if (!KerbalSpecialtyScenario.TryGetEngineerProfile(name, out var profile)) return 0;
            var caffeinated = CoffeeAt(vessel, name, ut);
            var factor = forecast ? KomfortRuntime.QuotedFactor(vessel, ut) : KomfortRuntime.At(vessel, ut);
            // The final flag selects the maintenance variant of the contribution settings.
            return EngineeringSettingsLoader.Current.Contribution(profile.Score(affinity), caffeinated, factor,
                affinity == EngineeringAffinity.Maintenance);
        }
        internal static double AverageSavings(Vessel vessel, string name,
            EngineeringAffinity affinity, double from, double to) {
            if (!KerbalSpecialtyScenario.TryGetEngineerProfile(name, out var profile)) return 0;
            var settings = EngineeringSettingsLoader.Current;
            if (!settings.Enabled) return 0;
            var maintenance = affinity == EngineeringAffinity.Maintenance;
            // Coffee state is sampled only at the start of the interval. Example with settings
            // PerPoint 0.01 and CaffeinatedExtra 0.02: score 9 while caffeinated gives maximum
            // 0.11.
            var maximum = profile.Score(affinity) * (maintenance ? settings.MaintenancePerPoint : settings.PerPoint) +
                (CoffeeAt(vessel, name, from) ? maintenance ? settings.MaintenanceCaffeinatedExtra : settings.CaffeinatedExtra : 0);
            if (maximum <= 0 || to <= from) return 0;
            // The integral is scaled by maximum and divided by the interval length to give an
            // average; the ratio passed in is capped at 1, so with maximum 0.2 and MaximumSaving
            // 0.15 it is 0.75.
            return maximum * KomfortRuntime.Integral(vessel, from, to, .25,
                Math.Min(1, settings.MaximumSaving / maximum)) / (to - from);
        }
        internal static bool CoffeeAt(Vessel vessel, string name, double ut) {
            // A loaded vessel uses the crew member's captured windows; otherwise the stored start
            // time defines one window of KaffeinatedDuration.
            var crew=vessel.loaded?vessel.GetVesselCrew().FirstOrDefault(c=>c.name==name):null;
            if(crew!=null) return EngineeringRenewalCoordinator.CaptureWindows(crew).Any(w => w.Contains(ut));
            return KerbalKoffeeScenario.Store.TryGetStart(name,out var start) &&
                new KaffeinatedWindow(start,start+KerbalWorkState.KaffeinatedDuration).Contains(ut);
        }
        internal static double ManagementFactor(Vessel vessel,string name,double ut,bool forecast=false) =>
            1-Savings(vessel,name,EngineeringAffinity.Systems,ut,forecast);

        /// <summary>Nearest coffee-window or comfort boundary after the given instant.</summary>
        internal static double NextBoundary(Vessel vessel,string name,double ut)
        {
            // Starts from the comfort boundary and lowers it only with window edges strictly after
            // ut; with no such edge the comfort boundary is returned.
            var boundary=KomfortRuntime.NextBoundary(vessel,ut);
            var crew=vessel.loaded?vessel.GetVesselCrew().FirstOrDefault(c=>c.name==name):null;
            if(crew!=null) foreach(var window in EngineeringRenewalCoordinator.CaptureWindows(crew))
                {if(window.StartUT>ut) boundary=Math.Min(boundary,window.StartUT);if(window.EndUT>ut) boundary=Math.Min(boundary,window.EndUT);}
            else if(KerbalKoffeeScenario.Store.TryGetStart(name,out var start))
                {if(start>ut) boundary=Math.Min(boundary,start);
                if(start+KerbalWorkState.KaffeinatedDuration>ut) boundary=Math.Min(boundary,start+KerbalWorkState.KaffeinatedDuration);}
            return boundary;
        }

        /// <summary>Optional purchase must leave one cup for each scientist still requiring coffee.</summary>
        internal static bool MayBuyOptional(Vessel vessel,Part consumer,double ut)=>
            KoffeeSources.Available(consumer)>=(RequiredScientistCups(vessel,ut)+1)*KoffeeSettingsLoader.Current.ActivationCost;
        internal static int RequiredScientistCups(Vessel vessel,double ut)
        {
            // Loaded vessels read running, unfinished, not manually paused experiment modules;
            // unloaded vessels read the same facts from saved module values, and a missing
            // protoVessel yields an empty list.
            IEnumerable<string> names=vessel.loaded?vessel.parts.SelectMany(p=>p.Modules.OfType<ModuleKoffeeExperiment>())
                .Where(e=>e.State?.Status==ExperimentContainerStatus.Running&&!e.State.WorkComplete()&&!e.manuallyPaused)
                .Select(e=>e.State.AssignedKerbalName):
                vessel.protoVessel?.protoPartSnapshots.SelectMany(p=>p.modules).Where(m=>m.moduleName=="ModuleKoffeeExperiment"&&m.moduleValues.GetValue("state")=="Running"&&!string.Equals(m.moduleValues.GetValue("manuallyPaused"),"True",StringComparison.OrdinalIgnoreCase)).Select(m=>m.moduleValues.GetValue("assignedKerbalName")??"")??new List<string>();
            // Each named scientist is counted once and only when not caffeinated at ut.
            return names.Where(n=>!string.IsNullOrEmpty(n)).Distinct(StringComparer.Ordinal).Count(n=>!CoffeeAt(vessel,n,ut));
        }
        /// <summary>
        /// True only when coffee raises the Systems contribution at the projected comfort factor,
        /// as reported by the settings' Contribution.
        /// </summary>
        internal static bool OptionalUseful(Vessel vessel,string name,double ut)=>KerbalSpecialtyScenario.TryGetEngineerProfile(name,out var profile)&&EngineeringSettingsLoader.Current.Contribution(profile.Score(EngineeringAffinity.Systems),true,KomfortRuntime.ProjectedFactor(vessel,ut),false)>EngineeringSettingsLoader.Current.Contribution(profile.Score(EngineeringAffinity.Systems),false,KomfortRuntime.ProjectedFactor(vessel,ut),false);
    }
    internal static class EngineeringDisplay {
        internal static string Effect(Vessel vessel, string name, EngineeringAffinity affinity) {
            if (string.IsNullOrEmpty(name))
                return Localizer.Format("#Koffee_Engineering_NoEngineer");
            if (!KerbalSpecialtyScenario.TryGetEngineerProfile(name, out var profile))
                return name + " — " + Localizer.Format("#Koffee_Engineering_NoProfile");
            var ut=Planetarium.GetUniversalTime();
            // The displayed saving is a forecast using the quoted comfort factor, while the
            // comfort percentage shown below uses the projected factor.
            var sav = EngineeringContribution.Savings(vessel, name, affinity, ut, true);
            return Localizer.Format("#Koffee_Engineering_Effect",name,Affinity(affinity),
                profile.Score(affinity).ToString(CultureInfo.InvariantCulture),(sav*100).ToString("0.##",CultureInfo.CurrentCulture),
                Localizer.Format(EngineeringContribution.CoffeeAt(vessel,name,ut)?
                "#Koffee_UI_Kaffeinated":"#Koffee_Engineering_WithoutCoffee"),
                (KomfortRuntime.ProjectedFactor(vessel,ut)*100).ToString("0.#",CultureInfo.CurrentCulture));
        }
        /// <summary>
        /// Shows the nominal value and that value multiplied by factor, each to at most four
        /// decimals.
        /// </summary>
        internal static string Power(double nominal,double factor) =>
            Localizer.Format("#Koffee_Engineering_Power",nominal.ToString("0.####",CultureInfo.CurrentCulture),
                (nominal*factor).ToString("0.####",CultureInfo.CurrentCulture));
        internal static string Management(Vessel vessel) { var ut=Planetarium.GetUniversalTime();
            // When no manager is selected the name is empty and Effect returns the no-engineer
            // text.
            var c=ExperimentManagerService.Select(vessel,ut,false,out StationExperimentPauseReason _,true); return Effect(vessel,c?.EngineerName??"",EngineeringAffinity.Systems); }
        internal static string Affinity(EngineeringAffinity value)=>Localizer.Format("#Koffee_Engineering_"+value);
        internal static IEnumerable<EngineeringAffinity> Ordered(EngineerAffinityProfile profile)=>
            EngineeringAffinities.All.OrderByDescending(profile.Score).ThenBy(a=>a);
        internal static string Tooltip(string name)
        {
            if(!KerbalSpecialtyScenario.TryGetEngineerProfile(name,out var profile))return Localizer.Format("#Koffee_Engineering_NoProfile");
            // The ordering puts primary and secondary first, so these two entries are always those
            // roles.
            var first=Ordered(profile).Take(2).ToArray();return Localizer.Format("#Koffee_Research_TooltipPrimary",Affinity(first[0]),profile.Score(first[0]).ToString(CultureInfo.InvariantCulture))+"\n"+
                Localizer.Format("#Koffee_Research_TooltipSecondary",Affinity(first[1]),profile.Score(first[1]).ToString(CultureInfo.InvariantCulture));
        }

        internal static IEnumerable<string> EditorPotential(string name) {
            if (!KerbalSpecialtyScenario.TryGetEngineerProfile(name, out var profile)) yield break;
            var settings = EngineeringSettingsLoader.Current;
            yield return Localizer.Format("#Koffee_EditorCrew_PotentialHelp");
            foreach (var affinity in Ordered(profile)) {
                var maintenance = affinity == EngineeringAffinity.Maintenance;
                var regular = settings.Contribution(profile.Score(affinity), false, 1, maintenance);
                // The extra is the caffeinated minus the uncaffeinated contribution at comfort 1;
                // maintenance is shown as hours scaled by MaintenanceHours, other categories as a
                // percentage.
                var extra = settings.Contribution(profile.Score(affinity), true, 1, maintenance) - regular;
                yield return Localizer.Format(maintenance?"#Koffee_EditorCrew_PotentialHours":"#Koffee_EditorCrew_PotentialPower",
                    Affinity(affinity),((maintenance?settings.MaintenanceHours:100)*regular).ToString("0.##",CultureInfo.CurrentCulture),
                    ((maintenance?settings.MaintenanceHours:100)*extra).ToString("0.##",CultureInfo.CurrentCulture));
            }
        }

        internal static IEnumerable<string> Profile(string name) {
            if (!KerbalSpecialtyScenario.TryGetEngineerProfile(name, out var profile)) {
                yield return Localizer.Format("#Koffee_Engineering_NoProfile");
                yield break;
            }
            foreach (var affinity in Ordered(profile)) {
                // Each category gets one line with its score and a Primary, Secondary or Low label
                // taken from the profile's roles.
                yield return Localizer.Format("#Koffee_Engineering_Score",Affinity(affinity),
                    profile.Score(affinity).ToString(CultureInfo.InvariantCulture),
                    Localizer.Format(affinity==profile.PrimaryCategory?"#Koffee_Engineering_Primary":
                        affinity==profile.SecondaryCategory?"#Koffee_Engineering_Secondary":"#Koffee_Engineering_Low"));
            }
        }
    }
}
