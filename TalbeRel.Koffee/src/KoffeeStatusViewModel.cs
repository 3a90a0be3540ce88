/*
 * Builds a one-shot status snapshot for display from the crew roster, the flight scene and the
 * koffee and health scenarios. Capture first lists roster scientists with the vessel each is
 * aboard. It returns an inactive snapshot unless a loaded active vessel is in flight. Otherwise it
 * swaps in the vessel's own scientists and adds crew timers, lab stations, experiments, the
 * managing engineer and, when possible, a supply estimate. AssignedVesselNames and PaidRemaining
 * feed those values, and the small status types copy part and kerbal fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee
{
	internal static class KoffeeStatusViewModel
	{
		internal static KoffeeStatusSnapshot Capture()
		{
			var assignments = AssignedVesselNames();
			// In the editor only crew-type kerbals that are available or assigned are kept, while
			// other scenes keep every roster scientist. A missing game or roster gives an empty
			// array, and ordinal name order keeps the list stable between captures.
			var scientists = (HighLogic.CurrentGame?.CrewRoster?.Kerbals()
				.Where(c => c != null && c.trait == "Scientist")
				.Where(c => !HighLogic.LoadedSceneIsEditor || (c.type == ProtoCrewMember.KerbalType.Crew &&
					(c.rosterStatus == ProtoCrewMember.RosterStatus.Available ||
						c.rosterStatus == ProtoCrewMember.RosterStatus.Assigned)))
				.OrderBy(c => c.name, StringComparer.Ordinal)
				.Select(c => new KoffeeScientistStatus(c,
					assignments.TryGetValue(c.name, out string assigned) ? assigned : "")).ToArray())
				?? Array.Empty<KoffeeScientistStatus>();
			var editor = HighLogic.LoadedSceneIsEditor ? KoffeeEditorKomfort.Capture() : null;
			var editorCrew = HighLogic.LoadedSceneIsEditor
				? KoffeeEditorCrew.Capture()
				: null;
			// Returned for every non-flight case, this still carries the roster scientists and, in
			// the editor, the editor comfort and crew captures; the first argument false marks
			// that no vessel was read.
			var empty = new KoffeeStatusSnapshot(
				false, Array.Empty<KoffeeCrewStatus>(), 0, null, null,
				scientists, null, "", 0, 1, Guid.Empty, "", "", "",
				default, editor, editorCrew, null, false);
			if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready)
				return empty;
			Vessel vessel = FlightGlobals.ActiveVessel;
			if (vessel == null || !vessel.loaded) return empty;
			double now = Planetarium.GetUniversalTime();
			if (HighLogic.CurrentGame?.CrewRoster == null) return empty;
			var crew = vessel.GetVesselCrew()
				.Where(kerbal => kerbal != null)
				.OrderBy(kerbal => kerbal.name, StringComparer.Ordinal)
				.Select(kerbal => new KoffeeCrewStatus(kerbal,
					vessel.vesselName,
					PaidRemaining(kerbal.name ?? "", now),
					DeadlyScenario.HealthFraction(kerbal.name ?? "")))
				.ToArray();
			// From here the scientist list holds only scientists aboard the active vessel, not the
			// whole roster.
			scientists = crew.Where(c => c.Scientist != null)
				.Select(c => c.Scientist).ToArray();
			var stations = vessel.parts.SelectMany(part => part.Modules.OfType<ModuleKoffeeLab>())
				.OrderBy(lab => lab.part.flightID)
				.Select(lab => new KoffeeLabStationStatus(lab))
				.ToArray();
			var experiments = StationExperimentRuntime.Capture(vessel, null, true);
			var running = experiments
				.Where(e => e.State?.Status == ExperimentContainerStatus.Running &&
					!e.WorkComplete)
				.ToArray();
			// Takes the first enabled manager whose assigned engineer is aboard and passes
			// ValidEngineer, or an empty name when none does.
			var engineer = ExperimentManagerService.Managers(vessel)
				.Where(m => m.managerEnabled)
				.Select(m => m.assignedEngineer)
				.FirstOrDefault(name => vessel.GetVesselCrew()
					.Any(c => c.name == name && ExperimentManagerService.ValidEngineer(c))) ?? "";
			StationSupplyEstimate supply = null;
			// An estimate needs a remaining time for each running experiment plus an engineer.
			// With no running experiments All is true, so an engineer alone still triggers an
			// estimate over no work.
			if (running.All(e => e.Research.RemainingSeconds.HasValue) &&
				!string.IsNullOrEmpty(engineer))
			{
				var windows = new System.Collections.Generic
					.Dictionary<string, System.Collections.Generic
					.IReadOnlyList<KaffeinatedWindow>>(StringComparer.Ordinal);
				// Distinct gives each kerbal one window list even when the engineer also runs an
				// experiment; a name not found aboard gets an empty list.
				foreach (string name in running.Select(e => e.State.AssignedKerbalName)
					.Concat(new[] { engineer }).Distinct())
				{
					var kerbal = vessel.GetVesselCrew().FirstOrDefault(c => c.name == name);
					windows[name] = kerbal != null
						? EngineeringRenewalCoordinator.CaptureWindows(kerbal)
						: Array.Empty<KaffeinatedWindow>();
				}
				// Each work item spans now to now plus its remaining seconds, so 600 s left at
				// time 1000 covers 1000 to 1600.
				StationSupplyEstimator.TryEstimate(running.Select(e =>
					new StationSupplyWork(e.State.AssignedKerbalName, engineer,
						now, now + e.Research.RemainingSeconds.Value, false)).ToArray(),
					windows, KerbalWorkState.KaffeinatedDuration, out supply);
			}
			double managerRemaining = PaidRemaining(engineer, now);
			double? air = DeadlyScenario.AirFraction(vessel.id, out bool known);
			return new KoffeeStatusSnapshot(true, crew,
				KoffeeSources.Available(vessel), stations, experiments, scientists,
				supply, engineer, managerRemaining,
				KoffeeSettingsLoader.Current.ActivationCost, vessel.id, vessel.vesselName,
				StationExperimentRuntime.CurrentBody(vessel),
				StationExperimentRuntime.CurrentSituation(vessel),
				KomfortRuntime.ReadStatus(vessel), null, null, air, known);
		}
		/// <summary>
		/// Maps kerbal name to vessel name. Saved vessels are read first, and a kerbal found on two
		/// differently named vessels maps to an empty name. Loaded flight vessels are read second
		/// and overwrite, so a live vessel's name wins.
		/// </summary>
		private static Dictionary<string, string> AssignedVesselNames()
		{
			var names = new Dictionary<string, string>(StringComparer.Ordinal);
			var states = HighLogic.CurrentGame?.flightState?.protoVessels;
			if (states != null)
			{
				foreach (ProtoVessel state in states)
				{
					if (state?.protoPartSnapshots == null) continue;
					foreach (ProtoPartSnapshot part in state.protoPartSnapshots)
					{
						if (part?.protoModuleCrew == null) continue;
						foreach (ProtoCrewMember kerbal in part.protoModuleCrew)
						{
							if (kerbal == null || string.IsNullOrEmpty(kerbal.name)) continue;
							string vessel = state.vesselName ?? "";
							if (names.TryGetValue(kerbal.name, out string existing) &&
								existing != vessel)
								names[kerbal.name] = "";
							else if (!names.ContainsKey(kerbal.name))
								names.Add(kerbal.name, vessel);
						}
					}
				}
			}
			if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ready &&
				FlightGlobals.Vessels != null)
			{
				foreach (Vessel vessel in FlightGlobals.Vessels)
				{
					if (vessel == null || !vessel.loaded || vessel.parts == null) continue;
					foreach (Part part in vessel.parts)
					{
						if (part?.protoModuleCrew == null) continue;
						foreach (ProtoCrewMember kerbal in part.protoModuleCrew)
						{
							if (kerbal == null || string.IsNullOrEmpty(kerbal.name)) continue;
							names[kerbal.name] = vessel.vesselName ?? "";
						}
					}
				}
			}
			return names;
		}
		/// <summary>
		/// Prefers the localized trait, then the raw trait, then an empty string.
		/// </summary>
		private static string Profession(ProtoCrewMember kerbal)
		{
			string localized = kerbal.GetLocalizedTrait();
			if (!string.IsNullOrWhiteSpace(localized)) return localized;
			return kerbal.trait ?? "";
		}
		private static double PaidRemaining(string name, double now)
		{
			// Time left on the paid kaffeinated period, floored at zero. A start of 100, a
			// duration of 3600 and a now of 1000 give 2700. A missing start, or a start after now,
			// gives 0.
			return KerbalKoffeeScenario.Store.TryGetStart(name, out double start) && start <= now
				? Math.Max(0, start + KerbalWorkState.KaffeinatedDuration - now) : 0;
		}
	}
	internal sealed class KoffeeScientistStatus
	{
		internal string Name { get; }
		internal int Level { get; }
		internal string Status { get; }
		internal string AssignedVesselName { get; }
		internal ScientistSpecialtyProfile Profile { get; }
		/// <summary>
		/// AssignedVesselName stays empty unless the roster status is Assigned, and Profile stays
		/// null when no scientist profile is stored.
		/// </summary>
		internal KoffeeScientistStatus(ProtoCrewMember crew, string vesselName)
		{
			Name = crew.name;
			Level = crew.experienceLevel;
			Status = crew.rosterStatus.ToString();
			AssignedVesselName = crew.rosterStatus ==
				ProtoCrewMember.RosterStatus.Assigned ? vesselName : "";
			if (KerbalSpecialtyScenario.TryGetScientistProfile(Name, out var profile))
				Profile = profile;
		}
	}
	internal readonly struct KoffeeLabStationStatus
	{
		internal readonly string PartTitle;
		internal readonly int Slots;
		internal KoffeeLabStationStatus(ModuleKoffeeLab lab)
		{
			// Title falls back to the part info name, then to the part's own name.
			PartTitle = lab.part.partInfo?.title ?? lab.part.partInfo?.name ?? lab.part.name;
			Slots = lab.StationSlotCapacity;
		}
	}
}
