/*
 * Advances Koffee experiment modules on a loaded vessel once per tick and reports, for each one, a
 * snapshot that includes why it is paused. Tick sorts the experiments, gives lab slots to running
 * ones, works out each pause reason, then either rebases a running experiment's checkpoint or lets
 * Advance grant research credit under electricity, scientist and engineer transactions. Capture
 * runs the same reason evaluation in read-only mode and never advances. Reason combines the
 * execution rules, environment checks and manager selection, while BuildReservations decides which
 * experiment holds which lab slot. Within one Tick, a single StationKoffeeSession is shared by
 * every Advance call and by the final engineer purchase.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeRel.Koffee
{
	/// <summary>
	/// Holds no fields of its own, so all progress lives on the modules' State and in the called
	/// services.
	/// </summary>
	internal static class StationExperimentRuntime
	{
		/// <summary>
		/// Returns an empty list for a null or unloaded vessel, a non-finite time or a natural
		/// object. With capturePresentation false, experiments still advance but the returned list
		/// stays empty.
		/// </summary>
		internal static IReadOnlyList<StationExperimentRuntimeSnapshot> Tick(Vessel vessel, double now, bool? electricalMode = null, bool capturePresentation = true)
		{
			if (vessel == null || !vessel.loaded || !ExperimentContainerState.Finite(now) || StationVesselScope.IsNaturalObject(vessel)) return Array.Empty<StationExperimentRuntimeSnapshot>();
			// Comfort is observed before the EVA check, so an EVA vessel that returns early below
			// has still been observed.
			KomfortRuntime.Observe(vessel,now,electricalMode);
			if (vessel == null || vessel.isEVA && DeadlyScenario.Members(vessel).Length == 0) return Array.Empty<StationExperimentRuntimeSnapshot>();
			// Modules without state sort last because they use double.MaxValue, and ties break on
			// ContainerId. This order decides reservations: if two running experiments share a
			// scientist, the one with the earlier StartUT gets the slot.
			var experiments = Modules<ModuleKoffeeExperiment>(vessel)
				.OrderBy(module => module.State?.StartUT ?? double.MaxValue)
				.ThenBy(module => module.State?.ContainerId ?? Guid.Empty)
				.ToList();
			// With no experiments, manager selection, power policy and electrical demand are still
			// refreshed so they don't keep stale values for this vessel.
			if (experiments.Count == 0)
			{
				ExperimentManagerService.Select(vessel,now,true,out _,false);
				StationPowerPolicy.Observe(vessel,now,electricalMode);
				StationElectricalDemand.Refresh(vessel);
				return Array.Empty<StationExperimentRuntimeSnapshot>();
			}
			var labs = Modules<ModuleKoffeeLab>(vessel).ToList();
			var reservations = BuildReservations(experiments,labs);
			string body = CurrentBody(vessel);
			string situation = CurrentSituation(vessel);
			var equipment = StationExperimentEquipment.Capture(vessel);
			// Every reason is computed from pre-advance state before any experiment moves, so an
			// earlier experiment's progress this tick cannot change a later one's first-pass
			// reason.
			var reasons = new Dictionary<Guid,StationExperimentPauseReason>();
			foreach (var module in experiments)
			{
				var state = module.State; var definition = Definition(module);
				var reservation = state != null && reservations.TryGetValue(state.ContainerId,out var selected) ? selected : (StationExperimentReservation?)null;
				if (state != null) reasons[state.ContainerId] = Reason(module,definition,labs,reservation,vessel,body,situation,equipment:equipment);
			}
			var session = new StationKoffeeSession();
			var manager = ExperimentManagerService.Select(vessel,now,true,out _,false);
			bool electricity = StationPowerPolicy.Observe(vessel,now,electricalMode);
			// power is null when there is no manager part, but Advance returns before touching
			// power in that same case.
			var power = manager?.Part == null ? null : StationStockPower.For(manager.Part.Modules.OfType<ModuleKoffeeExperimentManager>().First(),electricity,now);
			var result = new List<StationExperimentRuntimeSnapshot>(experiments.Count);
			bool progressed = false;
			foreach (var module in experiments)
			{
				var definition = Definition(module);
				var state = module.State;
				var reservation = state != null && reservations.TryGetValue(state.ContainerId,out var selected) ? selected : (StationExperimentReservation?)null;
				// A module without state falls back to NoManager.
				var reason = state != null && reasons.TryGetValue(state.ContainerId,out var evaluated) ? evaluated : StationExperimentPauseReason.NoManager;
				if (state?.Status == ExperimentContainerStatus.Running && definition != null)
				{
					var advanceReason = StationExperimentPauseReason.None;
					bool rebased = module.CheckpointRebasePending;
					// When work is already complete, the continuity observers are not called at
					// all.
					bool equipmentContinuous = state.WorkComplete() || StationEquipmentContinuity.Observe(state,definition,vessel,module.part,equipment);
					bool surfaceContinuous = state.WorkComplete() || StationSurfaceContinuity.Observe(state,vessel);
					// A pending rebase or a broken surface or equipment continuity resets the
					// checkpoint instead of advancing, so the interval since the last checkpoint
					// earns no credit.
					if (!state.WorkComplete() && (module.CheckpointRebasePending || !surfaceContinuous || !equipmentContinuous))
					{
						module.RebaseCheckpoint(now,body,situation);
						rebased = true;
					}
					else if (!state.WorkComplete()) advanceReason = Advance(module,definition,reason,reservation,vessel,now,body,situation,session,manager,power);
					// On the rebase path advanceReason stays None, which clears the electricity
					// flag.
					module.ElectricityBlocked = advanceReason == StationExperimentPauseReason.NoElectricity;
					if (module.State?.WorkComplete() == true) module.TryFinalize(definition,now,out _);
					// Reason is evaluated again after advancing and finalizing. An environmental
					// or assignment reason takes priority, and the advance reason such as
					// TeamNeedsKoffee is used only when nothing else blocks.
					reason = Reason(module,definition,labs,reservation,vessel,body,situation,equipment:equipment);
					if (reason == StationExperimentPauseReason.None && advanceReason != StationExperimentPauseReason.None) reason = advanceReason;
					// A rebase with no blocking reason sends no notification, while any non-None
					// reason is still reported.
					if (!rebased || reason != StationExperimentPauseReason.None) StationExperimentNotifications.Observe(module.State,vessel.vesselName,reason);
				}
				// Compares the AccumulatedUT of the module's current state with that of the state
				// reference read at the start of this iteration.
				progressed |= module.State != null && state != null && module.State.AccumulatedUT > state.AccumulatedUT;
				// Only a running, checkpoint-verified, unfinished experiment whose sole block, if
				// any, is NoElectricity counts as ready for electrical work.
				module.ElectricalWorkReady = module.State?.Status == ExperimentContainerStatus.Running && module.State.CheckpointVerified && !module.State.WorkComplete() && (reason == StationExperimentPauseReason.None || reason == StationExperimentPauseReason.NoElectricity);
				// The busy set leaves out this module, so its own assigned scientist can still
				// appear among its candidates.
				if (capturePresentation) result.Add(new StationExperimentRuntimeSnapshot(module,definition,reason,reservation,body,situation,Scientists(vessel,labs,definition,AssignedScientists(experiments,module)),AssignedLaboratory(state)));
			}
			// An optional engineer coffee is bought only when this tick made progress, electricity
			// is on, some ready experiment has a positive consumer rate, and the contribution is
			// judged useful.
			if (progressed && electricity && manager?.Part != null && experiments.Any(experiment => experiment.ElectricalWorkReady && Definition(experiment) != null && StationStockPower.Consumers(manager.Part.Modules.OfType<ModuleKoffeeExperimentManager>().First(), experiment, Definition(experiment), AssignedLaboratory(experiment.State)?.part).Values.Any(rate => rate > 0d)) && EngineeringContribution.OptionalUseful(vessel,manager.EngineerName,now))
			{
				if (EngineeringContribution.CoffeeAt(vessel,manager.EngineerName,now) || EngineeringContribution.MayBuyOptional(vessel,manager.Part,now))
				{
					var engineer = vessel.GetVesselCrew().First(c=>c.name==manager.EngineerName);
					// The transaction is disposed at the end of the block and is committed only
					// when Ensure succeeds.
					using var transaction = session.Begin(engineer,manager.Part);
					if (transaction.Ensure(now)) transaction.Commit();
				}
			}
			// Demand is refreshed after every ElectricalWorkReady flag has been updated for this
			// tick.
			StationElectricalDemand.Refresh(vessel);
			return result;
		}

		/// <summary>
		/// A read-only view: target limits the result to that one module, and includeCandidates
		/// false skips the scientist candidate list. Reason runs with readOnly true, so it uses
		/// captured renewal windows and reports NoElectricity from the flag left by the last Tick.
		/// </summary>
		internal static IReadOnlyList<StationExperimentRuntimeSnapshot> Capture(Vessel vessel, ModuleKoffeeExperiment target = null, bool includeCandidates = true)
		{
			if (vessel == null || !vessel.loaded) return Array.Empty<StationExperimentRuntimeSnapshot>();
			var experiments = Modules<ModuleKoffeeExperiment>(vessel)
				.OrderBy(module => module.State?.StartUT ?? double.MaxValue)
				.ThenBy(module => module.State?.ContainerId ?? Guid.Empty)
				.ToList();
			if (experiments.Count == 0) return Array.Empty<StationExperimentRuntimeSnapshot>();
			var labs = Modules<ModuleKoffeeLab>(vessel).ToList();
			var reservations = BuildReservations(experiments,labs);
			string body = CurrentBody(vessel);
			string situation = CurrentSituation(vessel);
			var equipment = StationExperimentEquipment.Capture(vessel);
			return experiments.Where(module => target == null || ReferenceEquals(module,target)).Select(module =>
			{
				var definition = Definition(module);
				var reservation = module.State != null && reservations.TryGetValue(module.State.ContainerId,out var selected) ? selected : (StationExperimentReservation?)null;
				return new StationExperimentRuntimeSnapshot(module,definition,Reason(module,definition,labs,reservation,vessel,body,situation,true,equipment),reservation,body,situation,includeCandidates ? Scientists(vessel,labs,definition,AssignedScientists(experiments,module)) : Array.Empty<StationScientistCandidate>(),AssignedLaboratory(module.State));
			}).ToArray();
		}

		/// <summary>
		/// Returns the reason the experiment did not fully advance, or None. Credit, electricity
		/// and crew transactions are committed only after ApplyResearchCheckpoint accepts the
		/// checkpoint.
		/// </summary>
		private static StationExperimentPauseReason Advance(ModuleKoffeeExperiment module,StationExperimentDefinition definition,StationExperimentPauseReason reason,StationExperimentReservation? reservation,Vessel vessel,double now,string body,string situation,StationKoffeeSession session,ExperimentManagerContext manager,StationStockPower power)
		{
			var state = module.State;
			// A blocked experiment, or one with no manager part, still gets a checkpoint, with
			// empty credit, team not ready and its existing level kept.
			if (reason != StationExperimentPauseReason.None || manager?.Part == null)
			{
				module.ApplyResearchCheckpoint(now,default,false,body,situation,state.CheckpointLevel); return reason;
			}
			// Before the first checkpoint, start equals now, so the span is empty.
			double start = state.LastCheckpointUT ?? now;
			// Any break in comfort continuity, an unverified checkpoint, a manager valid only
			// after start, or a change of body or situation since the checkpoint restarts
			// segmentation. In that case the span earns no credit and level segments are requested
			// from now.
			bool restartSegmentation = !KomfortRuntime.Continuous(vessel,start,now) || !state.CheckpointVerified || manager.ValidSince > start || state.CheckpointBody != body || state.CheckpointSituation != situation;
			var scientist = reservation.Value.Laboratory.part.protoModuleCrew.First(c=>c.name==state.AssignedKerbalName);
			KerbalSpecialtyScenario.ObserveScientistLevelAtCheckpoint(scientist);
			// Credit needs a matching research context: a profile exists, the state's category
			// equals the definition's, the stored affinity equals the profile's current score, and
			// level segments are available.
			if (!KerbalSpecialtyScenario.TryGetScientistProfile(scientist.name,out var profile) || state.ResearchCategory is not {} scientificCategory || scientificCategory != definition.ScienceCategory || profile.Score(state.ResearchCategory.Value) != state.ResearchAffinity || !KerbalSpecialtyScenario.TryGetScientistLevelSegments(scientist.name,restartSegmentation ? now : start,now,out var levels))
			{
				module.ApplyResearchCheckpoint(now,default,false,body,situation,state.CheckpointLevel); return StationExperimentPauseReason.ResearchContextUnverified;
			}
			// All three transactions are disposed on every return path, so any of them left
			// uncommitted by an early return is not applied.
			using var electricity = power.Begin(module,definition,reservation.Value.Laboratory.part);
			using var scientistTransaction = session.Begin(scientist,module.part);
			using var engineerTransaction = session.Begin(vessel.GetVesselCrew().First(c=>c.name==manager.EngineerName),manager.Part);
			StationResearchCredit credit;
			// The callback credits each sub-interval with team coverage, rated by the Koffee rate
			// times the comfort integral. Sub-intervals are split at comfort boundaries, and once
			// electricity is blocked they get no coverage.
			credit = restartSegmentation ? default : StationResearchInterval.ProcessWeighted(state.ResearchPointsRequired,state.AccumulatedResearchPoints,state.ResearchAffinity,levels,(from,to,remaining)=>
			{
				if (electricity.Blocked) return default;
				double work=0;
				var team=engineerTransaction.TeamCoverage(scientistTransaction,from,to,remaining,electricity.Authorize,(a,b)=>KoffeeResearchRates.At(a)*KomfortRuntime.Integral(vessel,a,b),(a,b)=>{work+=b-a;});
				return new StationResearchCoverage(team,work);
			},ut=>KomfortRuntime.NextBoundary(vessel,ut));
			// The team counts as ready without a new purchase when electricity controls the work
			// or the credit completes. Otherwise EnsureTeam is tried only for a restarted or fully
			// covered span.
			bool teamReady = electricity.ControlsWork || credit.Complete || ((restartSegmentation || credit.FullyCovered) && engineerTransaction.EnsureTeam(scientistTransaction,now));
			// A rejected checkpoint returns None without committing electricity or either crew
			// transaction.
			if (!module.ApplyResearchCheckpoint(now,credit,teamReady,body,situation,scientist.experienceLevel)) return StationExperimentPauseReason.None;
			electricity.Commit();
			// The responsible manager and engineer are recorded only when research points were
			// actually earned.
			if (credit.Points > 0)
			{
				module.responsibleManagerId = manager.Id;
				module.responsibleEngineer = manager.EngineerName;
			}
			// Crew transactions commit when some seconds were covered, or when the team was made
			// ready while electricity does not control the work.
			if (credit.CoveredSeconds > 0 || (teamReady && !electricity.ControlsWork))
			{
				scientistTransaction.Commit();
				engineerTransaction.Commit();
			}
			if (electricity.Blocked) return StationExperimentPauseReason.NoElectricity;
			// A run that is not blocked but lacks full coffee coverage is reported as
			// TeamNeedsKoffee, even though partial credit may already have been applied.
			return teamReady && (restartSegmentation || credit.FullyCovered) ? StationExperimentPauseReason.None : StationExperimentPauseReason.TeamNeedsKoffee;
		}

		/// <summary>
		/// A null kerbal is never valid.
		/// </summary>
		internal static bool ValidScientist(ProtoCrewMember kerbal,StationExperimentDefinition definition) => kerbal != null && StationPersonnelRules.Valid(kerbal.name,kerbal.trait,kerbal.experienceLevel,definition.Personnel.Trait,definition.Personnel.MinimumLevel);
		internal static string CurrentBody(Vessel vessel) => vessel?.mainBody?.bodyName ?? "";
		internal static string CurrentSituation(Vessel vessel)
		{
			// Any exception from the situation lookup gives an empty string, which then matches no
			// allowed situation.
			try {return ScienceUtil.GetExperimentSituation(vessel).ToString();} catch {return "";}
		}
		/// <summary>
		/// Filters six situations, in a fixed order, by the experiment's situation mask and the
		/// container's surface rule. An unknown experiment gives mask 0.
		/// </summary>
		internal static IReadOnlyList<string> ValidSituations(string experimentId, object container = null)
		{
			if(string.IsNullOrWhiteSpace(experimentId)) return Array.Empty<string>();
			var experiment = ResearchAndDevelopment.GetExperiment(experimentId);
			uint mask = (uint)(experiment?.situationMask ?? 0);
			return new[]{"SrfLanded","SrfSplashed","FlyingLow","FlyingHigh","InSpaceLow","InSpaceHigh"}
				.Where(value=>StationSituationRules.Allowed(mask,value) && StationExperimentEnvironment.SurfaceAllowed(container,value)).ToArray();
		}
		/// <summary>
		/// Checks run in a fixed order: incompatible state, environment for Available containers,
		/// manual pause, execution rules, environment again, and finally the manager reason. The
		/// first non-None result wins.
		/// </summary>
		private static StationExperimentPauseReason Reason(ModuleKoffeeExperiment module,StationExperimentDefinition definition,IReadOnlyList<ModuleKoffeeLab> labs,StationExperimentReservation? reservation,Vessel vessel,string body,string situation,bool readOnly=false,StationEquipmentSnapshot equipment=null)
		{
			if (module.HasIncompatibleState || module.State == null || definition == null ||
				(module.State.Status != ExperimentContainerStatus.Available && module.State.ResearchCategory != definition.ScienceCategory))
				return StationExperimentPauseReason.IncompatibleState;
			var state = module.State;
			if (state.Status == ExperimentContainerStatus.Available)
			{
				var environmentReason = StationExperimentEnvironment.Evaluate(definition,state,vessel,situation,module.part,equipment);
				if (environmentReason != StationExperimentPauseReason.None) return environmentReason;
			}
			if (state.Status == ExperimentContainerStatus.Running && module.manuallyPaused && !state.WorkComplete())
				return StationExperimentPauseReason.ManuallyPaused;
			var kerbal = Crew(vessel).FirstOrDefault(c=>string.Equals(c.name,state.AssignedKerbalName,StringComparison.Ordinal));
			var laboratory = AssignedLaboratory(state);
			bool laboratoryInVessel = laboratory != null && ReferenceEquals(laboratory.part.vessel,vessel);
			bool capabilitySupported = laboratory != null && laboratory.Supports(definition.LabCapability);
			bool presentInLaboratory = laboratory != null && laboratory.part.protoModuleCrew.Any(c=>c!=null && string.Equals(c.name,state.AssignedKerbalName,StringComparison.Ordinal));
			var science = ResearchAndDevelopment.GetExperiment(definition.Id);
			// The scientist counts as Kaffeinated or renewable when a Kaffeinated window covers the
			// last checkpoint or overlaps the span up to now, or when the part's koffee sources meet
			// the activation cost. LastCheckpointUT is null before the first checkpoint, and in that case now is
			// used.
			bool kaffeinatedOrRenewable = kerbal != null && ((readOnly ? EngineeringRenewalCoordinator.CaptureWindows(kerbal) : EngineeringRenewalCoordinator.Windows(kerbal)).Any(window=>{double ut=state.LastCheckpointUT ?? Planetarium.GetUniversalTime(); return window.Contains(ut) || (window.StartUT<Planetarium.GetUniversalTime() && window.EndUT>(state.LastCheckpointUT ?? Planetarium.GetUniversalTime()));})
				|| KoffeeSources.Available(module.part)>=KoffeeSettingsLoader.Current.ActivationCost);
			// PrimaryReason receives every assignment, lab, coffee, reservation, body and
			// situation fact at once and picks the single reason to report.
			var reason = StationExecutionRules.PrimaryReason(true,state.Status,state.WorkComplete(),state.HasAssignment,kerbal!=null,kerbal!=null && ValidScientist(kerbal,definition),
				state.HasSlotBinding,laboratory!=null,laboratoryInVessel,capabilitySupported,presentInLaboratory,kaffeinatedOrRenewable,
				reservation.HasValue,definition.AllowsBody(body),science!=null && StationSituationRules.Allowed(science.situationMask,situation));
			if (reason != StationExperimentPauseReason.None) return reason;
			var environment = StationExperimentEnvironment.Evaluate(definition,state,vessel,situation,module.part,equipment);
			if (environment != StationExperimentPauseReason.None) return environment;
			// If all earlier checks pass, the manager selection's reason is the result, and it is
			// None when a manager is usable.
			var summary = ExperimentManagerService.Select(vessel,Planetarium.GetUniversalTime(),false,out var managerReason,readOnly);
			// In read-only mode a NoElectricity flag set by the last Tick is reported, provided
			// the power policy applies to this vessel.
			if (managerReason==StationExperimentPauseReason.None && readOnly && module.ElectricityBlocked && StationPowerPolicy.Applies(vessel))
				return StationExperimentPauseReason.NoElectricity;
			return managerReason;
		}
		/// <summary>
		/// Maps container ids to lab slots for running, unfinished, slot-bound experiments. Each
		/// scientist name gets at most one reservation, taken by the first experiment in the given
		/// order.
		/// </summary>
		private static Dictionary<Guid,StationExperimentReservation> BuildReservations(IEnumerable<ModuleKoffeeExperiment> experiments,IEnumerable<ModuleKoffeeLab> labs)
		{
			var laboratories = labs.ToArray();
			// Each lab offers its slot capacity and every StationLabCapability value it supports.
			var sources = laboratories.Select(lab=>new StationSlotSource(lab.part.persistentId,lab.StationSlotCapacity,Enum.GetValues(typeof(StationLabCapability)).Cast<StationLabCapability>().Where(lab.Supports))).ToArray();
			var requests = new List<StationSlotRequest>();
			foreach(var experiment in experiments)
			{
				var state = experiment.State; var definition = Definition(experiment);
				if(state!=null && definition!=null && state.Status==ExperimentContainerStatus.Running && !state.WorkComplete() && state.HasSlotBinding)
					requests.Add(new StationSlotRequest(state.ContainerId,definition.LabCapability,state.AssignedLaboratoryPersistentId,state.AssignedLaboratorySlot));
			}
			var allocation = StationSlotAllocator.Allocate(requests,sources);
			var reservations = new Dictionary<Guid,StationExperimentReservation>();
			var occupied = new HashSet<string>(StringComparer.Ordinal);
			foreach(var experiment in experiments)
			{
				var state=experiment.State;
				// occupied.Add runs only for allocated containers, so an unallocated experiment
				// does not use up its scientist's name.
				if(state==null || !allocation.TryGetValue(state.ContainerId,out var selected) || !occupied.Add(state.AssignedKerbalName)) continue;
				var lab = laboratories.FirstOrDefault(candidate=>candidate.part.persistentId==selected.LaboratoryId);
				// A slot whose lab id matches no listed lab gives no reservation.
				if(lab!=null) reservations[state.ContainerId]=new StationExperimentReservation(lab,selected.Slot);
			}
			return reservations;
		}
		private static StationExperimentDefinition Definition(ModuleKoffeeExperiment module) => StationExperimentCatalogLoader.Current.TryGet(module.experimentID,out var value)?value:null;
		internal static bool ScientistAssignedElsewhere(ModuleKoffeeExperiment requester,string name)
			=> AssignedScientists(Modules<ModuleKoffeeExperiment>(requester.vessel),requester).Contains(name);
		/// <summary>
		/// Counts a scientist as busy on another module when that module is Available with an
		/// assignment, or Running and either unfinished or lacking a catalog definition.
		/// </summary>
		private static HashSet<string> AssignedScientists(IEnumerable<ModuleKoffeeExperiment> experiments,ModuleKoffeeExperiment requester)
			=> new HashSet<string>(experiments.Where(module=>!ReferenceEquals(module,requester) && module.State?.HasAssignment==true && (module.State.Status == ExperimentContainerStatus.Available || (module.State.Status == ExperimentContainerStatus.Running && (Definition(module) == null || !module.State.WorkComplete())))).Select(module=>module.State.AssignedKerbalName),StringComparer.Ordinal);
		private static IReadOnlyList<StationScientistCandidate> Scientists(Vessel vessel,IEnumerable<ModuleKoffeeLab> labs,StationExperimentDefinition definition,ISet<string> busyScientists)
		{
			if(definition==null) return Array.Empty<StationScientistCandidate>();
			// Skips dead parts, labs with persistentId 0 and labs without the needed capability.
			// Results sort by name, then seat persistentId, so the order is the same on every
			// call.
			return labs.Where(l=>l.part!=null && l.part.State!=PartStates.DEAD && l.part.persistentId!=0 && l.Supports(definition.LabCapability)).SelectMany(l=>l.part.protoModuleCrew.Where(c=>c!=null && !busyScientists.Contains(c.name) && ValidScientist(c,definition)).Select(c=>new StationScientistCandidate(c,l)))
				.OrderBy(c=>c.Scientist.name,StringComparer.Ordinal).ThenBy(c=>c.Seat.persistentId).ToArray();
		}
		private static ModuleKoffeeLab AssignedLaboratory(ExperimentContainerState state)
		{
			if(state==null || !state.HasAssignedLaboratory) return null;
			// Searches every loaded vessel, so the lab found may sit on another vessel, and Reason
			// checks laboratoryInVessel separately.
			return FlightGlobals.Vessels.Where(v=>v!=null && v.loaded).SelectMany(Modules<ModuleKoffeeLab>).FirstOrDefault(lab=>lab.part.persistentId==state.AssignedLaboratoryPersistentId);
		}
		private static IEnumerable<ProtoCrewMember> Crew(Vessel vessel) => vessel.GetVesselCrew().Where(kerbal=>kerbal!=null);
		/// <summary>
		/// Dead parts are excluded, so modules on destroyed parts neither tick nor appear in
		/// snapshots.
		/// </summary>
		private static IEnumerable<T> Modules<T>(Vessel vessel) where T:PartModule => vessel.parts.Where(part=>part!=null && part.State!=PartStates.DEAD).SelectMany(part=>part.Modules.OfType<T>());
	}
}
