/*
 * Tracks each research container run's status changes, turns pauses and completions into stock
 * message-system notices, and persists both in the save; it also holds small rule helpers and data
 * types for station experiments. Observe maps a container state to a kind string and compares it
 * with the last kind stored for that container and run. A changed pause or completion kind queues
 * a Notice, which Update later posts as a stock message carrying a hidden marker. OnSave and
 * OnLoad round-trip transitions and notices. A saved record that fails validation is kept verbatim
 * and turns off recording and delivery until the next load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Localization;
using KSP.UI.Screens;
using UnityEngine;

namespace TalbeRel.Koffee
{
    /// <summary>
    /// Added to every game and loaded in flight, space center and tracking station, the same three
    /// scenes Update checks before delivering.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.FLIGHT,GameScenes.SPACECENTER,GameScenes.TRACKSTATION)]
    public sealed class StationExperimentNotifications : ScenarioModule
    {
        /// <summary>
        /// Lets the static Observe reach the live scenario. OnAwake and OnLoad set it, and
        /// OnDestroy clears it only while it still points at this instance.
        /// </summary>
        private static StationExperimentNotifications current;
        /// <summary>
        /// Compared with HighLogic.CurrentGame in Observe and Update, so an instance left over from
        /// a previous game neither records nor delivers.
        /// </summary>
        private Game game;
        /// <summary>
        /// Set by Preserve when a loaded record is rejected and cleared on the next OnLoad. While
        /// true, Observe records nothing and Update posts nothing.
        /// </summary>
        private bool blocked;
        /// <summary>
        /// Keyed "container:run", both Guids in "N" format, compared ordinally.
        /// </summary>
        private readonly Dictionary<string,Transition> transitions =
            new Dictionary<string,Transition>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the transition key plus ":" and that transition's sequence number.
        /// </summary>
        private readonly Dictionary<string,Notice> notices =
            new Dictionary<string,Notice>(StringComparer.Ordinal);
        /// <summary>
        /// Copies of rejected save nodes. OnSave writes them back unchanged so invalid data is not
        /// lost.
        /// </summary>
        private readonly List<ConfigNode> opaque = new List<ConfigNode>();
        public override void OnAwake()
        {
            base.OnAwake();
            game=HighLogic.CurrentGame;
            current=this;
        }
        private sealed class Transition
        {
            /// <summary>
            /// Starts at zero, so the first recorded change of a run gets sequence 1.
            /// </summary>
            internal long Sequence;
            /// <summary>
            /// Empty until the first observation, so any first kind counts as a change.
            /// </summary>
            internal string Kind="";
        }
        private sealed class Notice
        {
            /// <summary>
            /// Becomes true once a stock message with this notice's marker has been posted or
            /// found.
            /// </summary>
            internal bool Delivered;
            internal string Id="";
            internal string Experiment="";
            internal string Vessel="";
            internal string Kind="";
            internal string Equipment="";
        }
        internal static void Observe(ExperimentContainerState state,string vessel,
            StationExperimentPauseReason reason)
        {
            try
            {
                // Nothing is recorded without a live, unblocked scenario for the current game, a
                // run id and a non-empty container id.
                if(current==null || current.game != HighLogic.CurrentGame || current.blocked ||
                    !state.RunId.HasValue || state.ContainerId==Guid.Empty) return;
                string key=state.ContainerId.ToString("N")+":"+state.RunId.Value.ToString("N");
                // A Finalized container gives "Completed". Any other non-Running status gives
                // "Inactive". Running with None or WorkComplete gives "Active". Any other reason
                // uses its enum name, e.g. "NoLaboratorySlot".
                string kind=state.Status == ExperimentContainerStatus.Finalized ? "Completed" :
                    state.Status != ExperimentContainerStatus.Running ? "Inactive" :
                    reason == StationExperimentPauseReason.None ||
                        reason == StationExperimentPauseReason.WorkComplete ? "Active"
                        : reason.ToString();
                Transition previous;
                if(!current.transitions.TryGetValue(key,out previous))
                {
                    previous=new Transition();
                    current.transitions[key]=previous;
                }
                // A repeated kind is ignored, and "Completed" is terminal: once a run completes,
                // later statuses for it are dropped.
                if(previous.Kind==kind || previous.Kind=="Completed") return;
                // Overflow throws into the catch below before anything changes.
                long sequence=checked(previous.Sequence+1L);
                // Only pause reasons and completion create notices; Active and Inactive just
                // advance the sequence. Trace: Active (seq 1), NoLaboratorySlot (seq 2, notice
                // "key:2"), Active (seq 3), Completed (seq 4, notice "key:4").
                if(kind!="Active" && kind!="Inactive")
                {
                    string id=key+":"+sequence.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                    StationExperimentDefinition definition;
                    // Dictionary.Add throws on a duplicate id. That failure is caught before Kind
                    // and Sequence are updated.
                    current.notices.Add(id,new Notice
                    {
                        Id=id,
                        Experiment=state.ExperimentId,
                        Vessel=vessel??"",
                        Kind=kind,
                        Equipment=StationExperimentCatalogLoader.Current.TryGet(
                            state.ExperimentId,out definition) ? definition.RequiredPartName : ""
                    });
                }
                // The transition is updated only after any notice was added, so a failure leaves
                // it unchanged and the same change is tried again on the next call.
                previous.Kind=kind;
                previous.Sequence=sequence;
            }
            catch(Exception error)
            {
                Debug.LogError("[Koffee] Experiment notification failed without changing research: "+
                    error);
            }
        }
        /// <summary>
        /// Runs each frame and posts every undelivered notice once the message system exists and
        /// reports ready in a supported scene.
        /// </summary>
        public void Update()
        {
            if(blocked || game != HighLogic.CurrentGame || current != this ||
                ((HighLogic.LoadedScene!=GameScenes.FLIGHT &&
                    HighLogic.LoadedScene!=GameScenes.SPACECENTER &&
                    HighLogic.LoadedScene!=GameScenes.TRACKSTATION) ||
                    MessageSystem.Instance==null || !MessageSystem.Ready)) return;
            // Pending notices are copied into an array before the loop changes their Delivered
            // flags.
            foreach(Notice n in notices.Values.Where(n => !n.Delivered).ToArray())
            {
                try
                {
                    // The size-0 rich-text tag hides the notice id inside the message body. If a
                    // message containing it already exists, the notice is marked delivered instead
                    // of being posted twice.
                    string marker="<size=0>KoffeeNotice:"+n.Id+"</size>";
                    if(MessageSystem.Instance.FindMessages(
                        m => m.message.Contains(marker)).Count>0) { n.Delivered=true; continue; }
                    bool complete=n.Kind=="Completed";
                    // Uses the R&D experiment title when one exists, otherwise the raw experiment
                    // id.
                    string experiment=Localizer.Format(ResearchAndDevelopment
                        .GetExperiment(n.Experiment)?.experimentTitle??n.Experiment);
                    // Completion shows a fixed result line. A pause shows text built from the
                    // reason kind and the required equipment.
                    string detail=complete ? Localizer.Format("#Koffee_Station_Notice_Result") :
                        StationExperimentEquipment.PauseText(n.Kind,n.Equipment);
                    // Completions use a green alert button and pauses a yellow message button.
                    var message=new MessageSystem.Message(Localizer.Format(
                        complete?"#Koffee_Station_Notice_Completed":"#Koffee_Station_Notice_Paused"),
                        Localizer.Format("#Koffee_Station_Notice_Body",
                            experiment,n.Vessel,detail)+marker,
                        complete ? MessageSystemButton.MessageButtonColor.GREEN :
                            MessageSystemButton.MessageButtonColor.YELLOW,
                        complete ? MessageSystemButton.ButtonIcons.ALERT :
                            MessageSystemButton.ButtonIcons.MESSAGE);
                    MessageSystem.Instance.AddMessage(message,true);
                    // Set only after AddMessage returns. If anything above throws, the notice
                    // stays pending and is retried next frame.
                    n.Delivered=true;
                }
                catch(Exception error)
                {
                    Debug.LogError("[Koffee] Stock notification remains pending: "+error);
                }
            }
        }
        /// <summary>
        /// Writes preserved nodes first, then one RESEARCH_TRANSITION per run and one
        /// RESEARCH_NOTICE per notice, all with schema "1".
        /// </summary>
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // Existing nodes are removed first so saving again into the same node does not
            // duplicate records.
            node.RemoveNodes("RESEARCH_TRANSITION");
            node.RemoveNodes("RESEARCH_NOTICE");
            // Rejected records are written back exactly as loaded. The next load rejects them
            // again and stays blocked.
            foreach(ConfigNode preserved in opaque)
                node.AddNode(preserved.CreateCopy());
            foreach(var item in transitions)
            {
                ConfigNode n=node.AddNode("RESEARCH_TRANSITION");
                n.AddValue("schema","1"); n.AddValue("key",item.Key);
                n.AddValue("kind",item.Value.Kind);
                n.AddValue("sequence",item.Value.Sequence.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            }
            foreach(Notice notice in notices.Values)
            {
                ConfigNode n=node.AddNode("RESEARCH_NOTICE");
                n.AddValue("schema","1"); n.AddValue("id",notice.Id);
                n.AddValue("kind",notice.Kind); n.AddValue("experiment",notice.Experiment);
                // bool.ToString yields "True" or "False", which bool.TryParse in OnLoad accepts.
                n.AddValue("vessel",notice.Vessel); n.AddValue("delivered",notice.Delivered.ToString());
                // Omitted when empty. OnLoad treats a missing value as an empty string.
                if(!string.IsNullOrEmpty(notice.Equipment))
                    n.AddValue("equipment",notice.Equipment);
            }
        }
        /// <summary>
        /// Rebuilds all state from the save. Each record either passes every check or is preserved
        /// verbatim.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            game=HighLogic.CurrentGame;
            current=this;
            // All state is reset and delivery re-enabled, so only this save's rejected records can
            // block.
            transitions.Clear(); notices.Clear(); opaque.Clear();
            blocked=false;
            foreach(ConfigNode n in node.GetNodes("RESEARCH_TRANSITION"))
            {
                string key=n.GetValue("key")??"";
                long sequence;
                // A transition is accepted only with exactly one of each value, schema "1", two
                // non-empty "N" Guids in the key, and a sequence of plain digits above zero.
                // NumberStyles.None rejects signs and whitespace. The kind must be valid and the
                // key must be new; a duplicate key preserves the later copy.
                if(!Single(n,"schema","key","kind","sequence") || n.GetValue("schema")!="1" ||
                    !Identity(key,false) || !long.TryParse(n.GetValue("sequence"),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out sequence) || sequence<=0L || !ValidKind(n.GetValue("kind")) ||
                    transitions.ContainsKey(key)) { Preserve(n); continue; }
                // A restored "Completed" kind keeps that run terminal for Observe.
                transitions[key]=new Transition
                {
                    Kind=n.GetValue("kind"),Sequence=sequence
                };
            }
            foreach(ConfigNode n in node.GetNodes("RESEARCH_NOTICE"))
            {
                string id=n.GetValue("id")??"";
                bool delivered;
                // Notices need one each of the listed values, at most one equipment value, a
                // three-part id with a positive sequence, a valid kind and a non-blank experiment.
                // The vessel may be empty.
                if(!Single(n,"schema","id","kind","experiment","vessel","delivered") ||
                    n.GetValues("equipment").Length>1 || n.GetValue("schema")!="1" ||
                    !Identity(id,true) || !ValidKind(n.GetValue("kind")) ||
                    string.IsNullOrWhiteSpace(n.GetValue("experiment")) ||
                    !bool.TryParse(n.GetValue("delivered"),out delivered) ||
                    notices.ContainsKey(id)) { Preserve(n); continue; }
                notices[id]=new Notice
                {
                    Id=id,Kind=n.GetValue("kind"),Experiment=n.GetValue("experiment"),
                    Vessel=n.GetValue("vessel"),Equipment=n.GetValue("equipment")??"",
                    Delivered=delivered
                };
            }
        }
        /// <summary>
        /// Keeps a copy of the node and blocks the scenario. One bad record is enough to stop
        /// delivery for the whole load.
        /// </summary>
        private void Preserve(ConfigNode node)
        {
            opaque.Add(node.CreateCopy());
            blocked=true;
            Debug.LogError("[Koffee] Notification record preserved; delivery disabled for ambiguous save.");
        }
        /// <summary>
        /// True only if every named key appears exactly once. An empty key list gives true.
        /// </summary>
        private static bool Single(ConfigNode node,params string[] keys)
        {
            return keys.All(key=>node.GetValues(key).Length==1);
        }
        /// <summary>
        /// Accepts the three fixed kinds or a case-sensitive name that parses to a defined pause
        /// reason.
        /// </summary>
        private static bool ValidKind(string kind)
        {
            StationExperimentPauseReason reason;
            return kind=="Active" || kind=="Inactive" || kind=="Completed" ||
                (Enum.TryParse(kind,false,out reason) && Enum.IsDefined(
                    typeof(StationExperimentPauseReason),reason));
        }

        /// <summary>
        /// Checks the "container:run" form, or "container:run:sequence" when requireSequence is
        /// true. Both Guids must be 32-digit "N" format and non-empty; the sequence must be plain
        /// digits and above zero.
        /// </summary>
        private static bool Identity(string value,bool requireSequence)
        {
            string[] parts=value.Split(':');
            Guid container,run; long sequence;
            return parts.Length==(requireSequence ? 3 : 2) &&
                Guid.TryParseExact(parts[0],"N",out container) && container!=Guid.Empty &&
                Guid.TryParseExact(parts[1],"N",out run) && run!=Guid.Empty &&
                (!requireSequence || (long.TryParse(parts[2],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,out sequence) && sequence>0));
        }
        public void OnDestroy()
        {
            if(current==this) current=null;
        }
    }
    /// <summary>
    /// Takes the one-time readings stored with an experiment run and builds its result text.
    /// </summary>
    internal static class StationExperimentReadings
    {
        /// <summary>
        /// Returns null unless the definition wants a required-part temperature, the vessel is
        /// loaded, a matching instrument exists, and both its temperature (positive) and the time
        /// (non-negative) are finite.
        /// </summary>
        internal static StationTemperatureReading Capture(
            StationExperimentDefinition definition,Vessel vessel,Part container,double now)
        {
            if(definition.ResultReading!=StationResultReading.RequiredPartTemperature ||
                vessel==null || !vessel.loaded) return null;
            Part part=RequiredInstrument(definition,vessel,container);
            if(part==null || !ExperimentContainerState.Finite(part.temperature) ||
                part.temperature<=0 || !ExperimentContainerState.Finite(now) || now<0)
                return null;
            return new StationTemperatureReading(part.partInfo.name,part.persistentId,now,
                part.temperature);
        }
        /// <summary>
        /// Pressure comes from the vessel's static pressure, not from the part. The instrument only
        /// has to be present, and zero pressure (vacuum) is accepted.
        /// </summary>
        internal static StationPressureReading CapturePressure(
            StationExperimentDefinition definition,Vessel vessel,Part container,double now)
        {
            if(definition.ResultReading!=StationResultReading.RequiredPartPressure || vessel==null ||
                !vessel.loaded) return null;
            Part part=RequiredInstrument(definition,vessel,container);
            double pressure=vessel.staticPressurekPa;
            if(part==null || !ExperimentContainerState.Finite(pressure) || pressure<0 ||
                !ExperimentContainerState.Finite(now) || now<0) return null;
            return new StationPressureReading(part.partInfo.name,part.persistentId,now,pressure);
        }
        /// <summary>
        /// Finds the first live part on this vessel, other than the container, whose part info
        /// matches the required equipment. Ordering by persistentId and then flightID makes the
        /// choice repeatable.
        /// </summary>
        internal static Part RequiredInstrument(StationExperimentDefinition definition,
            Vessel vessel,Part container)
        {
            AvailablePart required=StationExperimentCatalogLoader.EquipmentPart(
                definition.RequiredPartName);
            // No instrument can be found when the equipment name does not resolve to a part.
            if(required==null) return null;
            return vessel.parts.Where(p=>p!=null && p.State!=PartStates.DEAD && p!=container &&
                p.vessel==vessel && p.partInfo==required).OrderBy(p=>p.persistentId)
                .ThenBy(p=>p.flightID).FirstOrDefault();
        }
        /// <summary>
        /// Tries the sources in order: solar capture, then surface capture, then pressure reading,
        /// then temperature reading. A required capture that is missing returns its error before
        /// later sources are tried.
        /// </summary>
        internal static string ResultText(ExperimentContainerState state,
            StationExperimentDefinition definition)
        {
            if(state.SolarCapture!=null) return StationSolarAcquisition.ResultText(state.SolarCapture);
            if(StationSolarAcquisition.Required(definition))
                return StationSolarAcquisition.Error("NotReady");
            if(state.SurfaceCapture!=null)
                return StationSurfaceAcquisition.ResultText(state.SurfaceCapture);
            if(StationSurfaceCapture.Required(definition.ResultReading))
                return Localizer.Format("#Koffee_Station_Pause_InitialCaptureUnavailable");
            if(state.PressureReading!=null)
                return Localizer.Format("#Koffee_Reading_Pressure_Initial",
                    state.PressureReading.Kpa.ToString("G8",
                        System.Globalization.CultureInfo.CurrentCulture));
            // A pressure experiment without a pressure reading shows "unavailable" only if there
            // is no temperature reading either; otherwise the temperature text below is shown.
            if(definition.ResultReading==StationResultReading.RequiredPartPressure &&
                state.TemperatureReading==null)
                return Localizer.Format("#Koffee_Reading_Pressure_Unavailable");
            StationTemperatureReading t=state.TemperatureReading;
            if(t==null)
                return definition.ResultReading==StationResultReading.RequiredPartTemperature ?
                    Localizer.Format("#Koffee_Reading_Temperature_Unavailable") : "";
            // Shows Kelvin and Celsius to two decimals, e.g. 300.00 K and 26.85 °C.
            return Localizer.Format("#Koffee_Reading_Temperature_Initial",
                t.Kelvin.ToString("F2",System.Globalization.CultureInfo.CurrentCulture),
                (t.Kelvin-273.15).ToString("F2",System.Globalization.CultureInfo.CurrentCulture));
        }
    }
    internal static class StationLabRules
    {
        internal static int SlotCapacity(int crewCapacity)
        {
            // Negative crew capacity gives zero slots, e.g. -2 gives 0.
            return Math.Max(0,crewCapacity);
        }
    }

    internal static class StationExecutionRules
    {
        /// <summary>
        /// Returns the first failing condition in a fixed order: state and status first, then
        /// assignment, laboratory binding, existence, vessel and compatibility. Scientist presence,
        /// validity, seat and Koffee come next, then slot, body and situation. The order follows
        /// these checks, not the parameter list.
        /// </summary>
        internal static StationExperimentPauseReason PrimaryReason(
            bool compatibleState,ExperimentContainerStatus status,
            bool complete,bool hasAssignment,bool scientistPresent,
            bool scientistValid,bool hasLaboratoryBinding,bool laboratoryExists,bool sameVessel,
            bool laboratoryCompatible,bool scientistInAssignedLaboratory,
            bool scientistKaffeinatedOrRenewable,bool hasSlot,bool validBody,
            bool validSituation)
        {
            if(!compatibleState) return StationExperimentPauseReason.IncompatibleState;
            // An Available container has not started, so the only question is whether a scientist
            // is assigned.
            if(status==ExperimentContainerStatus.Available)
                return hasAssignment ? StationExperimentPauseReason.NotStarted :
                    StationExperimentPauseReason.NoScientistAssigned;
            if(status==ExperimentContainerStatus.Finalized)
                return StationExperimentPauseReason.ResultAvailable;
            if(status==ExperimentContainerStatus.Spent)
                return StationExperimentPauseReason.ResultDelivered;
            if(status!=ExperimentContainerStatus.Running)
                return StationExperimentPauseReason.IncompatibleState;
            // Finished work is reported before any staffing problem.
            if(complete) return StationExperimentPauseReason.WorkComplete;
            if(!hasAssignment) return StationExperimentPauseReason.NoScientistAssigned;
            if(!hasLaboratoryBinding)
                return StationExperimentPauseReason.AssignedLaboratoryUnresolved;
            if(!laboratoryExists) return StationExperimentPauseReason.AssignedLaboratoryAbsent;
            if(!sameVessel) return StationExperimentPauseReason.AssignedLaboratorySeparated;
            if(!laboratoryCompatible) return StationExperimentPauseReason.AssignedLaboratoryIncompatible;
            if(!scientistPresent) return StationExperimentPauseReason.ScientistAbsent;
            if(!scientistValid) return StationExperimentPauseReason.ScientistInvalid;
            if(!scientistInAssignedLaboratory)
                return StationExperimentPauseReason.ScientistNotInAssignedLab;
            if(!scientistKaffeinatedOrRenewable)
                return StationExperimentPauseReason.ScientistNeedsKoffee;
            if(!hasSlot) return StationExperimentPauseReason.NoLaboratorySlot;
            if(!validBody) return StationExperimentPauseReason.WrongBody;
            if(!validSituation) return StationExperimentPauseReason.WrongSituation;
            // Returned only when every check passes.
            return StationExperimentPauseReason.None;
        }
    }
    internal static class StationPersonnelRules
    {
        internal static bool Valid(string name,string trait,int level,
            string requiredTrait,int minimumLevel)
        {
            // The trait comparison is ordinal and case-sensitive, and the level must be at least
            // the minimum.
            return !string.IsNullOrEmpty(name) && string.Equals(trait,requiredTrait,StringComparison.Ordinal) &&
                level >= minimumLevel;
        }

        internal static bool Selectable(string name,string trait,int level,
            string requiredTrait,int minimumLevel,bool seatedInCompatibleLaboratory)
        {
            // A valid scientist is selectable only while seated in a compatible laboratory.
            return seatedInCompatibleLaboratory &&
                Valid(name,trait,level,requiredTrait,minimumLevel);
        }
    }

    internal static class StationSituationRules
    {
        internal static bool Allowed(uint mask,string situation)
        {
            // Each known situation name maps to one bit. An unknown name has no bit and is never
            // allowed. Example: mask 48 allows only InSpaceLow (16) and InSpaceHigh (32).
            uint? bit=situation=="SrfLanded"?1u:situation=="SrfSplashed"?2u:
                situation=="FlyingLow"?4u:situation=="FlyingHigh"?8u:
                situation=="InSpaceLow"?16u:situation=="InSpaceHigh"?32u:
                (uint?)null;
            return bit.HasValue && (mask&bit.Value)!=0;
        }
    }
    /// <summary>
    /// One container's claim on a specific slot index in a specific laboratory for a given
    /// capability.
    /// </summary>
    internal readonly struct StationSlotRequest
    {
        internal readonly Guid ContainerId;
        internal readonly StationLabCapability Capability;
        internal readonly uint LaboratoryId;
        internal readonly int Slot;

        internal StationSlotRequest(Guid containerId,StationLabCapability capability,
            uint laboratoryId,int slot)
        {
            ContainerId=containerId;
            Capability=capability;
            LaboratoryId=laboratoryId;
            Slot=slot;
        }
    }

    /// <summary>
    /// Capacity is clamped to zero or more, and the capabilities are deduplicated into an array.
    /// </summary>
    internal sealed class StationSlotSource
    {
        internal uint LaboratoryId { get; }
        internal int Capacity { get; }
        internal IReadOnlyCollection<StationLabCapability> Capabilities { get; }

        internal StationSlotSource(uint laboratoryId,int capacity,
            IEnumerable<StationLabCapability> capabilities)
        {
            LaboratoryId=laboratoryId;
            Capacity=Math.Max(0,capacity);
            Capabilities=capabilities.Distinct().ToArray();
        }
    }

    internal readonly struct StationSlotAllocation
    {
        internal readonly uint LaboratoryId;
        internal readonly int Slot;

        internal StationSlotAllocation(uint laboratoryId,int slot)
        {
            LaboratoryId=laboratoryId;
            Slot=slot;
        }
    }

    internal static class StationSlotAllocator
    {
        /// <summary>
        /// Lists every (laboratory, slot) pair in laboratory-id order, then handles requests in the
        /// order given. A request gets its exact laboratory and slot only if that pair is still
        /// free and the laboratory offers the capability. Example: two requests for lab 7 slot 1
        /// mean only the first is allocated.
        /// </summary>
        internal static IReadOnlyDictionary<Guid,StationSlotAllocation> Allocate(
            IEnumerable<StationSlotRequest> requests,IEnumerable<StationSlotSource> sources)
        {
            var availableSlots=sources.OrderBy(source=>source.LaboratoryId)
                .SelectMany(source=>Enumerable.Range(0,source.Capacity)
                    .Select(slot=>new{Source=source,Slot=slot}))
                .ToList();
            var result=new Dictionary<Guid,StationSlotAllocation>();
            foreach(StationSlotRequest request in requests)
            {
                // Only the first request for a container id counts.
                if(result.ContainsKey(request.ContainerId)) continue;
                int match=availableSlots.FindIndex(candidate=>
                    candidate.Source.LaboratoryId==request.LaboratoryId &&
                    candidate.Slot==request.Slot &&
                    candidate.Source.Capabilities.Contains(request.Capability));
                // A request with no free matching slot is left out of the result rather than moved
                // to another slot.
                if(match<0) continue;
                var selected=availableSlots[match];
                // A claimed slot is removed so no later request can take it.
                availableSlots.RemoveAt(match);
                result.Add(request.ContainerId,new StationSlotAllocation(
                    selected.Source.LaboratoryId,selected.Slot));
            }
            return result;
        }
    }

    internal readonly struct StationExperimentReservation
    {
        internal readonly ModuleKoffeeLab Laboratory;
        internal readonly int Slot;
        internal StationExperimentReservation(ModuleKoffeeLab laboratory,int slot)
        {
            Laboratory=laboratory; Slot=slot;
        }
    }

    internal readonly struct StationScientistCandidate
    {
        internal readonly ProtoCrewMember Scientist;
        internal readonly ModuleKoffeeLab Laboratory;
        internal readonly Part Seat;
        internal StationScientistCandidate(ProtoCrewMember scientist,ModuleKoffeeLab laboratory)
        {
            // Seat is always the laboratory's own part.
            Scientist=scientist; Laboratory=laboratory; Seat=laboratory.part;
        }
    }

    /// <summary>
    /// One experiment's research figures, pause reason, reservation, location and scientist
    /// choices, gathered together.
    /// </summary>
    internal sealed class StationExperimentRuntimeSnapshot
    {
        internal ModuleKoffeeExperiment Module { get; }
        internal StationExperimentDefinition Definition { get; }
        internal ExperimentContainerState State { get; }
        internal StationResearchPresentation Research { get; }
        internal double RequiredPoints => Research.RequiredPoints;
        internal double AccumulatedPoints => Research.AccumulatedPoints;
        /// <summary>
        /// Zero when the presentation has no remaining-time estimate.
        /// </summary>
        internal double Remaining => Research.RemainingSeconds.GetValueOrDefault();
        /// <summary>
        /// Converts the per-minute rate, e.g. 0.5 per minute gives 30 per hour.
        /// </summary>
        internal double RatePerHour => Research.RatePerMinute*60;
        internal StationExperimentPauseReason PauseReason { get; }
        internal StationExperimentReservation? Reservation { get; }
        internal string Body { get; }
        internal string Situation { get; }
        internal IReadOnlyList<StationScientistCandidate> SelectableScientists { get; }
        internal ModuleKoffeeLab AssignedLaboratory { get; }
        /// <summary>
        /// False when state or definition is missing, instead of throwing.
        /// </summary>
        internal bool WorkComplete => State != null && Definition != null && State.WorkComplete();
        internal StationExperimentRuntimeSnapshot(ModuleKoffeeExperiment module,
            StationExperimentDefinition definition,StationExperimentPauseReason reason,
            StationExperimentReservation? reservation,string body,string situation,
            IReadOnlyList<StationScientistCandidate> selectableScientists,
            ModuleKoffeeLab assignedLaboratory)
        {
            // State is read from the module before Research is built, because the presentation
            // needs it.
            Module=module; State=module.State;
            Research=new StationResearchPresentation(module,definition,State);
            Definition=definition; PauseReason=reason; Reservation=reservation; Body=body;
            Situation=situation; SelectableScientists=selectableScientists;
            AssignedLaboratory=assignedLaboratory;
        }
    }
}
