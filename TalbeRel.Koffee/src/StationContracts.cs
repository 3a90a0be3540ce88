/*
 * Reads station state for contract checks and guards logging from the BackgroundResourceProcessing
 * assembly. Compatible inspects that assembly by reflection and reports, instead of throwing,
 * whether the types, members and static events it expects exist with exact signatures. The log
 * guard patches the assembly's Unity log sink: calls from the thread that ran Install log at once,
 * and calls from other threads are queued until Flush replays them on that thread.
 * StationContractFleet turns a live vessel or its saved ProtoVessel into a
 * StationContractCandidate. StationContractChecks maps capability names to bits and tests the
 * candidate through StationContractRules, whose constants 1, 2 and 4 match the bit order of the
 * fleet's Capabilities array.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Contracts;
using Contracts.Parameters;
using UnityEngine;

namespace TalbeRel.Koffee
{
    internal static class StationBrpApi
    {
        internal const string AssemblyName = "BackgroundResourceProcessing";
        const string Namespace = "BackgroundResourceProcessing.";

        internal static bool Compatible(Assembly[] assemblies, out string detail)
        {
            // A null array throws; every other failure returns false and puts the reason in
            // detail.
            if (assemblies == null) throw new ArgumentNullException("assemblies");
            var brp = assemblies.Where(a => a.GetName().Name == AssemblyName).ToArray();
            // Exactly one matching assembly is needed, and zero or several give different
            // messages.
            if (brp.Length != 1) { detail = brp.Length == 0 ? "BRP is not loaded." : "Multiple BRP assemblies are loaded."; return false; }
            var asm = brp[0];
            try
            {
                // RequireType passes throwOnError, so a missing type throws and the catch below
                // turns it into a false result with the exception's type and message.
                var processor = RequireType(asm, Namespace + "BackgroundResourceProcessor");
                var changepoint = RequireType(asm, Namespace + "ChangepointEvent");
                var record = RequireType(asm, Namespace + "Core.ResourceConverter");
                var behaviour = RequireType(asm, Namespace + "Behaviour.ConverterBehaviour");
                var vessel = RequireType(asm, Namespace + "VesselState");
                RequireMethod(processor, "UpdateBackgroundState", typeof(void));
                RequireMethod(processor, "MarkDirty", typeof(void));
                RequireMethod(RequireType(asm, Namespace + "Converter.BackgroundGenericConverter"), "GetBehaviour", RequireType(asm, Namespace + "Converter.ModuleBehaviour"), typeof(PartModule));
                RequireProperty(RequireType(asm, Namespace + "ConverterResources"), "Outputs", typeof(List<ResourceRatio>));
                RequireMethod(behaviour, "GetResources", RequireType(asm, Namespace + "ConverterResources"), vessel);
                RequireField(changepoint, "LastChangepoint", typeof(double));
                RequireField(changepoint, "CurrentChangepoint", typeof(double));
                RequireField(record, "Rate", typeof(double));
                RequireField(record, "ActiveTime", typeof(double));
                RequireProperty(record, "Behaviour", behaviour);
                // onStateUpdate must be a readonly EventData`2 of processor and changepoint, and
                // the other two readonly EventData`1 of processor only; the generic arguments must
                // match in order.
                foreach (var name in new[] { "onStateUpdate", "onVesselRecord", "onVesselRestore" })
                {
                    var field = processor.GetField(name, BindingFlags.Public | BindingFlags.Static) ?? throw new MissingFieldException(processor.FullName, name);
                    var args = field.FieldType.GetGenericArguments();
                    var expected = name == "onStateUpdate" ? new[] { processor, changepoint } : new[] { processor };
                    if (!field.IsInitOnly || !args.SequenceEqual(expected) || field.FieldType.Name != (name == "onStateUpdate" ? "EventData`2" : "EventData`1"))
                        throw new InvalidOperationException("Unsupported BRP event: " + name);
                }
                // On success, detail carries the assembly's full name.
                detail = asm.GetName().FullName;
                return true;
            }
            catch (Exception exception) { detail = "BRP API is unavailable: " + exception.GetType().Name + ": " + exception.Message; return false; }
        }

        static Type RequireType(Assembly assembly, string name) { return assembly.GetType(name, true); }
        /// <summary>
        /// A missing field gives a null FieldType, which fails the equality test. The type must
        /// match exactly, so a field of a derived or base type is rejected.
        /// </summary>
        static void RequireField(Type type, string name, Type value) { if (type.GetField(name, BindingFlags.Public | BindingFlags.Instance)?.FieldType != value) throw new MissingFieldException(type.FullName, name); }
        /// <summary>
        /// Besides the exact property type, a public getter is required.
        /// </summary>
        static void RequireProperty(Type type, string name, Type value) { var p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance); if (p?.PropertyType != value || p.GetGetMethod() == null) throw new MissingMemberException(type.FullName, name); }
        /// <summary>
        /// GetMethod matches the given parameter types, and the return type must then equal result
        /// exactly.
        /// </summary>
        static void RequireMethod(Type type, string name, Type result, params Type[] arguments) { if (type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, arguments, null)?.ReturnType != result) throw new MissingMethodException(type.FullName, name); }
    }

    internal static class StationBrpLogGuard
    {
        /// <summary>
        /// Kind holds the patched method's name (Log, Warn or Error), which Flush uses to choose
        /// the severity.
        /// </summary>
        readonly struct Message { internal readonly string Kind; internal readonly string Text; internal Message(string kind, string text) { Kind = kind; Text = text; } }
        static readonly ConcurrentQueue<Message> pending = new ConcurrentQueue<Message>();
        /// <summary>
        /// Zero until Install runs.
        /// </summary>
        static int mainThread;

        internal static void Install(Harmony harmony)
        {
            // Install must run on the thread that may log directly, because Forward and Flush
            // compare against this ID.
            mainThread = Thread.CurrentThread.ManagedThreadId;
            var asm = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == StationBrpApi.AssemblyName);
            // If the assembly is absent, nothing is patched. SingleOrDefault still throws if more
            // than one matches.
            if (asm == null) return;
            // A missing sink type or method throws to Install's caller instead of leaving the sink
            // partly patched, since every method is resolved before any patch is applied.
            var sink = asm.GetType("BackgroundResourceProcessing.LogUtil+UnityLogSink", true);
            var methods = new[] { "Log", "Warn", "Error" }.Select(name =>
            {
                var m = sink.GetMethod(name, new[] { typeof(string) });
                if (m == null || m.IsStatic || m.ReturnType != typeof(void)) throw new MissingMethodException(sink.FullName, name);
                return m;
            }).ToArray();
            foreach (var method in methods) harmony.Patch(method, prefix: new HarmonyMethod(typeof(StationBrpLogGuard), "Forward"));
        }

        /// <summary>
        /// As a Harmony prefix, __0 is the message argument. Returning true lets the original log
        /// on the main thread; returning false skips it after queuing the message.
        /// </summary>
        static bool Forward(string __0, MethodBase __originalMethod)
        {
            if (Thread.CurrentThread.ManagedThreadId == mainThread) return true;
            pending.Enqueue(new Message(__originalMethod.Name, __0));
            return false;
        }

        internal static void Flush()
        {
            // Other threads cannot drain the queue. Each call replays at most 256 messages, so a
            // large backlog spreads over several calls and the rest stays queued.
            if (Thread.CurrentThread.ManagedThreadId != mainThread) return;
            for (int i = 0; i < 256 && pending.TryDequeue(out var message); i++)
            {
                // Any kind other than Error or Warn falls through to Debug.Log.
                if (message.Kind == "Error") Debug.LogError(message.Text);
                else if (message.Kind == "Warn") Debug.LogWarning(message.Text);
                else Debug.Log(message.Text);
            }
        }
    }

    internal static class StationContractFleet
    {
        /// <summary>
        /// Position i gives bit 1 &lt;&lt; i, so StationBasic is 1, BiGEn 2 and MaPhyTec 4.
        /// </summary>
        static readonly StationLabCapability[] Capabilities = { StationLabCapability.StationBasic, StationLabCapability.BiGEn, StationLabCapability.MaPhyTec };

        internal static int CapabilityMask(ModuleKoffeeLab lab, ConfigNode snapshot = null)
        {
            // A lab whose execution is unavailable yields 0 whatever capabilities it lists. With a
            // snapshot, availability is judged from the saved module values.
            if (!(snapshot == null ? lab.ExecutionAvailable : lab.SnapshotExecutionAvailable(snapshot))) return 0;
            int mask = 0;
            // For example, a lab with StationBasic and MaPhyTec yields 1 | 4 = 5.
            for (int i = 0; i < Capabilities.Length; i++) if (ModuleKoffeeLab.HasCapability(lab.stationCapabilities, Capabilities[i])) mask |= 1 << i;
            return mask;
        }

        internal static bool HardwareAvailable(int capability)
        {
            var parts = PartLoader.LoadedPartsList;
            if (parts == null) return false;
            // Needs a tech-available part with an experiment manager and a tech-available part
            // with a usable lab; these may be different parts. A capability of 0 accepts any of
            // the three; otherwise any overlapping bit suffices, so 6 accepts a lab that has only
            // BiGEn.
            return parts.Any(p => p?.partPrefab != null && ResearchAndDevelopment.PartTechAvailable(p) && p.partPrefab.Modules.OfType<ModuleKoffeeExperimentManager>().Any()) &&
                parts.Any(p => p?.partPrefab != null && ResearchAndDevelopment.PartTechAvailable(p) && p.partPrefab.Modules.OfType<ModuleKoffeeLab>().Any(lab =>
                    lab.StationSlotCapacity > 0 && ModuleKoffeeLab.UpgradeAvailable(lab.requiredExperimentUpgrade) && Capabilities.Select((c, i) => new { Capability = c, Mask = 1 << i })
                        .Any(c => (capability == 0 || (c.Mask & capability) != 0) && ModuleKoffeeLab.HasCapability(lab.stationCapabilities, c.Capability))));
        }

        internal static StationContractCandidate Observe(Vessel vessel)
        {
            if (vessel == null || HighLogic.CurrentGame == null) return null;
            // In the space centre the vessel is read from the saved flight state by ID, and
            // anything other than exactly one match gives null.
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER)
            {
                var matches = HighLogic.CurrentGame.flightState?.protoVessels?.Where(p => p.vesselID == vessel.id).ToArray();
                return matches != null && matches.Length == 1 ? Saved(matches[0]) : null;
            }
            if (HighLogic.LoadedScene != GameScenes.FLIGHT && HighLogic.LoadedScene != GameScenes.TRACKSTATION) return null;
            // Flight and tracking station use live parts when loaded and the saved snapshot
            // otherwise; every other scene yields null, which makes every check false.
            return vessel.loaded ? Loaded(vessel) : Saved(vessel.protoVessel);
        }

        static StationContractCandidate Loaded(Vessel vessel)
        {
            if (vessel.situation != Vessel.Situations.ORBITING || vessel.mainBody == null) return null;
            // Dead parts are left out of the part list, the labs and the managers alike.
            var parts = vessel.parts.Where(p => p != null && p.State != PartStates.DEAD).ToArray();
            var labs = parts.SelectMany(p => p.Modules.OfType<ModuleKoffeeLab>()).Where(l => l.StationSlotCapacity > 0 && CapabilityMask(l) != 0).ToArray();
            var managers = parts.SelectMany(p => p.Modules.OfType<ModuleKoffeeExperimentManager>()).ToArray(); var crew = vessel.GetVesselCrew();
            // Capabilities is the OR of all counted labs. Engineer is true when any manager names
            // a crew member aboard who passes AssignedEngineer.
            return new StationContractCandidate { Orbiting = true, Parts = parts.Select(p => p.persistentId).ToArray(), Laboratories = labs.Select(l => l.part.persistentId).ToArray(), Capabilities = labs.Aggregate(0, (mask, lab) => mask | CapabilityMask(lab)), Manager = managers.Length > 0, Engineer = managers.Any(m => crew.Any(c => AssignedEngineer(c, m.assignedEngineer))) };
        }

        static bool AssignedEngineer(ProtoCrewMember crew, string name)
        {
            // An empty name never matches. The member must be active, assigned crew that the
            // experiment manager service accepts.
            return !String.IsNullOrEmpty(name) && crew != null && crew.name == name && crew.type == ProtoCrewMember.KerbalType.Crew &&
                crew.rosterStatus == ProtoCrewMember.RosterStatus.Assigned && ExperimentManagerService.ValidEngineer(crew);
        }

        static StationContractCandidate Saved(ProtoVessel vessel)
        {
            if (vessel == null || vessel.situation != Vessel.Situations.ORBITING || vessel.orbitSnapShot == null || vessel.protoPartSnapshots == null) return null;
            // The saved orbit's reference body index must resolve to a known body.
            if (FlightGlobals.Bodies.FirstOrDefault(b => b.flightGlobalsIndex == vessel.orbitSnapShot.ReferenceBodyIndex) == null) return null;
            var snapshots = vessel.protoPartSnapshots.Where(p => p != null).ToArray();
            var laboratories = new List<uint>(); var managers = new List<string>(); int capabilities = 0; bool manager = false;
            foreach (var snapshot in snapshots)
            {
                // The prefab comes from the snapshot, or else from a lookup by part name. An
                // unknown part is skipped entirely, managers included.
                var part = snapshot.partInfo?.partPrefab ?? PartLoader.getPartInfoByName(snapshot.partName)?.partPrefab;
                if (part == null) continue;
                var labs = part.Modules.OfType<ModuleKoffeeLab>().ToArray(); var lab = labs.Length == 1 ? labs[0] : null;
                var moduleSnapshots = snapshot.modules.Where(m => m.moduleName == "ModuleKoffeeLab").ToArray();
                // Unlike the live path, this tests CrewCapacity instead of StationSlotCapacity. It
                // also needs exactly one lab module on the prefab and exactly one saved lab
                // module.
                if (lab != null && part.CrewCapacity > 0 && moduleSnapshots.Length == 1)
                {
                    int mask = CapabilityMask(lab, moduleSnapshots[0].moduleValues);
                    if (mask != 0) { laboratories.Add(snapshot.persistentId); capabilities |= mask; }
                }
                // Saved manager modules count only if the prefab also has a manager module.
                if (!part.Modules.OfType<ModuleKoffeeExperimentManager>().Any()) continue;
                foreach (var managerSnapshot in snapshot.modules.Where(m => m.moduleName == "ModuleKoffeeExperimentManager"))
                {
                    manager = true;
                    var values = managerSnapshot.moduleValues.GetValues("assignedEngineer");
                    // Manager stays true even when the saved engineer value is missing or
                    // repeated; only a single value is kept as a name.
                    if (values.Length == 1) managers.Add(values[0]);
                }
            }
            // Crew is gathered from every part, so the named engineer may sit in any part.
            var crew = snapshots.SelectMany(p => p.protoModuleCrew).Where(c => c != null).ToArray();
            return new StationContractCandidate { Orbiting = true, Parts = snapshots.Select(p => p.persistentId).ToArray(), Laboratories = laboratories.ToArray(), Capabilities = capabilities, Manager = manager, Engineer = managers.Any(name => crew.Any(c => AssignedEngineer(c, name))) };
        }
    }

    public static class StationContractChecks
    {
        /// <summary>
        /// "Any" maps to 0 and an unknown name to -1, which HasLaboratory rejects and
        /// MissingAdvanced never equals.
        /// </summary>
        public static int Capability(string name) { return name == "Any" ? 0 : name == "StationBasic" ? StationContractRules.Basic : name == "BiGEn" ? StationContractRules.BiGEn : name == "MaPhyTec" ? StationContractRules.MaPhyTec : -1; }
        public static bool HardwareAvailable(string name) { return Capability(name) >= 0 && StationContractFleet.HardwareAvailable(Capability(name)); }
        /// <summary>
        /// For example, a candidate with Capabilities 3 passes "BiGEn" because (3 &amp; 2) == 2,
        /// but fails "MaPhyTec".
        /// </summary>
        public static bool HasLaboratory(Vessel vessel, string name) { var c = StationContractFleet.Observe(vessel); return c != null && StationContractRules.HasLaboratory(c, Capability(name)); }
        public static bool HasAssignedEngineer(Vessel vessel) { return StationContractFleet.Observe(vessel)?.Engineer == true; }
        /// <summary>
        /// True only when the station already has a lab but lacks the named advanced bit;
        /// "StationBasic" and "Any" always give false.
        /// </summary>
        public static bool CanExpand(Vessel vessel, string name) { var c = StationContractFleet.Observe(vessel); return c != null && StationContractRules.MissingAdvanced(c, Capability(name)); }
        /// <summary>
        /// The anchor is the lowest lab persistent ID, or 0 when there is no candidate or no lab.
        /// </summary>
        public static uint LaboratoryAnchor(Vessel vessel) { var c = StationContractFleet.Observe(vessel); return c == null ? 0u : c.Laboratories.OrderBy(id => id).FirstOrDefault(); }
        /// <summary>
        /// Zero means no anchor. The anchor counts as present only if exactly one part carries that
        /// persistent ID.
        /// </summary>
        public static bool ContainsAnchor(Vessel vessel, uint anchor) { if (anchor == 0u) return false; var c = StationContractFleet.Observe(vessel); return c != null && c.Parts.Count(id => id == anchor) == 1; }
    }

    internal sealed class StationContractCandidate
    {
        /// <summary>
        /// Parts and Laboratories hold persistent IDs. The empty defaults keep Laboratory false.
        /// </summary>
        internal uint[] Parts = Array.Empty<uint>(); internal uint[] Laboratories = Array.Empty<uint>(); internal bool Orbiting, Manager, Engineer; internal int Capabilities;
        internal bool Laboratory => Laboratories.Length > 0;
    }

    internal static class StationContractRules
    {
        internal const int Basic = 1, BiGEn = 2, MaPhyTec = 4;
        /// <summary>
        /// Every requested bit must be present; a capability of 0 needs only some lab.
        /// </summary>
        internal static bool HasLaboratory(StationContractCandidate candidate, int capability) { return capability >= 0 && candidate.Laboratory && (capability == 0 || (candidate.Capabilities & capability) == capability); }
        internal static bool MissingAdvanced(StationContractCandidate candidate, int capability) { return candidate.Orbiting && candidate.Laboratory && (capability == BiGEn || capability == MaPhyTec) && (candidate.Capabilities & capability) == 0; }
    }
}
