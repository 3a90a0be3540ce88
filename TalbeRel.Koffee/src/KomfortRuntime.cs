/*
 * Tracks a comfort factor for each crewed vessel by turning its parts, crew and service modules
 * into a sample, then replaying elapsed time as a history of constant-factor ranges. Observe
 * drives this. It rebuilds a vessel's observation whenever the sample identity or the vessel
 * context changes. It then walks from the last observed time to now in steps cut at settings,
 * environment, service-life, maintenance, power and home-link boundaries, and feeds each step to
 * the environment scenario, stock power, wear, life and repair code. ProjectedFactor, At,
 * Integral, Continuous and NextBoundary read that shared history, while ReadStatus and
 * ReadEditorStatus report a value for display. All state sits in one static dictionary keyed by
 * vessel id and tied to the current game object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommNet;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class KomfortRuntime
    {
        /// <summary>
        /// One observation per vessel id; Clear empties it whenever the stored game no longer
        /// matches the current one.
        /// </summary>
        static readonly Dictionary<Guid, Observation> observations = new Dictionary<Guid, Observation>();
        /// <summary>
        /// Game whose observations the dictionary holds; it is compared by reference with the
        /// current game before any history is trusted.
        /// </summary>
        static Game game;
        internal static KomfortGameParameters Settings => HighLogic.CurrentGame?.Parameters
            .CustomParams<KomfortGameParameters>();
        /// <summary>
        /// Without game parameters the fallback options are disabled, so outside a game every
        /// caller sees the feature as off.
        /// </summary>
        internal static KomfortOptions OptionsAt(double ut) => Settings?.At(ut) ?? new KomfortOptions(false,
            3, true);
        /// <summary>
        /// Earliest time after ut at which either the comfort settings or the environment scenario
        /// can change, or infinity when neither has a boundary. Observe, Integral and Continuous
        /// split time here so that each piece runs under one set of options.
        /// </summary>
        internal static double SettingsBoundary(double ut) => Math.Min(Settings?.NextBoundary(ut)
            ?? double.PositiveInfinity, DeadlyScenario.Boundary(ut));
        /// <summary>
        /// Detaches every network handler before dropping the observations, then records the
        /// current game so later calls see the dictionary as up to date, and resets the thermal and
        /// heat helpers.
        /// </summary>
        internal static void Clear()
        {
            foreach (Observation observation in observations.Values)
            {
                Unsubscribe(observation);
            }
            observations.Clear();
            game = HighLogic.CurrentGame;
            KomfortThermalDiagnostics.Clear();
            KomfortSystemHeat.Clear();
        }
        static void Unsubscribe(Observation observation)
        {
            // Only observations created on an exact CommNetVessel carry a connection and a
            // handler, so other observations have nothing to detach.
            if (observation.Connection != null && observation.Network != null)
            {
                observation.Connection.OnNetworkUpdate -= observation.Network;
            }
        }
        /// <summary>
        /// Forgets the vessel's observation and its history, so the next Observe starts a fresh
        /// observation at that time.
        /// </summary>
        internal static void Invalidate(Vessel vessel)
        {
            if (observations.TryGetValue(vessel.id, out Observation observation))
            {
                Unsubscribe(observation);
            }
            observations.Remove(vessel.id);
        }
        /// <summary>
        /// Appends the vessel's current home-link state at ut; Observe cuts ranges at that time and
        /// HomeAt reads it. Vessels with no observation are ignored.
        /// </summary>
        internal static void HomeRuleChanged(Vessel vessel, double ut)
        {
            if (observations.TryGetValue(vessel.id, out Observation observation))
            {
                observation.HomeChanges.Add(new KeyValuePair<double, bool>(ut, Home(vessel)));
            }
        }
        /// <summary>
        /// True only when CommNet is enabled and the connection's runtime type is exactly
        /// CommNetVessel and reports a link home; with CommNet off the result is always false.
        /// </summary>
        static bool Home(Vessel vessel) => (HighLogic.CurrentGame?.Parameters.Difficulty.EnableCommNet ?? false)
            && vessel.Connection?.GetType() == typeof(CommNetVessel)
            && vessel.Connection.IsConnectedHome;
        /// <summary>
        /// Builds the vessel's sample as it is now, from live parts when loaded or from snapshot
        /// data when not. The identity string folds per-part crew, maintenance states, the
        /// environment identity, seats, labs and each equipment entry into one text, so Observe and
        /// ReadStatus detect any change by comparing strings.
        /// </summary>
        static Sample Capture(Vessel vessel, bool initializeMaintenance = false)
        {
            // An environment is attached when the scenario already tracks the vessel or is enabled
            // at the current time; otherwise Environment stays null and Record skips the
            // environment step.
            Sample sample = new Sample { Home = Home(vessel),
                Environment = DeadlyScenario.Tracking(vessel.id)
                    || DeadlyScenario.OptionsAt(Planetarium.GetUniversalTime()).Enabled
                        ? new DeadlyEnvironment(vessel) : null,
                Maintenance = KomfortMaintenance.Capture(vessel, initializeMaintenance) };
            List<string> identity = new List<string>();
            if (vessel.loaded)
            {
                // Dead parts are skipped and duplicates counted once; each part adds an entry such
                // as 42:A,B for persistent id 42 holding crew A and B.
                foreach (Part part in vessel.parts.Where(p => p != null
                    && p.State != PartStates.DEAD).Distinct())
                {
                    AddSeats(sample, part, part.CrewCapacity);
                    sample.Crew += part.protoModuleCrew?.Count ?? 0;
                    identity.Add(part.persistentId + ":" + string.Join(",",
                        (part.protoModuleCrew ?? new List<ProtoCrewMember>())
                            .Select(c => c.name)));
                    AddServices(sample, part);
                }
            }
            else if (vessel.protoVessel?.protoPartSnapshots != null)
            {
                foreach (ProtoPartSnapshot part in vessel.protoVessel.protoPartSnapshots.Distinct())
                {
                    // Without a prefab the part adds no seats or services, but its crew and
                    // identity entry are still counted.
                    Part prefab = part.partPrefab ?? part.partInfo?.partPrefab;
                    if (prefab != null)
                    {
                        AddSeats(sample, prefab, SnapshotCapacity(part, prefab));
                    }

                    sample.Crew += part.protoModuleCrew?.Count ?? 0;
                    identity.Add(part.persistentId + ":" + string.Join(",",
                        (part.protoModuleCrew ?? new List<ProtoCrewMember>()).Select(c => c.name)));
                    // Prefab service modules and snapshot nodes are paired by position: the i-th
                    // service module reads the i-th saved node, and a module with no node falls
                    // back to its prefab defaults.
                    ModuleKomfortService[] services = prefab != null
                        ? prefab.Modules.OfType<ModuleKomfortService>().ToArray()
                        : new ModuleKomfortService[0];
                    ProtoPartModuleSnapshot[] values = part.modules.Where(m
                        => m.moduleName == "ModuleKomfortService").ToArray();
                    for (int i = 0; i < services.Length; i++)
                    {
                        ModuleKomfortService module = services[i];
                        // The saved flag is used when it parses; a missing or unparsable value
                        // takes the prefab's serviceEnabled.
                        bool enabled = i < values.Length && bool.TryParse(
                            values[i].moduleValues.GetValue("serviceEnabled"), out bool flag)
                                ? flag : module.serviceEnabled;
                        ConfigNode lifeValues = i < values.Length ? values[i].moduleValues : null;
                        // The callback writes remaining life back into the snapshot in invariant
                        // round-trip form. When the snapshot had no node for the module, it
                        // creates and adds one first so that the value persists.
                        KomfortServiceLife life = KomfortServiceLife.Capture(module, lifeValues, value =>
                        {
                            if (lifeValues == null)
                            {
                                ProtoPartModuleSnapshot snapshot = new ProtoPartModuleSnapshot(module);
                                part.modules.Add(snapshot);
                                lifeValues = snapshot.moduleValues;
                            }
                            lifeValues.SetValue("lifeRemainingSeconds",
                                value.ToString("R", CultureInfo.InvariantCulture), true);
                        });
                        // Disabled or invalid modules add no equipment. Capacity drops to zero
                        // once life is spent and is scaled by the maintenance unit matched on part
                        // id and module index. Snapshot equipment leaves Part, heat rate and
                        // thermal readiness unset.
                        if (enabled && module.Valid)
                        {
                            sample.Equipment.Add(new Equipment
                            {
                                Id = part.persistentId,
                                Life = life,
                                Service = module.service,
                                Capacity = module.capacity
                                    * (life?.Remaining <= 0 ? 0 : 1)
                                    * (sample.Maintenance.FirstOrDefault(u => u.PartId
                                        == part.persistentId && u.Index == i)?.CapacityFactor ?? 1),
                                Maintenance = sample.Maintenance.FirstOrDefault(u => u.PartId
                                    == part.persistentId && u.Index == i),
                                Rate = life != null && life.Remaining <= 0 ? 0 : module.electricChargePerSecond
                            });
                        }
                    }
                }
            }

            // Maintenance progress, pause state and engineer are part of the identity, so starting
            // or pausing work alters the identity and forces a new observation.
            identity.AddRange(sample.Maintenance.Select(u => "M:" + u.PartId + ":"
                + u.Index + ":" + u.State?.InProgress + ":" + u.State?.Paused + ":"
                + u.State?.Engineer));
            identity.Add("O2:" + sample.Environment?.Identity);
            // Entries are sorted so part order cannot change the identity; seats, labs and the
            // sorted equipment signatures follow after slashes.
            sample.Identity = string.Join(";", identity.OrderBy(s => s))
                + "/" + sample.Seats + "/" + sample.Labs
                + "/" + string.Join(";", sample.Equipment.Select(e => e.Id + ":" + e.Service + ":"
                    + e.Capacity + ":" + e.Rate).OrderBy(s => s));
            return sample;
        }

        /// <summary>
        /// Sums one service's capacity on a loaded vessel and reports whether the crew exceeds it;
        /// a null or unloaded vessel, or an empty crew, gives false. With crew 3 and capacity 2 the
        /// result is true, and the 1e-9 margin keeps equal values from tripping it through
        /// rounding.
        /// </summary>
        internal static bool ServiceOverCapacity(Vessel vessel, string service)
        {
            if (vessel == null || !vessel.loaded)
            {
                return false;
            }
            Sample sample = Capture(vessel);
            double capacity = sample.Equipment.Where(e => e.Service == service).Sum(e => e.Capacity);
            return sample.Crew > 0 && sample.Crew > capacity + 1e-9;
        }
        /// <summary>
        /// Editor comfort value for a part list and an expected crew. A null crew means unknown and
        /// returns the default status, and zero crew is not applicable. Every service counts as
        /// fully powered and no maintenance units exist, so each unit keeps its base capacity.
        /// </summary>
        internal static KomfortStatus ReadEditorStatus(IReadOnlyList<Part> parts, int? crew)
        {
            if (HighLogic.CurrentGame == null)
            {
                return default(KomfortStatus);
            }

            KomfortOptions options = OptionsAt(Planetarium.GetUniversalTime());
            if (!options.Enabled)
            {
                return new KomfortStatus(KomfortAvailability.Disabled, null, null);
            }
            if (crew == null)
            {
                return default(KomfortStatus);
            }
            if (crew.Value == 0)
            {
                return new KomfortStatus(KomfortAvailability.NotApplicable, null, null);
            }

            Sample sample = new Sample { Crew = crew.Value, Home = EditorHomeAssumption(parts) };
            foreach (Part part in parts.Where(p => p != null
                && p.State != PartStates.DEAD).Distinct())
            {
                AddSeats(sample, part, part.CrewCapacity);
                AddServices(sample, part);
            }

            return new KomfortStatus(KomfortAvailability.Current,
                Value(sample, options, _ => 1), null);
        }

        /// <summary>
        /// Assumes a home link when CommNet is on and any living part carries a direct or relay
        /// antenna with finite, positive power.
        /// </summary>
        internal static bool EditorHomeAssumption(IReadOnlyList<Part> parts)
            => (HighLogic.CurrentGame?.Parameters.Difficulty.EnableCommNet ?? false)
                && parts.Where(p => p != null && p.State != PartStates.DEAD)
                    .SelectMany(p => p.Modules.OfType<ModuleDataTransmitter>())
                    .Any(a => (a.antennaType == AntennaType.DIRECT
                        || a.antennaType == AntennaType.RELAY)
                        && ExperimentContainerState.Finite(a.antennaPower) && a.antennaPower > 0);
        /// <summary>
        /// Counts a part's capacity as lab or living space. An ineligible habitat marker excludes
        /// the part, and a lab marker or a lab module makes it lab space. Otherwise it counts as
        /// seats only with a marker or an INTERNAL node in its config, so a part with neither adds
        /// nothing.
        /// </summary>
        static void AddSeats(Sample sample, Part part, int capacity)
        {
            if (capacity <= 0)
            {
                return;
            }

            // Falls back to the prefab's marker when the part itself carries none.
            ModuleKomfortHabitat marker = part.Modules.OfType<ModuleKomfortHabitat>().FirstOrDefault()
                ?? part.partInfo?.partPrefab?.Modules.OfType<ModuleKomfortHabitat>().FirstOrDefault();
            if (marker != null && !marker.eligible)
            {
                return;
            }

            if (marker != null && marker.laboratory
                || part.Modules.OfType<ModuleKoffeeLab>().Any()
                || part.Modules.OfType<ModuleScienceLab>().Any())
            {
                sample.Labs += capacity;
            }
            else if (marker != null || part.partInfo?.partConfig?.GetNode("INTERNAL") != null)
            {
                sample.Seats += capacity;
            }
        }

        /// <summary>
        /// Crew capacity of an unloaded part. Deployable habitats read the saved Deployed flag of
        /// the named module: true gives deployedCapacity and false gives retractedCapacity, both
        /// floored at zero, while a missing or unparsable flag gives zero.
        /// </summary>
        static int SnapshotCapacity(ProtoPartSnapshot snapshot, Part prefab)
        {
            ModuleKomfortHabitat marker = prefab.Modules.OfType<ModuleKomfortHabitat>().FirstOrDefault();
            if (string.IsNullOrEmpty(marker?.deploymentModule))
            {
                return prefab.CrewCapacity;
            }

            ProtoPartModuleSnapshot module = snapshot.modules
                .FirstOrDefault(m => m.moduleName == marker.deploymentModule);
            return !bool.TryParse(module?.moduleValues.GetValue("Deployed"), out bool deployed)
                ? 0 : Math.Max(0, deployed ? marker.deployedCapacity : marker.retractedCapacity);
        }

        /// <summary>
        /// Adds one equipment entry for each valid, enabled service module of a live part, and
        /// matches its maintenance unit by the module object itself.
        /// </summary>
        static void AddServices(Sample sample, Part part)
        {
            for (int i = 0; i < part.Modules.Count; i++)
            {
                if (!(part.Modules[i] is ModuleKomfortService module) || !module.Valid
                    || !module.serviceEnabled)
                {
                    continue;
                }
                KomfortMaintenance.Unit unit = null;
                foreach (KomfortMaintenance.Unit candidate in sample.Maintenance)
                {
                    if (ReferenceEquals(candidate.Definition, module))
                    {
                        unit = candidate;
                        break;
                    }
                }
                // Life is read from the module alone, without snapshot values or a write-back
                // callback.
                KomfortServiceLife life = KomfortServiceLife.Capture(module, null, null);
                sample.Equipment.Add(new Equipment
                {
                    Part = part,
                    Id = part.persistentId,
                    Life = life,
                    HeatKilowattsPerKerbal = module.heatKilowattsPerKerbal,
                    ThermalReady = KomfortThermal.Readiness(part) == "ready",
                    Service = module.service,
                    Capacity = module.capacity
                        * (unit?.CapacityFactor ?? 1)
                        * (life?.Remaining <= 0 ? 0 : 1),
                    Maintenance = unit,
                    Rate = life != null && life.Remaining <= 0 ? 0 : module.electricChargePerSecond
                });
            }
        }

        /// <summary>
        /// Electric charge per second drawn by the part's live services; modules with no remaining
        /// life add nothing. The total is reported only when the feature is on and the part is in
        /// the editor or crewed, and hasCrew overrides the vessel's crew count.
        /// </summary>
        internal static double ServiceRate(Part part, bool editor = false, bool? hasCrew = null)
        {
            double total = 0;
            for (int i = 0; i < part.Modules.Count; i++)
            {
                if (part.Modules[i] is ModuleKomfortService module && module.Valid
                    && module.serviceEnabled && KomfortServiceLife.RemainingFor(module, null) > 0)
                {
                    total += module.electricChargePerSecond;
                }
            }

            return total != 0 && OptionsAt(Planetarium.GetUniversalTime()).Enabled
                && (editor || (hasCrew ?? part.vessel?.GetVesselCrew().Count != 0)) ? total : 0;
        }

        internal static double CurrentFactor(Vessel vessel)
            => ProjectedFactor(vessel, Planetarium.GetUniversalTime());

        /// <summary>
        /// Comfort factor the vessel would have at ut. A matching observation is tried in order:
        /// the history range covering ut, then a forecast fraction, then full power when power
        /// accounting does not apply, and finally each part's stored power fraction. Without a
        /// matching observation, a fresh sample with every service unpowered gives the factor.
        /// </summary>
        internal static double ProjectedFactor(Vessel vessel, double ut)
        {
            KomfortOptions options = OptionsAt(ut);
            // Returns the neutral factor 1 when the feature is disabled, and for EVA kerbals when
            // the environment scenario is enabled.
            if (!options.Enabled || vessel.isEVA
                && DeadlyScenario.OptionsAt(ut).Enabled)
            {
                return 1;
            }
            // The observation is used only under the same game, vessel object, snapshot object,
            // scene and load state it was built under.
            if (ReferenceEquals(game, HighLogic.CurrentGame)
                && observations.TryGetValue(vessel.id, out Observation observation)
                && ReferenceEquals(observation.Vessel, vessel)
                && ReferenceEquals(observation.Proto, vessel.protoVessel)
                && observation.Scene == HighLogic.LoadedScene
                && observation.Loaded == vessel.loaded)
            {
                foreach (Range range in observation.History)
                {
                    if (range.Start <= ut && ut < range.End)
                    {
                        // Range.At clamps the stored factor into 0.25 through 1.
                        return range.At(ut);
                    }
                }

                if (observation.ForecastFraction.HasValue)
                {
                    double fraction = observation.ForecastFraction.Value;
                    return Factor(observation.Sample, options, _ => fraction,
                        HomeAt(observation, ut));
                }

                // Full power is assumed when the station power policy does not apply and the
                // vessel is either loaded or has no background provider.
                if (!StationPowerPolicy.Applies(vessel) && (vessel.loaded
                    || StationBackgroundElectricity.Provider == null))
                {
                    return Factor(observation.Sample, options, _ => 1, HomeAt(observation, ut));
                }

                // Parts missing from the powered map count as unpowered, and this branch uses the
                // sample's own home flag.
                return Factor(observation.Sample, options,
                    e => observation.Powered.TryGetValue(e.Id, out double value) ? value : 0);
            }

            Sample unknown = Capture(vessel);
            return Factor(unknown, options, _ => 0);
        }

        /// <summary>
        /// Stores a power fraction that ProjectedFactor and NextBoundary use in place of the
        /// per-part map; it stays until the observation is replaced.
        /// </summary>
        internal static void Forecast(Vessel vessel, double fraction)
        {
            if (observations.TryGetValue(vessel.id, out Observation observation))
            {
                observation.ForecastFraction = fraction;
            }
        }

        static double Factor(Sample sample, KomfortOptions options,
            Func<Equipment, double> powered, bool? home = null)
            => KomfortMath.Factor(Value(sample, options, powered, home));

        /// <summary>
        /// Raw comfort value before KomfortMath.Factor. Any Emergency equipment pins it to 0.1
        /// whatever its power. Otherwise each entry adds capacity times its powered fraction to its
        /// service total, so two Air units of capacity 2 at fractions 1 and 0.5 give air 3.
        /// Services other than the four listed add nothing.
        /// </summary>
        static double? Value(Sample sample, KomfortOptions options,
            Func<Equipment, double> powered, bool? home = null)
        {
            if (sample.Equipment.Any(e => e.Service == "Emergency"))
            {
                return 0.1;
            }

            double climate = 0;
            double air = 0;
            double leisure = 0;
            double hygiene = 0;
            foreach (Equipment equipment in sample.Equipment)
            {
                double value = equipment.Capacity * powered(equipment);
                switch (equipment.Service)
                {
                    case "Climate": climate += value; break;
                    case "Air": air += value; break;
                    case "Leisure": leisure += value; break;
                    case "Hygiene": hygiene += value; break;
                }
            }

            // A home value passed by the caller replaces the sample's captured flag.
            return KomfortMath.Calculate(sample.Crew, sample.Seats, sample.Labs, options,
                climate, air, leisure, home ?? sample.Home, hygiene);
        }

        /// <summary>
        /// Applies service heat for one step on a loaded vessel, and Emergency units heat at full
        /// load. Climate units share the crew: load is crew over supplied climate capacity, capped
        /// at 1, and each unit heats in proportion to its supplied capacity. For crew 2 and two
        /// fully supplied units of capacity 4, load is 0.25 and each unit heats as for one kerbal.
        /// </summary>
        static void ApplyClimateHeat(Sample sample, Func<Equipment, double> supplied, double seconds)
        {
            foreach (Equipment equipment in sample.Equipment)
            {
                if (equipment.Service == "Emergency")
                {
                    KomfortThermal.Apply(equipment.Part, 1, equipment.HeatKilowattsPerKerbal,
                        seconds, equipment.ThermalReady);
                }
            }

            double capacity = 0;
            foreach (Equipment equipment in sample.Equipment)
            {
                if (equipment.Service == "Climate")
                {
                    capacity += equipment.Capacity * supplied(equipment);
                }
            }
            // With no supplied capacity or no crew the load is zero, so climate units add no heat.
            double load = capacity > 0 && sample.Crew > 0
                ? Math.Min(1, sample.Crew / capacity) : 0;
            foreach (Equipment equipment in sample.Equipment)
            {
                if (equipment.Service == "Climate")
                {
                    KomfortThermal.Apply(equipment.Part, equipment.Capacity * supplied(equipment)
                            * load, equipment.HeatKilowattsPerKerbal, seconds,
                        equipment.ThermalReady);
                }
            }
        }

        /// <summary>
        /// Display status at the current time. These cases each return early, in order: no game,
        /// disabled, null vessel, EVA under the environment scenario, unloaded snapshot data with
        /// missing prefabs, empty crew, and Emergency equipment. Without power accounting or
        /// equipment the value assumes full power. Otherwise it needs a matching observation and
        /// returns unknown when any check fails.
        /// </summary>
        internal static KomfortStatus ReadStatus(Vessel vessel)
        {
            if (HighLogic.CurrentGame == null)
            {
                return default(KomfortStatus);
            }

            double ut = Planetarium.GetUniversalTime();
            KomfortOptions options = OptionsAt(ut);
            if (!options.Enabled)
            {
                return new KomfortStatus(KomfortAvailability.Disabled, null, null);
            }
            if (vessel == null)
            {
                return default(KomfortStatus);
            }
            if (vessel.isEVA && DeadlyScenario.OptionsAt(ut).Enabled)
            {
                return new KomfortStatus(KomfortAvailability.NotApplicable, null, null);
            }

            // An unloaded vessel with any part lacking a prefab cannot be sampled fully, so its
            // status stays unknown.
            if (!vessel.loaded && (vessel.protoVessel?.protoPartSnapshots == null
                || vessel.protoVessel.protoPartSnapshots.Any(p
                    => (p.partPrefab ?? p.partInfo?.partPrefab) == null)))
            {
                return default(KomfortStatus);
            }

            Sample sample = Capture(vessel);
            if (sample.Crew == 0)
            {
                return new KomfortStatus(KomfortAvailability.NotApplicable, null, null);
            }
            if (sample.Equipment.Any(e => e.Service == "Emergency"))
            {
                return new KomfortStatus(KomfortAvailability.Current,
                    0.1, ut);
            }

            // Power accounting applies to loaded vessels under the station power policy, and to
            // unloaded vessels when a background provider exists.
            bool electrical = vessel.loaded ? StationPowerPolicy.Applies(vessel)
                : StationBackgroundElectricity.Provider != null;
            if (!electrical || sample.Equipment.Count == 0)
            {
                return new KomfortStatus(KomfortAvailability.Current,
                    Value(sample, options, _ => 1), null);
            }

            // Each condition rejects a stale observation: a different game, vessel, snapshot,
            // scene or load state, a changed identity, an observation time later than now, options
            // differing from those in force then, a changed power policy on a loaded vessel, or a
            // part with no stored power fraction.
            if (!ReferenceEquals(game, HighLogic.CurrentGame)
                || !observations.TryGetValue(vessel.id, out Observation observation)
                || !ReferenceEquals(observation.Vessel, vessel)
                || !ReferenceEquals(observation.Proto, vessel.protoVessel)
                || observation.Scene != HighLogic.LoadedScene
                || observation.Loaded != vessel.loaded
                || observation.Sample.Identity != sample.Identity || observation.UT > ut
                || !options.Equals(OptionsAt(observation.UT))
                || (vessel.loaded && observation.Electrical != electrical)
                || sample.Equipment.Any(e => !observation.Powered.ContainsKey(e.Id)))
            {
                return default(KomfortStatus);
            }

            // The value uses the observed sample, power and home state at the observation time,
            // not at now.
            double? value = Value(observation.Sample, options,
                e => observation.Powered[e.Id], HomeAt(observation, observation.UT));
            // The status is Current only when the observation time equals now, and LastKnown
            // otherwise.
            return new KomfortStatus(observation.UT == ut ? KomfortAvailability.Current
                : KomfortAvailability.LastKnown, value, observation.UT);
        }

        /// <summary>
        /// Records one constant-factor range from from to to. When an environment exists its slices
        /// are advanced first, and the scenario may change the crew count through the callback;
        /// that new count feeds the factor. Returns true when the crew changed, so the caller
        /// recaptures capacity.
        /// </summary>
        static bool Record(Vessel vessel, Observation observation,
            double from, double to, KomfortOptions options, Func<Equipment, double> supplied,
            bool home)
        {
            Sample sample = observation.Sample;
            int initial = sample.Crew;
            if (sample.Environment != null)
            {
                foreach (DeadlyEnvironment.Slice slice in sample.Environment.Slices(from, to))
                {
                    // Conditions are built on demand from the current crew, supplied air capacity
                    // and the slice's oxygen. An emergency unit counts only when its supply
                    // reaches 1 within 1e-9.
                    DeadlyScenario.Advance(vessel, slice.From, slice.To, options,
                        () => new DeadlyConditions(sample.Crew, sample.Equipment
                            .Where(e => e.Service == "Air")
                            .Sum(e => e.Capacity * supplied(e)), slice.Oxygen),
                        count => sample.Crew = count,
                        id => sample.Equipment.Any(e => e.Id == id
                            && e.Service == "Emergency" && supplied(e) >= 1 - 1e-9));
                }
            }
            // EVA kerbals under the environment scenario always record factor 1.
            double factor = vessel.isEVA && DeadlyScenario.OptionsAt(from).Enabled
                ? 1 : Factor(sample, options, supplied, home);
            observation.History.Add(new Range { Start = from, End = to, Factor = factor });
            return initial != sample.Crew;
        }

        /// <summary>
        /// Integrates the factor from from to to, passing the lower and upper bounds to
        /// KomfortRate. Disabled spans count upper per second, and enabled spans must be covered by
        /// history or it throws. For example, over 0 to 100 with the feature disabled until 40, the
        /// result is 40 times upper plus the range integrals from 40 to 100.
        /// </summary>
        internal static double Integral(Vessel vessel, double from, double to,
            double lower = 0.25, double upper = 1)
        {
            double result = 0;
            double cursor = from;
            while (cursor < to)
            {
                double next = Math.Min(to, SettingsBoundary(cursor));
                if (!OptionsAt(cursor).Enabled)
                {
                    result += upper * (next - cursor);
                    cursor = next;
                    continue;
                }
                if (!observations.TryGetValue(vessel.id, out Observation observation))
                {
                    throw new InvalidOperationException("No Komfort history.");
                }
                Range range = observation.History.FirstOrDefault(r
                    => r.Start <= cursor && r.End > cursor);
                if (range == null)
                {
                    throw new InvalidOperationException("Komfort integral has an unobserved gap.");
                }
                // A piece never crosses a range end, so each piece uses one range's constant
                // factor.
                next = Math.Min(next, range.End);
                result += range.Integral(cursor, next, lower, upper);
                cursor = next;
            }
            return result;
        }

        /// <summary>
        /// These three report that the factor never varies within a span, that there is no price
        /// boundary, and that the quoted factor equals the projected one.
        /// </summary>
        internal static bool Variable(Vessel vessel, double from, double to) => false;

        internal static double PriceBoundary(Vessel vessel, double ut) => double.PositiveInfinity;

        internal static double QuotedFactor(Vessel vessel, double ut) => ProjectedFactor(vessel, ut);

        /// <summary>
        /// Home state at ut: the captured flag, overridden by the last change in list order whose
        /// time is at or before ut.
        /// </summary>
        static bool HomeAt(Observation observation, double ut)
        {
            bool value = observation.Sample.Home;
            foreach (KeyValuePair<double, bool> change in observation.HomeChanges)
            {
                if (change.Key <= ut)
                {
                    value = change.Value;
                }
            }
            return value;
        }

        /// <summary>
        /// Advances the vessel's observation to now. closingElectrical overrides the loaded power
        /// policy, and backgroundFraction gives an unloaded vessel's powered share. Before
        /// authorizedFrom an unloaded vessel under power accounting gets no supply and counts no
        /// wear, and maintenanceAccounts pass through to repair work. Each completed call leaves UT
        /// at now and the sample freshly set.
        /// </summary>
        internal static void Observe(Vessel vessel, double now, bool? closingElectrical = null,
            double? backgroundFraction = null, double? authorizedFrom = null,
            List<IResourceAccount> maintenanceAccounts = null)
        {
            // A game switch clears all observations before this vessel is looked up.
            if (!ReferenceEquals(game, HighLogic.CurrentGame))
            {
                Clear();
            }
            observations.TryGetValue(vessel.id, out Observation previous);
            // While disabled, a vessel with no observation, or one whose whole span since its last
            // time was disabled, just moves its time forward and rebaselines the environment.
            // Otherwise there is still enabled time for the loop below to replay.
            if (!OptionsAt(now).Enabled)
            {
                if (previous == null || !OptionsAt(previous.UT).Enabled
                    && SettingsBoundary(previous.UT) >= now)
                {
                    if (previous != null)
                    {
                        previous.UT = now;
                    }
                    DeadlyScenario.Baseline(vessel, now);
                    return;
                }
            }
            // Maintenance state is initialised during capture only when engineering settings are
            // enabled.
            Sample observed = Capture(vessel, EngineeringSettingsLoader.Current.Enabled);
            // A change of vessel object, snapshot, scene, connection object or load state, a clock
            // that moved backwards, or a different identity starts a new observation at now, so no
            // elapsed time is replayed for it.
            if (previous == null || !ReferenceEquals(previous.Vessel, vessel)
                || !ReferenceEquals(previous.Proto, vessel.protoVessel)
                || previous.Scene != HighLogic.LoadedScene
                || !ReferenceEquals(previous.NetworkSource, vessel.Connection)
                || previous.Loaded != vessel.loaded || now < previous.UT
                || previous.Sample.Identity != observed.Identity)
            {
                if (previous != null)
                {
                    Unsubscribe(previous);
                }
                long revision = DeadlyScenario.Revision;
                // When baselining the environment changes its revision, the sample is captured
                // again so its environment and identity reflect the change.
                DeadlyScenario.Baseline(vessel, now);
                if (revision != DeadlyScenario.Revision)
                {
                    observed = Capture(vessel, EngineeringSettingsLoader.Current.Enabled);
                }
                previous = new Observation { Vessel = vessel, Proto = vessel.protoVessel,
                    UT = now, FirstUT = now,
                    Loaded = vessel.loaded, Electrical = StationPowerPolicy.Applies(vessel),
                    Sample = observed,
                    Scene = HighLogic.LoadedScene, NetworkSource = vessel.Connection };
                observations[vessel.id] = previous;
                // Only an exact CommNetVessel is subscribed, and the observation keeps the
                // connection and handler so Unsubscribe can remove them.
                if (vessel.Connection?.GetType() == typeof(CommNetVessel))
                {
                    previous.Connection = vessel.Connection;
                    Observation subscribed = previous;
                    // Network updates after a game switch are ignored. A loaded vessel is observed
                    // at once; an unloaded one logs its new home state and is observed immediately
                    // only when there is no background provider.
                    previous.Network = () =>
                    {
                        if (!ReferenceEquals(game, HighLogic.CurrentGame))
                        {
                            return;
                        }
                        double ut = Planetarium.GetUniversalTime();
                        if (vessel.loaded)
                        {
                            Observe(vessel, ut);
                        }
                        else
                        {
                            subscribed.HomeChanges.Add(new KeyValuePair<double, bool>(ut,
                                Home(vessel)));
                            if (StationBackgroundElectricity.Provider == null)
                            {
                                Observe(vessel, ut);
                            }
                        }
                    };
                    previous.Connection.OnNetworkUpdate += previous.Network;
                }
            }
            // An unloaded vessel's maintenance states live in its snapshot, where the low-autonomy
            // notice also writes, so the steps below start from the states just read there.
            if (!vessel.loaded)
            {
                foreach (KomfortMaintenance.Unit unit in previous.Sample.Maintenance)
                {
                    unit.State = observed.Maintenance.FirstOrDefault(u => u.PartId == unit.PartId
                        && u.Index == unit.Index)?.State ?? unit.State;
                }
            }

            // stored keeps the replay start for the history trimming at the end.
            double stored = previous.UT;
            double from = stored;
            bool capacityInvalidated = false;
            while (from < now)
            {
                // Each step ends at the earliest of now, the settings boundary and the
                // environment's safe boundary, and is cut further below.
                double to = DeadlyScenario.SafeBoundary(vessel, from,
                    Math.Min(now, SettingsBoundary(from)));
                // Service life bounds steps only while the feature is enabled and the vessel is
                // crewed. Units whose life is spent lose capacity and power draw before the step,
                // and the others cap the step at their next life boundary.
                if (OptionsAt(from).Enabled && previous.Sample.Crew > 0)
                {
                    foreach (Equipment item in previous.Sample.Equipment)
                    {
                        if (item.Life != null)
                        {
                            item.Life.ExpireUnrepresentableRemainder(from);
                            if (item.Life.Remaining <= 0)
                            {
                                item.Capacity = 0;
                                item.Rate = 0;
                                continue;
                            }
                            to = Math.Min(to, item.Life.NextBoundary(from));
                        }
                    }
                }
                // A step that cannot advance would loop forever, so it throws instead; a NaN
                // boundary also lands here.
                if (!(to > from))
                {
                    throw new InvalidOperationException("Komfort observation boundary must advance simulation time.");
                }
                bool crewedAtStart = previous.Sample.Crew > 0;
                long environmentRevision = DeadlyScenario.Revision;
                // Uncrewed or equipment-free vessels with no repair in progress take a short path.
                // The step is cut at home changes and recorded with nothing supplied, and every
                // part's powered fraction is set to zero.
                if (previous.Sample.Crew == 0
                    || previous.Sample.Equipment.Count == 0)
                {
                    if (!previous.Sample.Maintenance.Any(u => u.State?.InProgress == true))
                    {
                        foreach (KeyValuePair<double,bool> change in previous.HomeChanges)
                        {
                            if (change.Key > from && change.Key < to)
                            {
                                to = change.Key;
                            }
                        }
                        capacityInvalidated |= Record(vessel, previous, from, to, OptionsAt(from),
                            _ => 0, HomeAt(previous, from));
                        foreach (Equipment item in previous.Sample.Equipment)
                        {
                            previous.Powered[item.Id] = 0;
                        }
                        from = to;
                        // A changed environment revision means the scenario altered the vessel, so
                        // the sample is recaptured.
                        if (environmentRevision != DeadlyScenario.Revision)
                        {
                            previous.Sample = Capture(vessel);
                            capacityInvalidated = true;
                        }
                        continue;
                    }
                }
                // Every step on this path may change capacity, so the sample is recaptured after
                // the loop.
                capacityInvalidated = true;
                // Maintenance may end the step early; its fraction is 1 when the vessel is loaded,
                // and the background fraction, or 0, when it is not.
                double eventBoundary = KomfortMaintenance.NextBoundary(vessel,
                    previous.Sample.Maintenance, from,
                    vessel.loaded ? 1 : backgroundFraction ?? 0);
                if (eventBoundary > from)
                {
                    to = Math.Min(to, eventBoundary);
                }
                KomfortOptions serviceOptions = OptionsAt(from);
                Dictionary<Equipment, double> ends = new Dictionary<Equipment, double>();
                // subject tells whether power is accounted for. On loaded vessels
                // closingElectrical overrides the station policy; on unloaded ones a given
                // fraction or an existing background provider makes it true.
                bool subject = vessel.loaded ? closingElectrical
                        ?? StationPowerPolicy.Applies(vessel)
                    : backgroundFraction != null || StationBackgroundElectricity.Provider != null;
                StationStockPower stockPower = null;
                // Equipment is grouped by part so each part's services draw power as one
                // transaction. end is when power runs out: to when power is not accounted or an
                // unloaded fraction is given, and the authorised length for a loaded electrical
                // part. In every other case, including a disabled or uncrewed step, it stays at
                // from and the part is unpowered.
                foreach (IGrouping<uint, Equipment> group in previous.Sample.Equipment.GroupBy(e => e.Id))
                {
                    Equipment first = group.First();
                    double end = from;
                    if (serviceOptions.Enabled && previous.Sample.Crew > 0)
                    {
                        if (!subject) { end = to; }
                        else if (!vessel.loaded && backgroundFraction != null) { end = to; }
                        else if (vessel.loaded && previous.Electrical && first.Part != null)
                        {
                            ModuleKomfortService service = first.Part.Modules
                                .OfType<ModuleKomfortService>().First();
                            // One stock-power object is created on first need and shared by every
                            // group in this step.
                            stockPower = stockPower ?? StationStockPower.For(service, true, now);
                            // Authorize returns the seconds covered from the step start, and the
                            // transaction is committed before it is disposed.
                            using (StationStockPower.Transaction power = stockPower.BeginService(
                                first.Part, group.Sum(e => e.Rate), service))
                            {
                                end = from + power.Authorize(from, to);
                                power.Commit();
                            }
                        }
                    }
                    foreach (Equipment member in group)
                    {
                        ends[member] = end;
                    }
                }
                // Unloaded vessels under power accounting run at the background fraction clamped
                // into 0 through 1; all others run at the full rate.
                double operatingFraction = !vessel.loaded && subject
                    ? Math.Max(0, Math.Min(1, backgroundFraction ?? 0)) : 1;
                // Times within a unit's powered span at which its wear reaches zero. With
                // SecondsToWear 600 and fraction 0.5 the cut lands at from plus 1200, and only if
                // power lasts longer than that.
                IEnumerable<double> expectedWear = previous.Sample.Equipment
                    .Where(e => e.Maintenance?.State != null
                        && operatingFraction > 0 && e.Maintenance.SecondsToWear > 0
                        && e.Maintenance.SecondsToWear / operatingFraction < ends[e] - from)
                    .Select(e => from + e.Maintenance.SecondsToWear / operatingFraction);
                // The cuts combine the step ends, power ends, wear points, home changes and
                // authorizedFrom, so supply and home state stay constant within each segment.
                double[] cuts = ends.Values.Concat(expectedWear).Where(t => t > from && t < to)
                    .Concat(new[] { from, to }).Distinct().OrderBy(t => t).ToArray();
                cuts = cuts.Concat(previous.HomeChanges.Select(c => c.Key)
                    .Where(t => t > from && t < to)).Distinct().OrderBy(t => t).ToArray();
                if (authorizedFrom != null && authorizedFrom.Value > from && authorizedFrom.Value < to)
                {
                    cuts = cuts.Concat(new[] { authorizedFrom.Value }).OrderBy(t => t).ToArray();
                }
                for (int index = 0; index + 1 < cuts.Length; index++)
                {
                    double begin = cuts[index];
                    // Supply in a segment is zero once the part's power has ended. For an unloaded
                    // vessel under power accounting it is the operating fraction from
                    // authorizedFrom onward and zero before; otherwise it is 1. It is further
                    // scaled by the degraded capacity once a still-repairable unit's wear is used
                    // up by the segment start.
                    Func<Equipment, double> supply = e => ends[e] <= begin ? 0
                        : (!vessel.loaded && subject
                            ? begin >= (authorizedFrom ?? from) ? operatingFraction : 0
                            : 1) * (e.Maintenance?.State?.RemainingHours > 0
                            && (begin - from) * operatingFraction >= e.Maintenance.SecondsToWear
                                ? EngineeringSettingsLoader.Current.DegradedCapacity : 1);
                    capacityInvalidated |= Record(vessel, previous, begin,
                        cuts[index + 1], serviceOptions,
                        supply, HomeAt(previous, begin));
                    // Heat is applied segment by segment, only for loaded vessels while the
                    // feature is enabled.
                    if (vessel.loaded && serviceOptions.Enabled)
                    {
                        ApplyClimateHeat(previous.Sample, supply, cuts[index + 1] - begin);
                    }
                }
                // The powered map stores the state at the step end: the operating fraction, or 1,
                // for parts powered through to, and 0 for parts whose power ran out.
                foreach (Equipment item in previous.Sample.Equipment)
                {
                    previous.Powered[item.Id] = ends[item] >= to
                        ? !vessel.loaded && subject
                            ? Math.Max(0, Math.Min(1, backgroundFraction ?? 0)) : 1
                        : 0;
                }
                foreach (Equipment item in previous.Sample.Equipment)
                {
                    if (item.Maintenance?.State != null)
                    {
                        // Wear counts the powered seconds, scaled by the operating fraction; for
                        // unloaded vessels under power accounting it counts from the later of from
                        // and authorizedFrom. Crossing from repairable to worn out degrades
                        // capacity once, then the state is stored and passed to the notice.
                        double counted = !vessel.loaded && subject
                            ? Math.Max(from, authorizedFrom ?? from) : from;
                        bool wasRepairable = item.Maintenance.State.RemainingHours > 0;
                        item.Maintenance.State.Use(Math.Max(0, ends[item] - counted) * operatingFraction);
                        if (wasRepairable && item.Maintenance.State.RemainingHours <= 0)
                        {
                            item.Capacity *= EngineeringSettingsLoader.Current.DegradedCapacity;
                        }
                        item.Maintenance.Store(item.Maintenance.State);
                        KomfortMaintenanceNotice.Observe(vessel, item.Maintenance);
                    }
                }
                foreach (Equipment item in previous.Sample.Equipment)
                {
                    // Life is spent for the whole step, regardless of power, only when the feature
                    // is enabled and the vessel was crewed at the step start.
                    if (serviceOptions.Enabled && crewedAtStart && item.Life != null)
                    {
                        item.Life.Spend(to - from);
                        if (item.Life.Remaining <= 0)
                        {
                            item.Capacity = 0;
                            item.Rate = 0;
                        }
                    }
                }
                // Repairs use the mean factor over the step when the environment scenario is
                // enabled and history covers the step; otherwise they use the factor at to from
                // the stored power map. A true result, or an environment change, triggers a
                // recapture.
                bool worked = KomfortMaintenance.AdvanceRepairs(vessel,
                    previous.Sample.Maintenance, to - from, to, serviceOptions.Enabled,
                    DeadlyScenario.OptionsAt(from).Enabled && Continuous(vessel, from, to)
                        ? Integral(vessel, from, to) / (to - from)
                        : Factor(previous.Sample, OptionsAt(to),
                            e => previous.Powered.TryGetValue(e.Id, out double value) ? value : 0,
                            HomeAt(previous, to)), maintenanceAccounts);
                from = to;
                if (worked || environmentRevision != DeadlyScenario.Revision)
                {
                    previous.Sample = Capture(vessel);
                }
            }
            // Recapturing after any capacity change makes the stored sample and identity match the
            // vessel as it is now.
            if (capacityInvalidated)
            {
                observed = Capture(vessel);
            }
            // For unloaded vessels the captured home flag is replaced by the logged state at now.
            if (!vessel.loaded)
            {
                observed.Home = HomeAt(previous, now);
            }
            // Changes at or before now are folded into the sample, so only later ones remain.
            previous.HomeChanges.RemoveAll(c => c.Key <= now);
            previous.UT = now;
            previous.Sample = observed;
            previous.Electrical = StationPowerPolicy.Applies(vessel);
            if (vessel.loaded)
            {
                // History is kept back to the earliest checkpoint of any running, unfinished
                // experiment, or to now when there is none, and never later than the replay start.
                // Ranges ending before that are dropped, but at least one range always remains.
                double reconciliation = vessel.parts.SelectMany(part
                        => part.Modules.OfType<ModuleKoffeeExperiment>())
                    .Where(module => module.State?.Status == ExperimentContainerStatus.Running
                        && !module.State.WorkComplete())
                    .Select(module => module.State.LastCheckpointUT ?? now).DefaultIfEmpty(now).Min();
                reconciliation = Math.Min(reconciliation, stored);
                while (previous.History.Count > 1 && previous.History[0].End < reconciliation)
                {
                    previous.History.RemoveAt(0);
                }
            }
            else if (vessel.protoVessel?.protoPartSnapshots != null)
            {
                // For unloaded vessels the checkpoint is each saved experiment's lastCheckpointUT;
                // values that fail to parse, are not finite or are negative are ignored.
                double reconciliation = stored;
                foreach (ProtoPartSnapshot part in vessel.protoVessel.protoPartSnapshots)
                {
                    foreach (ProtoPartModuleSnapshot module in part.modules
                        .Where(m => m.moduleName == "ModuleKoffeeExperiment"))
                    {
                        if (double.TryParse(module.moduleValues.GetValue("lastCheckpointUT"),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out double checkpoint)
                            && ExperimentContainerState.Finite(checkpoint) && checkpoint >= 0)
                        {
                            reconciliation = Math.Min(reconciliation, checkpoint);
                        }
                    }
                }
                while (previous.History.Count > 1 && previous.History[0].End < reconciliation)
                {
                    previous.History.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// True when the span from from to to is fully covered: disabled spans need no history,
        /// while enabled spans need consecutive ranges. With no observation the result is false
        /// unless the whole span is disabled. Observe checks this before calling Integral, which
        /// throws on gaps.
        /// </summary>
        internal static bool Continuous(Vessel vessel, double from, double to)
        {
            if (!OptionsAt(from).Enabled && SettingsBoundary(from) >= to)
            {
                return true;
            }
            if (!observations.TryGetValue(vessel.id, out Observation observation))
            {
                return false;
            }
            double cursor = from;
            while (cursor < to)
            {
                if (!OptionsAt(cursor).Enabled)
                {
                    cursor = Math.Min(to, SettingsBoundary(cursor));
                    continue;
                }
                Range range = observation.History.FirstOrDefault(r
                    => r.Start <= cursor && r.End > cursor);
                if (range == null)
                {
                    return false;
                }
                cursor = range.End;
            }
            return cursor >= to;
        }

        /// <summary>
        /// Factor at one instant from history, clamped into 0.25 through 1, or 1 when the feature
        /// is disabled. Throws when no range covers ut.
        /// </summary>
        internal static double At(Vessel vessel, double ut)
        {
            if (!OptionsAt(ut).Enabled)
            {
                return 1;
            }
            if (observations.TryGetValue(vessel.id, out Observation observation))
            {
                foreach (Range range in observation.History)
                {
                    if (range.Start <= ut && ut < range.End)
                    {
                        return range.At(ut);
                    }
                }
            }
            throw new InvalidOperationException("Komfort interval has not been observed.");
        }

        /// <summary>
        /// Earliest time after ut at which the factor may change. It starts from the settings
        /// boundary. For an observation that has reached ut it adds maintenance and environment
        /// boundaries, plus service-life boundaries when crewed. It then adds the end of the first
        /// history range still open at ut, any later home change, and the research-rate boundary.
        /// </summary>
        internal static double NextBoundary(Vessel vessel, double ut)
        {
            double boundary = SettingsBoundary(ut);
            if (OptionsAt(ut).Enabled && observations.TryGetValue(vessel.id, out Observation observation)
                && ut >= observation.UT)
            {
                // Unloaded vessels use the forecast fraction, else the lowest stored power
                // fraction, else 0.
                boundary = Math.Min(boundary,
                    KomfortMaintenance.NextBoundary(vessel, ut, vessel.loaded
                        ? 1
                        : observation.ForecastFraction ?? (observation.Powered.Count > 0
                            ? observation.Powered.Values.Min() : 0)));
            }
            if (OptionsAt(ut).Enabled
                && observations.TryGetValue(vessel.id, out observation))
            {
                if (ut >= observation.UT)
                {
                    boundary = DeadlyScenario.SafeBoundary(vessel, ut, boundary);
                    if (observation.Sample.Crew > 0)
                    {
                        foreach (Equipment item in observation.Sample.Equipment)
                        {
                            if (item.Life != null)
                            {
                                boundary = Math.Min(boundary, item.Life.NextBoundary(ut));
                            }
                        }
                    }
                }
                // History is appended in time order, so the first range ending after ut gives the
                // nearest end.
                foreach (Range range in observation.History)
                {
                    if (range.End > ut)
                    {
                        boundary = Math.Min(boundary, range.End);
                        break;
                    }
                }
                foreach (KeyValuePair<double,bool> change in observation.HomeChanges)
                {
                    if (change.Key > ut)
                    {
                        boundary = Math.Min(boundary, change.Key);
                    }
                }
            }
            return Math.Min(boundary, KoffeeResearchRates.NextBoundary(ut));
        }
        /// <summary>
        /// One service unit's contribution. Capacity and Rate are zeroed in place when life runs
        /// out, and Capacity is scaled when the unit wears out. Id is the part's persistent id and
        /// keys the powered map.
        /// </summary>
        sealed class Equipment
        {
            internal Part Part;
            internal string Service = "";
            internal double Capacity;
            internal double Rate;
            internal double HeatKilowattsPerKerbal;
            internal uint Id;
            internal bool ThermalReady;
            internal KomfortMaintenance.Unit Maintenance;
            internal KomfortServiceLife Life;
        }

        /// <summary>
        /// Vessel state at capture time; the environment scenario may lower Crew while a step is
        /// recorded.
        /// </summary>
        sealed class Sample
        {
            internal int Crew;
            internal int Seats;
            internal int Labs;
            internal bool Home;
            internal DeadlyEnvironment Environment;
            internal List<KomfortMaintenance.Unit> Maintenance = new List<KomfortMaintenance.Unit>();
            internal readonly List<Equipment> Equipment = new List<Equipment>();
            internal string Identity = "";
        }
        /// <summary>
        /// A time span with one constant factor. Raw ignores its argument, so Integral passes equal
        /// start and end values to KomfortRate.
        /// </summary>
        sealed class Range
        {
            internal double Start;
            internal double End;
            internal double Factor;
            internal double Raw(double _) => Factor;
            /// <summary>
            /// Unlike Raw, At clamps the factor into 0.25 through 1.
            /// </summary>
            internal double At(double ut) => Math.Max(0.25, Math.Min(1, Raw(ut)));
            internal double Integral(double from, double to, double lower, double upper)
                => KomfortRate.Integral(Raw(from), Raw(to), to - from, lower, upper);
        }

        /// <summary>
        /// Per-vessel record of the context it was built under, its sample, its history, pending
        /// home changes and stored power fractions.
        /// </summary>
        sealed class Observation
        {
            internal Vessel Vessel;
            /// <summary>
            /// Snapshot kept as an object only for reference comparison.
            /// </summary>
            internal object Proto;
            internal Sample Sample;
            /// <summary>
            /// Time up to which history has been replayed.
            /// </summary>
            internal double UT;
            internal double FirstUT;
            internal bool Loaded;
            internal bool Electrical;
            internal readonly List<Range> History = new List<Range>();
            internal readonly List<KeyValuePair<double, bool>> HomeChanges
                = new List<KeyValuePair<double, bool>>();
            /// <summary>
            /// Power fraction per part persistent id as of the last step end.
            /// </summary>
            internal readonly Dictionary<uint, double> Powered = new Dictionary<uint, double>();
            internal GameScenes Scene;
            internal CommNetVessel Connection;
            /// <summary>
            /// Connection object at creation, compared by reference to detect a replaced
            /// connection.
            /// </summary>
            internal object NetworkSource;
            internal Action Network;
            internal double? ForecastFraction;
        }

        /// <summary>
        /// Electric charge per second demanded by each part id while the feature is on, summing
        /// several service modules on one part. Snapshot parts pair modules with saved nodes by
        /// position, as Capture does, and read remaining life from those nodes. A vessel without
        /// crew demands nothing.
        /// </summary>
        internal static Dictionary<uint, double> BackgroundDemand(Vessel vessel, double ut)
        {
            Dictionary<uint, double> result = new Dictionary<uint, double>();
            void Add(uint id, double rate) => result[id] = (result.TryGetValue(id, out double value) ? value : 0) + rate;
            if (!OptionsAt(ut).Enabled)
            {
                return result;
            }
            bool crewed = false;
            if (vessel.loaded)
            {
                foreach (Part part in vessel.parts.Where(p => p != null && p.State != PartStates.DEAD).Distinct())
                {
                    crewed |= (part.protoModuleCrew?.Count ?? 0) > 0;
                    for (int i = 0; i < part.Modules.Count; i++)
                    {
                        if (part.Modules[i] is ModuleKomfortService module && module.Valid && module.serviceEnabled
                            && KomfortServiceLife.RemainingFor(module, null) > 0)
                        {
                            Add(part.persistentId, module.electricChargePerSecond);
                        }
                    }
                }
            }
            else if (vessel.protoVessel?.protoPartSnapshots != null)
            {
                foreach (ProtoPartSnapshot item in vessel.protoVessel.protoPartSnapshots.Distinct())
                {
                    crewed |= (item.protoModuleCrew?.Count ?? 0) > 0;
                    Part prefab = item.partPrefab ?? item.partInfo?.partPrefab;
                    ModuleKomfortService[] services = prefab?.Modules.OfType<ModuleKomfortService>().ToArray()
                        ?? Array.Empty<ModuleKomfortService>();
                    ProtoPartModuleSnapshot[] values = item.modules.Where(m => m.moduleName == "ModuleKomfortService").ToArray();
                    for (int i = 0; i < services.Length; i++)
                    {
                        ModuleKomfortService module = services[i];
                        bool enabled = i < values.Length && bool.TryParse(values[i].moduleValues.GetValue("serviceEnabled"), out bool flag)
                            ? flag : module.serviceEnabled;
                        if (enabled && module.Valid && KomfortServiceLife.RemainingFor(module,
                            i < values.Length ? values[i].moduleValues : null) > 0)
                        {
                            Add(item.persistentId, module.electricChargePerSecond);
                        }
                    }
                }
            }
            if (!crewed)
            {
                result.Clear();
            }
            return result;
        }
    }
}
